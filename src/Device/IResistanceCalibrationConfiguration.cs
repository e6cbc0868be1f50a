/*
 * Settings for a resistance calibration run: channel, shunt, sample count, connections and a
 * polarity flag.
 */
namespace RATCommunication.Device
{
    public interface IResistanceCalibrationConfiguration
    {
        byte Channel { get; set; }
        byte Shunt { get; set; }
        byte Samples { get; set; }
        byte Connections { get; set; }
        bool IsNegativePolarity { get; set; }
    }
}
