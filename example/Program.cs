/*
 * Runs three jobs of CommunicationProvider in turn against the serial port named by the first
 * argument, and prints each job's result next to the values it filled in. Each job writes into an
 * object the caller makes, so the three small classes below only implement the library's
 * interfaces with plain properties. Every status line the provider reports is echoed to the
 * console as well.
 */
using System;
using System.Threading.Tasks;
using RATCommunication;
using RATCommunication.Device;

namespace Example
{
    class DeviceStatus : IDeviceStatus
    {
        public string SerialNumber { get; set; }
        public short FirmwareVersion { get; set; }
        public float BatteryVoltage { get; set; }
        public short GSMSignalStrength { get; set; }
    }

    class DeviceInformation : IDeviceInformation
    {
        public string SerialNumber { get; set; }
        public byte ChannelCount { get; set; }
        public CommunicationMode CommunicationMode { get; set; }
        public ResultsManagmentStrategy ResultsManagmentStrategy { get; set; }
        public LEDSignalisationStrategy LEDSignalisationStrategy { get; set; }
        public byte CommunicationInterface { get; set; }
        public short SimPinCode { get; set; }
        public string ServerPhoneNumber { get; set; }
        public string ServerAddress { get; set; }
        public string ApnAddress { get; set; }
        public byte[] MeasurementSchedule { get; set; }
    }

    class ResistanceMeasurement : IResistanceMeasurementConfiguration, IResistanceMeasurementResult
    {
        public byte Channel { get; set; }
        public byte Connections { get; set; }
        public float ResistancePositive { get; set; }
        public float ResistanceNegative { get; set; }
    }

    /// <summary>
    /// Reads the status, the settings and one resistance from the terminal on the port given first.
    /// </summary>
    class Program
    {
        static async Task Main(string[] args)
        {
            // The port name comes only from args[0], so started without arguments the program
            // throws IndexOutOfRangeException before any port is touched.
            var provider = new CommunicationProvider { SerialPortName = args[0] };
            provider.ReportStatus += (sender, line) => Console.WriteLine(line);

            var status = new DeviceStatus();
            // The fields are printed whatever the call returned, so after a false result they may
            // still hold their defaults.
            Console.WriteLine($"CheckStatus: {await provider.CheckStatus(status)}, serial number '{status.SerialNumber}', " +
                $"firmware {status.FirmwareVersion}, battery {status.BatteryVoltage} V, GSM signal {status.GSMSignalStrength}");

            var information = new DeviceInformation();
            Console.WriteLine($"DownloadConfiguration: {await provider.DownloadConfiguration(information)}, " +
                $"{information.ChannelCount} channels, mode {information.CommunicationMode}, server '{information.ServerAddress}', " +
                $"APN '{information.ApnAddress}'");

            var measurement = new ResistanceMeasurement { Channel = 1 };
            // The same object goes in as the configuration, giving the channel, and as the result,
            // receiving the two resistances.
            Console.WriteLine($"MeasureResistance on channel {measurement.Channel}: {await provider.MeasureResistance(measurement, measurement)}, " +
                $"{measurement.ResistancePositive} ohm positive, {measurement.ResistanceNegative} ohm negative");
        }
    }
}
