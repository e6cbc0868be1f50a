/*
 * Describes one stored measurement record for a channel: availability flags, timestamp, GPIO
 * status, and voltage and resistance results, with the resistances kept separately for each
 * polarity.
 */
namespace RATCommunication.Device
{
    public interface IChannelMeasurementStorageData
    {
        #region available results flags
        /// <summary>
        /// ResponseParser.ParseMeasurementStorageData sets these flags from bits 0 to 9 of a
        /// record's status register, in the order declared here. It fills each result only when
        /// IsResultAvailable and the result's own flag are both set, and uses float.MinValue
        /// otherwise.
        /// </summary>
        bool IsResultAvailable { get; set; }
        bool IsContinuityVoltageResultAvailable { get; set; }
        bool IsInsulationVoltage1ResultAvailable { get; set; }
        bool IsInsulationVoltage2ResultAvailable { get; set; }

        bool IsContinuityResistancePositiveResultAvailable { get; set; }
        bool IsContinuityResistanceNegativeResultAvailable { get; set; }
        bool IsInsulationResistance1PositiveResultAvailable { get; set; }
        bool IsInsulationResistance1NegativeResultAvailable { get; set; }
        bool IsInsulationResistance2PositiveResultAvailable { get; set; }
        bool IsInsulationResistance2NegativeResultAvailable { get; set; }
        #endregion

        byte ChannelNumber { get; set; }
        /// <summary>
        /// Built from a count of seconds since the Unix epoch, as a UTC value.
        /// </summary>
        System.DateTime MeasurementDate { get; set; }
        byte GPIOStatus { get; set; }

        float ContinuityVoltage { get; set; }
        float InsulationVoltage1 { get; set; }
        float InsulationVoltage2 { get; set; }

        // positive polarity only
        float ContinuityResistancePositive { get; set; }
        float InsulationResistance1Positive { get; set; }
        float InsulationResistance2Positive { get; set; }

        // negative polarity only
        float ContinuityResistanceNegative { get; set; }
        float InsulationResistance1Negative { get; set; }
        float InsulationResistance2Negative { get; set; }
    }
}
