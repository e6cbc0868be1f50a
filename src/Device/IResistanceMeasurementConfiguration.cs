/*
 * Selects the channel and connections for a resistance measurement.
 */
namespace RATCommunication.Device
{
    public interface IResistanceMeasurementConfiguration
    {
        byte Channel { get; set; }
        byte Connections { get; set; }
    }
}
