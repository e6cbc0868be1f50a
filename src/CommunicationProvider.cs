/*
 * Gives callers one entry point for talking to a device over a serial port. Every public operation
 * awaits the matching MessageHandler call and returns its Boolean result unchanged. The
 * constructor builds one SerialPortCommunicator and hands it to that handler, and SerialPortName
 * reads and writes that same communicator. Status messages from the handler reach callers through
 * the forwarded ReportStatus event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RATCommunication.Device;
using RATCommunication.MessageHandlers;
using RATCommunication.DataLink;


namespace RATCommunication
{
    public class CommunicationProvider
    {
        /// <summary>
        /// Subscriptions are not stored here: they go straight to the handler's event, so adding or
        /// removing a delegate here is the same as doing it on the handler.
        /// </summary>
        public event EventHandler<string> ReportStatus
        {
            add { _messageHandler.ReportStatus += value; }
            remove { _messageHandler.ReportStatus -= value; }
        }

        public CommunicationProvider()
        {
            // The communicator must be created first because the handler's constructor takes it.
            // Both fields are assigned only here, so the event accessors and the port property
            // never see them null after construction.
            _serialPortCommunicator = new SerialPortCommunicator();
            _messageHandler = new MessageHandler(_serialPortCommunicator);
        }

        /// <summary>
        /// Only passes the name through to the communicator shared with the handler; nothing here
        /// validates it or reopens the port.
        /// </summary>
        public string SerialPortName
        {
            get { return _serialPortCommunicator.PortName; }
            set { _serialPortCommunicator.PortName = value; }
        }

        public async Task<bool> CheckStatus(IDeviceStatus deviceStatus)
        {
            return await _messageHandler.CheckStatus(deviceStatus);
        }

        public async Task<bool> DownloadConfiguration(IDeviceInformation deviceInformation)
        {
            return await _messageHandler.DownloadConfiguration(deviceInformation);
        }

        public async Task<bool> UploadConfiguration(IDeviceInformation deviceInformation)
        {
            // Upload and Overwrite differ only in the Boolean they pass to the handler: false here
            // and true in OverwriteConfiguration.
            return await _messageHandler.UploadConfiguration(deviceInformation, false);
        }

        public async Task<bool> OverwriteConfiguration(IDeviceInformation deviceInformation)
        {
            return await _messageHandler.UploadConfiguration(deviceInformation, true);
        }

        /// <summary>
        /// The Download and Upload overloads are picked at compile time by the argument's interface
        /// type. An argument whose static type implements more than one of these interfaces needs a
        /// cast to pick one.
        /// </summary>
        public async Task<bool> DownloadConfiguration(ICalibrationParameters calibrationParameters) 
        {
            return await _messageHandler.DownloadConfiguration(calibrationParameters);
        }

        public async Task<bool> UploadConfiguration(ICalibrationParameters calibrationParameters)
        {
            return await _messageHandler.UploadConfiguration(calibrationParameters);
        }

        public async Task<bool> DownloadConfiguration(IChannelConfiguration channelConfiguration)
        {
            return await _messageHandler.DownloadConfiguration(channelConfiguration);
        }

        public async Task<bool> UploadConfiguration(IChannelConfiguration channelConfiguration)
        {
            return await _messageHandler.UploadConfiguration(channelConfiguration);
        }

        public async Task<bool> PerformResistanceCalibration(IResistanceCalibrationConfiguration calibrationConfiguration, 
            IResistanceCalibrationResult result)
        {
            return await _messageHandler.PerformResistanceCalibration(calibrationConfiguration, result);
        }

        public async Task<bool> PerformVoltageCalibration(IVoltageCalibrationConfiguration calibrationConfiguration, 
            IVoltageCalibrationResult result)
        {
            return await _messageHandler.PerformVoltageCalibration(calibrationConfiguration, result);
        }

        public async Task<bool> ResetMemory()
        {
            return await _messageHandler.ResetMemory();
        }

        public async Task<bool> Update(IUpdateInformation updateInformation)
        {
            return await _messageHandler.Update(updateInformation);
        }

        public async Task<bool> UpdateBootloader(IBootloaderUpdateInformation bootloaderUpdateInformation)
        {
            return await _messageHandler.UpdateBootloader(bootloaderUpdateInformation);
        }

        public async Task<bool> MeasureResistance(IResistanceMeasurementConfiguration measurementConfiguration, 
            IResistanceMeasurementResult result)
        {
            return await _messageHandler.MeasureResistance(measurementConfiguration, result);
        }

        public async Task<bool> MeasureVoltage(IVoltageMeasurementConfiguration measurementConfiguration, 
            IVoltageMeasurementResult result)
        {
            return await _messageHandler.MeasureVoltage(measurementConfiguration, result);
        }

        public async Task<bool> RetrieveMeasurementStorageInformation(IMeasurementStorageInformation storageInformation)
        {
            return await _messageHandler.RetrieveMeasurementStorageInformation(storageInformation);
        }

        /// <summary>
        /// The interface and new() constraints let generic code create T with new T(). The caller's
        /// list object itself is handed on, not a copy.
        /// </summary>
        public async Task<bool> RetrieveMeasurementStorageData<T>(short measurementId, List<T> measurementStorageData)
            where T : IChannelMeasurementStorageData, new()
        {
            return await _messageHandler.RetrieveMeasurementStorageData(measurementId, measurementStorageData);
        }

        public async Task<bool> ClearMeasurementStorageData()
        {
            return await _messageHandler.ClearMeasurementStorageData();
        }

        private MessageHandler _messageHandler;
        private SerialPortCommunicator _serialPortCommunicator;
    }
}
