/*
 * Attributes that place a property in device memory: one gives a single address and byte length,
 * the other gives the address of a length byte, a data address and a maximum length.
 */
using System;

namespace RATCommunication.Device.MemoryMappingAttributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    class MemoryMappingAttribute : Attribute
    {
        public short Address { get; set; }
        public short MaxLength { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    class ArrayMemoryMappingAttribute : Attribute
    {
        public short ArrayLengthAddress { get; set; }
        public short ArrayAddress { get; set; }
        /// <summary>
        /// Stored as a byte, so it can be at most 255.
        /// </summary>
        public byte MaxLength { get; set; }
    }
}
