/*
 * Defines plain property holders for each library interface the tests use, so a job reads its
 * inputs from one object and writes its results into another. Several classes implement both a
 * configuration and a result interface, which lets a test pass one object twice and read the
 * results from the object it configured. ScriptedCommunicator is an ICommunicator that answers
 * queries from its fields instead of a port and counts opens and closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RATCommunication.DataLink;
using RATCommunication.Device;

namespace RATCommunication.Tests
{
    // The caller's own classes for the library's interfaces, as a program using it writes them.

    class DeviceStatus : IDeviceStatus
    {
        public string SerialNumber { get; set; }
        public short FirmwareVersion { get; set; }
        public float BatteryVoltage { get; set; }
        public short GSMSignalStrength { get; set; }
    }

    class DeviceInformation : IDeviceInformation
    {
        /// <summary>
        /// Strings start empty rather than null and the schedule starts as 12 zero bytes, so a
        /// fresh instance already has the shapes the settings use; 12 is the schedule length
        /// JobTests writes.
        /// </summary>
        public string SerialNumber { get; set; } = "";
        public byte ChannelCount { get; set; }
        public CommunicationMode CommunicationMode { get; set; }
        public ResultsManagmentStrategy ResultsManagmentStrategy { get; set; }
        public LEDSignalisationStrategy LEDSignalisationStrategy { get; set; }
        public byte CommunicationInterface { get; set; }
        public short SimPinCode { get; set; }
        public string ServerPhoneNumber { get; set; } = "";
        public string ServerAddress { get; set; } = "";
        public string ApnAddress { get; set; } = "";
        public byte[] MeasurementSchedule { get; set; } = new byte[12];
    }

    class CalibrationParameters : ICalibrationParameters
    {
        public float VRatioPositive { get; set; }
        public float ROff0Positive { get; set; }
        public float S0Positive { get; set; }
        public float ROff1Positive { get; set; }
        public float S1Positive { get; set; }
        public float ROff2Positive { get; set; }
        public float S2Positive { get; set; }
        public float ROff3Positive { get; set; }
        public float S3Positive { get; set; }
        public float VRatioNegative { get; set; }
        public float ROff0Negative { get; set; }
        public float S0Negative { get; set; }
        public float ROff1Negative { get; set; }
        public float S1Negative { get; set; }
        public float ROff2Negative { get; set; }
        public float S2Negative { get; set; }
        public float ROff3Negative { get; set; }
        public float S3Negative { get; set; }
    }

    class ChannelConfiguration : IChannelConfiguration
    {
        public byte ChannelNumber { get; set; }
        public string DeviceSerialNumber { get; set; }
        /// <summary>
        /// IsEnabled2 and DeviceSerialNumber are set by no test, so under strict Assert.Equivalent
        /// they are expected back as false and null.
        /// </summary>
        public bool IsEnabled2 { get; set; }
        public bool IsEnabled { get; set; }
        public byte VoltageConfig { get; set; }
        public byte ResistanceConfig { get; set; }
        public float TopRcLimit { get; set; }
        public float BottomRcLimit { get; set; }
        public float TopR1Limit { get; set; }
        public float BottomR1Limit { get; set; }
        public float TopR2Limit { get; set; }
        public float BottomR2Limit { get; set; }
    }

    /// <summary>
    /// One object serves as both configuration and result for the calibration jobs: Channel, Shunt,
    /// Samples, Connections and polarity go out, and BusVoltage, ShuntVoltage or Voltage come back.
    /// </summary>
    class Calibration : IResistanceCalibrationConfiguration, IVoltageCalibrationConfiguration,
        IResistanceCalibrationResult, IVoltageCalibrationResult
    {
        public byte Channel { get; set; }
        public byte Shunt { get; set; }
        public byte Samples { get; set; }
        public byte Connections { get; set; }
        public bool IsNegativePolarity { get; set; }
        public float BusVoltage { get; set; }
        public float ShuntVoltage { get; set; }
        public float Voltage { get; set; }
    }

    class Measurement : IResistanceMeasurementConfiguration, IVoltageMeasurementConfiguration,
        IResistanceMeasurementResult, IVoltageMeasurementResult, IMeasurementStorageInformation
    {
        public byte Channel { get; set; }
        public byte Connections { get; set; }
        public float ResistancePositive { get; set; }
        public float ResistanceNegative { get; set; }
        public float Voltage { get; set; }
        /// <summary>
        /// The count of stored records, read by the storage test through the
        /// IMeasurementStorageInformation role.
        /// </summary>
        public int MeasurementCount { get; set; }
    }

    /// <summary>
    /// Filled by RetrieveMeasurementStorageData from one stored record; the tests read the channel,
    /// the date and the continuity values, expecting float.MinValue for values the record does not
    /// carry.
    /// </summary>
    class StoredMeasurement : IChannelMeasurementStorageData
    {
        public bool IsResultAvailable { get; set; }
        public bool IsContinuityVoltageResultAvailable { get; set; }
        public bool IsInsulationVoltage1ResultAvailable { get; set; }
        public bool IsInsulationVoltage2ResultAvailable { get; set; }
        public bool IsContinuityResistancePositiveResultAvailable { get; set; }
        public bool IsContinuityResistanceNegativeResultAvailable { get; set; }
        public bool IsInsulationResistance1PositiveResultAvailable { get; set; }
        public bool IsInsulationResistance1NegativeResultAvailable { get; set; }
        public bool IsInsulationResistance2PositiveResultAvailable { get; set; }
        public bool IsInsulationResistance2NegativeResultAvailable { get; set; }
        public byte ChannelNumber { get; set; }
        public System.DateTime MeasurementDate { get; set; }
        public byte GPIOStatus { get; set; }
        public float ContinuityVoltage { get; set; }
        public float InsulationVoltage1 { get; set; }
        public float InsulationVoltage2 { get; set; }
        public float ContinuityResistancePositive { get; set; }
        public float InsulationResistance1Positive { get; set; }
        public float InsulationResistance2Positive { get; set; }
        public float ContinuityResistanceNegative { get; set; }
        public float InsulationResistance1Negative { get; set; }
        public float InsulationResistance2Negative { get; set; }
    }

    class UpdateImage : IUpdateInformation, IBootloaderUpdateInformation
    {
        public UpdateImage(byte[] image)
        {
            // The whole image, CRC included, is handed over as a stream starting at position 0;
            // Progress is expected at 100 once an update job has gone through.
            DataStream = new MemoryStream(image);
        }

        public MemoryStream DataStream { get; }
        public int Progress { get; set; }
        public bool IsCommunicationModeRequired { get; set; }
    }

    /// <summary>
    /// A link that counts how often it was opened and closed. With AnswerReads it answers each
    /// memory read with zeros; every other query gets Reply, or nothing when Reply is empty.
    /// </summary>
    class ScriptedCommunicator : ICommunicator
    {
        public int Opened;
        public int Closed;
        public bool AnswerReads;
        public byte[] Reply = new byte[0];

        /// <summary>
        /// Open always succeeds and each call only counts, so a test can compare Opened and Closed
        /// after a job.
        /// </summary>
        public bool Open() { Opened++; return true; }
        public void Close() { Closed++; }
        /// <summary>
        /// Forwards with a timeout of 0, which the three-argument form ignores, as it does
        /// validateQuery.
        /// </summary>
        public Task<List<byte>> RunQuery(List<byte> request, Predicate<List<byte>> validateQuery) => RunQuery(request, validateQuery, 0);

        public Task<List<byte>> RunQuery(List<byte> request, Predicate<List<byte>> validateQuery, int timeout)
        {
            // For a 'b' read with AnswerReads set, the payload is 1 + request[3] zero bytes, e.g.
            // 17 for a 16-byte read; any other request gets Reply as it stands.
            byte[] payload = AnswerReads && request[0] == 'b' ? new byte[1 + request[3]] : Reply;
            // The CRC-32 is appended in host byte order as RatDevice does, e.g. 17 bytes become
            // 21; an empty Reply gives an empty list with no CRC.
            return Task.FromResult(payload.Length == 0 ? new List<byte>() : payload.Concat(BitConverter.GetBytes(CRC.Calculate(payload))).ToList());
        }
    }
}
