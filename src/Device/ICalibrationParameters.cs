/*
 * Declares calibration constants for each polarity, each a four-byte float placed at a device
 * memory address by its MemoryMapping attribute. Positive values fill 0x100 to 0x123 and negative
 * values fill 0x200 to 0x223, both in the same layout at four-byte steps: a VRatio value first,
 * then ROff and S pairs for channels 0 to 3.
 */
using RATCommunication.Device.MemoryMappingAttributes;

namespace RATCommunication.Device
{
    public interface ICalibrationParameters
    {
        #region positive voltage parameters for each channel

        [MemoryMapping(Address = 0x100, MaxLength = 4)]
        float VRatioPositive { get; set; }

        /// <summary>
        /// For channel n, ROff sits at base + 4 + 8n and S at base + 8 + 8n, so for channel 2
        /// positive, ROff is at 0x114 and S at 0x118.
        /// </summary>
        [MemoryMapping(Address = 0x104, MaxLength = 4)]
        float ROff0Positive { get; set; }

        [MemoryMapping(Address = 0x108, MaxLength = 4)]
        float S0Positive { get; set; }

        [MemoryMapping(Address = 0x10C, MaxLength = 4)]
        float ROff1Positive { get; set; }

        [MemoryMapping(Address = 0x110, MaxLength = 4)]
        float S1Positive { get; set; }

        [MemoryMapping(Address = 0x114, MaxLength = 4)]
        float ROff2Positive { get; set; }

        [MemoryMapping(Address = 0x118, MaxLength = 4)]
        float S2Positive { get; set; }

        [MemoryMapping(Address = 0x11C, MaxLength = 4)]
        float ROff3Positive { get; set; }

        [MemoryMapping(Address = 0x120, MaxLength = 4)]
        float S3Positive { get; set; }

        #endregion

        #region negative voltage parameters for each channel

        /// <summary>
        /// Same layout as the positive block, moved up by 0x100.
        /// </summary>
        [MemoryMapping(Address = 0x200, MaxLength = 4)]
        float VRatioNegative { get; set; }

        [MemoryMapping(Address = 0x204, MaxLength = 4)]
        float ROff0Negative { get; set; }

        [MemoryMapping(Address = 0x208, MaxLength = 4)]
        float S0Negative { get; set; }

        [MemoryMapping(Address = 0x20C, MaxLength = 4)]
        float ROff1Negative { get; set; }

        [MemoryMapping(Address = 0x210, MaxLength = 4)]
        float S1Negative { get; set; }

        [MemoryMapping(Address = 0x214, MaxLength = 4)]
        float ROff2Negative { get; set; }

        [MemoryMapping(Address = 0x218, MaxLength = 4)]
        float S2Negative { get; set; }

        [MemoryMapping(Address = 0x21C, MaxLength = 4)]
        float ROff3Negative { get; set; }

        [MemoryMapping(Address = 0x220, MaxLength = 4)]
        float S3Negative { get; set; }

        #endregion
    }
}
