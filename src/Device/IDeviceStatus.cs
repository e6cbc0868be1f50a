/*
 * Device status as filled by ResponseParser.ParseDeviceStatus: serial number, firmware version,
 * battery voltage and signal strength.
 */
namespace RATCommunication.Device
{
    public interface IDeviceStatus
    {
        string SerialNumber { get; set; }
        short FirmwareVersion { get; set; }
        float BatteryVoltage { get; set; }
        short GSMSignalStrength { get; set; }
    }
}
