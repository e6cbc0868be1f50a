/*
 * Settings for a voltage calibration run, with the same members as the resistance calibration
 * settings.
 */
namespace RATCommunication.Device
{
    public interface IVoltageCalibrationConfiguration
    {
        byte Channel { get; set; }
        byte Shunt { get; set; }
        byte Samples { get; set; }
        byte Connections { get; set; }
        bool IsNegativePolarity { get; set; }
    }
}
