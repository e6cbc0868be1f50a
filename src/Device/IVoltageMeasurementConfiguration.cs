/*
 * Selects the channel and connections for a voltage measurement.
 */
namespace RATCommunication.Device
{
    public interface IVoltageMeasurementConfiguration
    {
        byte Channel { get; set; }
        byte Connections { get; set; }
    }
}
