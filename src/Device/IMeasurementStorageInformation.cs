/*
 * Holds the stored-measurement count that ResponseParser reads from two response bytes.
 */
namespace RATCommunication.Device
{
    public interface IMeasurementStorageInformation
    {
        int MeasurementCount { get; set; }
    }
}
