/*
 * Positive and negative polarity resistances, parsed from the first two floats of a response.
 */
namespace RATCommunication.Device
{
    public interface IResistanceMeasurementResult
    {
        float ResistancePositive { get; set; }
        float ResistanceNegative { get; set; }
    }
}
