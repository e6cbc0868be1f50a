/*
 * Bus and shunt voltages, which ResponseParser reads as the first two floats of a response.
 */
namespace RATCommunication.Device
{
    public interface IResistanceCalibrationResult
    {
        float BusVoltage { get; set; }
        float ShuntVoltage { get; set; }
    }
}
