using RATCommunication.Device.MemoryMappingAttributes;

namespace RATCommunication.Device
{
    /// <summary>
    /// Per-channel settings; properties without a mapping attribute are not part of device memory.
    /// </summary>
    public interface IChannelConfiguration
    {
        byte ChannelNumber { get; set; }
        string DeviceSerialNumber { get; set; }
        bool IsEnabled2 { get; set; }

        /// <summary>
        /// Address 0x03 is left unmapped, and the float limits start at 0x04.
        /// </summary>
        [MemoryMapping(Address = 0x00, MaxLength = 1)]
        bool IsEnabled { get; set; }

        [MemoryMapping(Address = 0x01, MaxLength = 1)]  // functions under test (bitwise - multiple functions can be set)
        byte VoltageConfig { get; set; } // 0x01, 0x02, 0x04, 0x08, 0x03, 0x05, 0x09, 0x06, 0x0A, 0x0C, 0x07, 0x0B, 0x0D, 0x0E, 0x0F
                                         // each bit represents one function that will be executed
                                         // bit0: measurement
                                         // bit1: continuity voltage
                                         // bit2: insulation U0
                                         // bit3: insulation U1

        [MemoryMapping(Address = 0x02, MaxLength = 1)]  // functions under test (bitwise : multiple functions can be set)
        byte ResistanceConfig { get; set; } // 0x01, 0x02, 0x04, 0x08, 0x03, 0x05, 0x09, 0x06, 0x0A, 0x0C, 0x07, 0x0B, 0x0D, 0x0E, 0x0F
                                            // each bit represents one function that will be executed
                                            // bit0: measurement
                                            // bit1: continuity resistance
                                            // bit2: insulation R0
                                            // bit3: insulation R1

        [MemoryMapping(Address = 0x04, MaxLength = 4)]
        float TopRcLimit { get; set; }

        /// <summary>
        /// Each top/bottom limit pair takes 8 bytes, and the last one ends at 0x1B.
        /// </summary>
        [MemoryMapping(Address = 0x08, MaxLength = 4)]
        float BottomRcLimit { get; set; }

        [MemoryMapping(Address = 0x0C, MaxLength = 4)]
        float TopR1Limit { get; set; }

        [MemoryMapping(Address = 0x10, MaxLength = 4)]
        float BottomR1Limit { get; set; }

        [MemoryMapping(Address = 0x14, MaxLength = 4)]
        float TopR2Limit { get; set; }

        [MemoryMapping(Address = 0x18, MaxLength = 4)]
        float BottomR2Limit { get; set; }
    }
}
