/*
 * Declares the device settings and ties each one to device memory through an attribute. Fixed-size
 * fields use MemoryMapping with an address and a byte length. Strings and the schedule use
 * ArrayMemoryMapping with the address of a length byte, a data address and a maximum length. The
 * three enums are byte-backed, so each fits its one-byte slot.
 */
using RATCommunication.Device.MemoryMappingAttributes;

namespace RATCommunication.Device
{
    public enum ResultsManagmentStrategy : byte
    {
        SendImmediately,
        SendWhenAlarmOccurs,
        StoreOnly
    }

    public enum CommunicationMode : byte
    {
        Continuous,
        Periodic
    }

    public enum LEDSignalisationStrategy : byte
    {
        AlarmIndicatorDisabled,
        AlarmIndicatorEnabledAutoReset,
        AlarmIndicatorEnabledManualReset
    }

    public interface IDeviceInformation
    {
        /// <summary>
        /// The length byte sits at 0x01 and up to 16 characters follow from 0x02 through 0x11,
        /// which is why ChannelCount starts at 0x12.
        /// </summary>
        [ArrayMemoryMapping(ArrayLengthAddress = 0x01, ArrayAddress = 0x02, MaxLength = 16)]
        string SerialNumber { get; set; }

        [MemoryMapping(Address = 0x12, MaxLength = 1)]
        byte ChannelCount { get; set; }

        [MemoryMapping(Address = 0x13, MaxLength = 1)]
        CommunicationMode CommunicationMode { get; set; }

        [MemoryMapping(Address = 0x14, MaxLength = 1)]
        ResultsManagmentStrategy ResultsManagmentStrategy { get; set; }

        [MemoryMapping(Address = 0x16, MaxLength = 1)]
        LEDSignalisationStrategy LEDSignalisationStrategy { get; set; }

        [MemoryMapping(Address = 0x17, MaxLength = 1)]
        byte CommunicationInterface { get; set; }

        /// <summary>
        /// Takes two bytes, 0x19 and 0x1A.
        /// </summary>
        [MemoryMapping(Address = 0x19, MaxLength = 2)]
        short SimPinCode { get; set; }

        /// <summary>
        /// The length is at 0x40, followed by up to 23 bytes from 0x41 through 0x57.
        /// </summary>
        [ArrayMemoryMapping(ArrayLengthAddress = 0x40, ArrayAddress = 0x41, MaxLength = 23)]
        string ServerPhoneNumber { get; set; }

        [ArrayMemoryMapping(ArrayLengthAddress = 0x700, ArrayAddress = 0x701, MaxLength = 127)]
        string ServerAddress { get; set; }

        [ArrayMemoryMapping(ArrayLengthAddress = 0x80, ArrayAddress = 0x81, MaxLength = 31)]
        string ApnAddress { get; set; }

        [ArrayMemoryMapping(ArrayLengthAddress = 0x780, ArrayAddress = 0x780, MaxLength = 0x0C)]
        byte[] MeasurementSchedule { get; set; }
    }
}
