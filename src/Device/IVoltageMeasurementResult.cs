/*
 * A single measured voltage, which ResponseParser reads from the first four bytes of a response.
 */
namespace RATCommunication.Device
{
    public interface IVoltageMeasurementResult
    {
        float Voltage { get; set; }
    }
}
