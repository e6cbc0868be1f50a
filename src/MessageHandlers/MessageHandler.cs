/*
 * Drives a device over an ICommunicator by pairing commands built by CommandBuilder with replies
 * fetched through RunQuery. Each reply is checked by VerifyQuery, then decoded either by
 * ResponseParser or by the reflection helpers RetrievePropertyData and SetPropertyData.
 * Configuration moves as whole memory blocks. A read reply carries one leading byte, the block and
 * a 4-byte CRC; the frame bytes are stripped, and properties with memory-mapping attributes are
 * copied out of, or patched into, the block at their Address minus the block's start. Uploads
 * read, patch and write back each block, so bytes that no mapped property owns are returned
 * unchanged. Each device operation opens the communicator itself and closes it before returning,
 * with fixed Task.Delay pauses between exchanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using RATCommunication.DataLink;
using RATCommunication.Device;
using RATCommunication.Device.MemoryMappingAttributes;

namespace RATCommunication.MessageHandlers
{
    /// <summary>
    /// Keeps no state between calls apart from the communicator, builder and parser. Every
    /// operation below shares the one communicator and opens and closes it itself.
    /// </summary>
    internal class MessageHandler
    {
        /// <summary>
        /// Supplied by the caller and not opened here. RunQuery sends a command and hands back the
        /// reply list, which the methods below measure and strip.
        /// </summary>
        private ICommunicator _communicator;
        /// <summary>
        /// Created by the constructor and used by every operation, so this handler does not share
        /// it with other handlers.
        /// </summary>
        private CommandBuilder _commandBuilder;
        /// <summary>
        /// Turns replies into result objects or acknowledgement flags; it is used wherever a reply
        /// is more than a raw memory block.
        /// </summary>
        private ResponseParser _responseParser;

        /// <summary>
        /// Raised only by Update and UpdateBootloader, which report each command and reply as
        /// hyphen-separated hex text from BitConverter.ToString.
        /// </summary>
        public event EventHandler<string> ReportStatus;

        private void ReportInformation(string information)
        {
            // The null-conditional call makes reporting a no-op when nothing is subscribed.
            ReportStatus?.Invoke(this, information);
        }

        // Verify if query has enough bytes and matches crc32 validation
        private bool VerifyQuery(List<byte> query)
        {
            // Five bytes is the smallest frame the callers can strip: the one leading argument
            // byte plus the 4-byte CRC. Shorter replies fail without running the CRC check.
            if (query.Count < 5)
            {
                return false;
            }
            else
            {
                // The whole frame, CRC included, is handed to CRC.Check as a new array.
                return CRC.Check(query.ToArray());
            }
        }

        public MessageHandler(ICommunicator communicator)
        {
            // The communicator is only stored here; each operation opens it on demand.
            _communicator = communicator;
            _commandBuilder = new CommandBuilder();
            _responseParser = new ResponseParser();
        }

        // Rabbit memory read/write methods

        public void RetrievePropertyData(object parameters, List<byte> data, short memoryOffset, PropertyInfo property)
        {
            // Copies one mapped value out of a block read from the device into the matching
            // property of parameters. The index into data is the attribute's Address minus
            // memoryOffset, the address the block starts at; for example, Address 0x0705 in a
            // block read from 0x0700 is data[5]. A property with neither attribute is left
            // untouched.
            if (property.IsDefined(typeof(MemoryMappingAttribute), false))
            {
                object[] attributes = property.GetCustomAttributes(typeof(MemoryMappingAttribute), false);
                if (attributes == null)
                {
                    return;
                }
                // Only the first MemoryMappingAttribute found is used.
                MemoryMappingAttribute attribute = (MemoryMappingAttribute)attributes[0];
                // The value must fit wholly inside the block. With Address 0x0705, offset 0x0700
                // and MaxLength 4, maxOffset is 9, so a block shorter than 9 bytes leaves the
                // property unchanged and raises no error. Only the upper end is checked, so
                // callers must pass a block starting at or below the property's Address.
                int maxOffset = attribute.Address - memoryOffset + attribute.MaxLength;
                if (maxOffset > data.Count)
                {
                    return;
                }
                if (property.PropertyType == typeof(byte))
                {
                    // A byte is taken as-is from its single slot.
                    property.SetValue(parameters, data[attribute.Address - memoryOffset]);
                }
                else if (property.PropertyType == typeof(bool))
                {
                    // Any nonzero byte reads as true; only 0x00 reads as false.
                    property.SetValue(parameters, data[attribute.Address - memoryOffset] != 0);

                }
                else if (property.PropertyType == typeof(short))
                {
                    // BitConverter reads two bytes from the index in the host's byte order;
                    // data.ToArray copies the whole block for each such read.
                    property.SetValue(parameters, BitConverter.ToInt16(data.ToArray(), attribute.Address - memoryOffset));
                }
                else if (property.PropertyType == typeof(float))
                {
                    // Reads four bytes as an IEEE single in host byte order; for example, 00 00 80
                    // 3F reads as 1.0 on a little-endian host.
                    property.SetValue(parameters, BitConverter.ToSingle(data.ToArray(), attribute.Address - memoryOffset));
                }
                else // Default to byte.
                {
                    // Any other property type receives the single byte at the index, so the
                    // property must accept a byte value.
                    property.SetValue(parameters, data[attribute.Address - memoryOffset]);
                }
            }
            else if (property.IsDefined(typeof(ArrayMemoryMappingAttribute), false))
            {
                object[] attributes = property.GetCustomAttributes(typeof(ArrayMemoryMappingAttribute), false);
                if (attributes == null)
                {
                    return;
                }
                // As with scalar values, only the first ArrayMemoryMappingAttribute is used.
                ArrayMemoryMappingAttribute attribute = (ArrayMemoryMappingAttribute)attributes[0];
                // Array mapping keeps the content and its length byte at separate addresses, and
                // both are made relative to the block start.
                int arrayOffset = attribute.ArrayAddress - memoryOffset;
                int lengthAddress = attribute.ArrayLengthAddress - memoryOffset;
                byte maxLength = attribute.MaxLength;
                // The full MaxLength span must fit even when the stored length is shorter. For
                // example, ArrayAddress 0x0710 with offset 0x0700 and MaxLength 32 needs at least
                // 48 bytes.
                if (arrayOffset + maxLength > data.Count)
                {
                    return;
                }
                // The length byte itself must also lie inside the block.
                if (lengthAddress + 1 > data.Count)
                {
                    return;
                }
                if (property.PropertyType == typeof(string))
                {
                    // The length byte decides how many bytes are decoded, so a stored 0 gives an
                    // empty string.
                    byte[] tempArray = new byte[data[lengthAddress]];
                    // A stored length above MaxLength leaves the property unchanged.
                    if (tempArray.Length > maxLength)
                    {
                        return;
                    }
                    Array.Copy(data.ToArray(), arrayOffset, tempArray, 0, tempArray.Length);
                    // The copied bytes are decoded as UTF-8.
                    property.SetValue(parameters, Encoding.UTF8.GetString(tempArray));
                }
                else if (property.PropertyType == typeof(byte[]))
                {
                    // A byte[] property always receives a new array of MaxLength bytes, whatever
                    // the length byte holds.
                    byte[] tempArray = new byte[maxLength];
                    Array.Copy(data.ToArray(), arrayOffset, tempArray, 0, tempArray.Length);
                    property.SetValue(parameters, tempArray);
                }
            }
        }

        /// <summary>
        /// Mirrors RetrievePropertyData. It writes one mapped property's value into a block read
        /// from the device, using the same Address minus memoryOffset index and the same bounds
        /// checks, so the block can be written back with only that property's bytes changed. The
        /// block keeps its length, because multi-byte values remove and re-insert exactly as many
        /// bytes as they replace.
        /// </summary>
        public void SetPropertyData(object parameters, List<byte> data, short memoryOffset, PropertyInfo property)
        {
            if (property.IsDefined(typeof(MemoryMappingAttribute), false))
            {
                object[] attributes = property.GetCustomAttributes(typeof(MemoryMappingAttribute), false);
                if (attributes == null)
                {
                    return;
                }
                MemoryMappingAttribute attribute = (MemoryMappingAttribute)attributes[0];
                // The bounds rule matches reading. A value that would not fit is skipped silently,
                // leaving the device's old bytes in the block.
                int maxOffset = attribute.Address - memoryOffset + attribute.MaxLength;
                if (maxOffset > data.Count)
                {
                    return;
                }
                if (property.PropertyType == typeof(byte))
                {
                    // Unboxes the property value as a byte and stores it in its single slot.
                    data[attribute.Address - memoryOffset] = (byte)property.GetValue(parameters);
                }
                else if (property.PropertyType == typeof(bool))
                {
                    // true is stored as 0x01 and false as 0x00.
                    data[attribute.Address - memoryOffset] = (bool)property.GetValue(parameters) ? (byte)0x01 : (byte)0x00;

                }
                else if (property.PropertyType == typeof(short))
                {
                    // A short becomes two bytes in host byte order. Removing and then inserting
                    // the same count overwrites them in place; for example, 0x1234 on a
                    // little-endian host writes 34 12 at the index, and the list length is
                    // unchanged.
                    byte[] byteTable = BitConverter.GetBytes((short)property.GetValue(parameters));
                    data.RemoveRange(attribute.Address - memoryOffset, byteTable.Length);
                    data.InsertRange(attribute.Address - memoryOffset, byteTable);
                }
                else if (property.PropertyType == typeof(float))
                {
                    // A float becomes four bytes the same way and replaces exactly four bytes of
                    // the block.
                    byte[] byteTable = BitConverter.GetBytes((float)property.GetValue(parameters));
                    data.RemoveRange(attribute.Address - memoryOffset, byteTable.Length);
                    data.InsertRange(attribute.Address - memoryOffset, byteTable);
                }
                else // Default to byte.
                {
                    // The cast throws InvalidCastException unless the boxed value can be unboxed
                    // as a byte.
                    data[attribute.Address - memoryOffset] = (byte)property.GetValue(parameters);
                }
            }
            else if (property.IsDefined(typeof(ArrayMemoryMappingAttribute), false))
            {
                object[] attributes = property.GetCustomAttributes(typeof(ArrayMemoryMappingAttribute), false);
                if (attributes == null)
                {
                    return;
                }
                ArrayMemoryMappingAttribute attribute = (ArrayMemoryMappingAttribute)attributes[0];
                int arrayOffset = attribute.ArrayAddress - memoryOffset;
                int lengthAddress = attribute.ArrayLengthAddress - memoryOffset;
                byte maxLength = attribute.MaxLength;
                // These are the same two bounds checks as on reading, applied before anything is
                // written.
                if (arrayOffset + maxLength > data.Count)
                {
                    return;
                }
                if (lengthAddress + 1 > data.Count)
                {
                    return;
                }
                if (property.PropertyType == typeof(string))
                {
                    // The string is encoded as ASCII, so each character takes one byte and
                    // non-ASCII characters become '?'. A null value makes GetBytes throw
                    // ArgumentNullException.
                    byte[] tempArray = Encoding.ASCII.GetBytes((string)property.GetValue(parameters));
                    // A string longer than MaxLength bytes is skipped, leaving both the old
                    // content and the old length byte.
                    if (tempArray.Length > maxLength)
                    {
                        return;
                    }
                    // Only the string's own bytes are overwritten. With MaxLength 32 and an 8-byte
                    // string, bytes 8 to 31 of the slot keep their previous content and the length
                    // byte becomes 8, which is where the reader stops.
                    data.RemoveRange(arrayOffset, tempArray.Length);
                    data.InsertRange(arrayOffset, tempArray);
                    data[lengthAddress] = (byte)tempArray.Length;
                }
                else if (property.PropertyType == typeof(byte[]))
                {
                    // The array's own length decides how much is replaced, up to MaxLength.
                    byte[] tempArray = (byte[])property.GetValue(parameters);
                    if (tempArray.Length > maxLength)
                    {
                        return;
                    }
                    // This is the same length-preserving replace; no length byte is written for
                    // byte arrays.
                    data.RemoveRange(arrayOffset, tempArray.Length);
                    data.InsertRange(arrayOffset, tempArray);
                }
            }
        }

        // Status

        public async Task<bool> CheckStatus(IDeviceStatus deviceStatus)
        {
            // Returns true when the status reply parses into deviceStatus. Otherwise it returns
            // true when a one-byte read at address 0x0000 returns any bytes at all, and false only
            // when that fallback reply is empty.
            _communicator.Open();
            List<byte> command = _commandBuilder.StatusCheckCommand();
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            if (_responseParser.ParseDeviceStatus(deviceStatus, response))
            {
                _communicator.Close();
                return true;
            }
            else
            {
                // This fallback probe only tests that the device answers; the value of the byte
                // read is never used.
                short testAddress = 0x0000;
                byte testLength = 1;
                command = _commandBuilder.ReadByteCommand(testAddress, testLength);
                response = await _communicator.RunQuery(command, VerifyQuery);
                // The communicator is closed before the outcome is decided, so both results leave
                // it closed.
                _communicator.Close();
                if (response.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        // Memory operations

        public async Task<bool> DownloadConfiguration(IDeviceInformation deviceInformation)
        {
            // Fills deviceInformation from three blocks read in turn: 88 bytes at 0x0000, 140
            // bytes at 0x0700 and 32 bytes at 0x0080. A short or mis-sized reply stops the
            // sequence with false, so properties from earlier blocks may already have been updated
            // when it fails.
            _communicator.Open();
            short memoryOffset = 0x0000;
            byte memoryLength = 88;
            List<byte> command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            // A reply under 5 bytes holds no usable frame, and the check also keeps the two
            // RemoveRange calls below from throwing.
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            // A fixed pause is taken once the reply is in hand, before the next exchange.
            await Task.Delay(500);
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            // After stripping, the payload must be exactly the requested length; for example, an
            // 88-byte read must arrive as a 93-byte frame.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            // memoryOffset is 0x0000 here, so each attribute Address indexes this block directly.
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.SerialNumber)));
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ChannelCount)));
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.CommunicationMode)));
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ResultsManagmentStrategy)));
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.LEDSignalisationStrategy)));
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.CommunicationInterface)));
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.SimPinCode)));
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ServerPhoneNumber)));

            // A single 140-byte read covers 0x0700 to 0x078B. UploadConfiguration handles the same
            // span as 128 bytes at 0x0700 plus 12 bytes at 0x0780.
            memoryOffset = 0x0700;
            memoryLength = 140;
            command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            // ServerAddress and MeasurementSchedule are both taken from this one block, each at
            // its Address minus 0x0700.
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ServerAddress)));
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.MeasurementSchedule)));
            await Task.Delay(500);
            
            // The third block is 32 bytes at 0x0080 and supplies only ApnAddress.
            memoryOffset = 0x0080;
            memoryLength = 32;
            command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            // The communicator is closed as soon as the last reply arrives, so the remaining
            // failure path needs no Close.
            _communicator.Close();
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                return false;
            }
            RetrievePropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ApnAddress)));
            return true;
        }

        /// <summary>
        /// Reads, patches and writes back the same device-information regions that
        /// DownloadConfiguration reads. Each block is patched with SetPropertyData and sent with
        /// WriteByteCommand, and each write must be acknowledged before the next block is read. A
        /// failure returns false, and any blocks already acknowledged stay written on the device.
        /// </summary>
        public async Task<bool> UploadConfiguration(IDeviceInformation deviceInformation, bool includeCredentials = false)
        {
            _communicator.Open();
            short memoryOffset = 0x0000;
            byte memoryLength = 88;
            // Without credentials, the first window starts at 0x0013 and spans 75 bytes (0x0013 to
            // 0x005D) instead of 88 bytes from 0x0000, so nothing below 0x0013 is read or
            // rewritten.
            if (!includeCredentials)
            {
                memoryOffset = 0x0013;
                memoryLength = 75;
            }
            List<byte> command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            // SerialNumber and ChannelCount are patched only when the window starts at 0x0000.
            if (includeCredentials)
            {
                SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.SerialNumber)));
                SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ChannelCount)));
            }
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.CommunicationMode)));
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ResultsManagmentStrategy)));
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.LEDSignalisationStrategy)));
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.CommunicationInterface)));
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.SimPinCode)));
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ServerPhoneNumber)));
            // The patched block is written back at the same address it was read from, and the
            // device must acknowledge it.
            command = _commandBuilder.WriteByteCommand(memoryOffset, response);
            // The write reply must pass VerifyQuery and then parse as an acknowledgement.
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);

            // The second region is 128 bytes at 0x0700, and only ServerAddress is patched into it;
            // MeasurementSchedule is handled in its own 12-byte block.
            memoryOffset = 0x0700;
            memoryLength = 128;
            command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);

            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ServerAddress)));
            // The patched 128 bytes are written back at 0x0700.
            command = _commandBuilder.WriteByteCommand(memoryOffset, response);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            // A 1000 ms pause follows this write, where the first block's write is followed by 500
            // ms.
            await Task.Delay(1000);

            // 0x0780 is where the 128-byte block above ends, so the two blocks together match the
            // 140-byte read in DownloadConfiguration.
            memoryOffset = 0x0780;
            memoryLength = 12;
            command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            // Only MeasurementSchedule is patched into this 12-byte block before it is written
            // back.
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.MeasurementSchedule)));
            command = _commandBuilder.WriteByteCommand(memoryOffset, response);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(1000);

            // The last region is the 32-byte block at 0x0080, which holds ApnAddress.
            memoryOffset = 0x0080;
            memoryLength = 32;
            command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            SetPropertyData(deviceInformation, response, memoryOffset, typeof(IDeviceInformation).GetProperty(nameof(IDeviceInformation.ApnAddress)));
            command = _commandBuilder.WriteByteCommand(memoryOffset, response);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);
            // The communicator is closed only after the final acknowledgement and its pause.
            _communicator.Close();
            return true;
        }

        public async Task<bool> DownloadConfiguration(ICalibrationParameters calibrationParameters)
        {
            // Reads the positive calibration set from 36 bytes at 0x0100 and the negative set from
            // 36 bytes at 0x0200. Each property is placed by its attribute Address relative to the
            // start of its block.
            _communicator.Open();
            short memoryOffset = 0x0100;
            byte memoryLength = 36;
            List<byte> command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            // The nine positive values are copied out in turn; any value whose mapping falls
            // outside the 36 bytes is skipped silently.
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.VRatioPositive)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff0Positive)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S0Positive)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff1Positive)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S1Positive)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff2Positive)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S2Positive)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff3Positive)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S3Positive)));

            // The negative values come from a second block of the same 36-byte length.
            memoryOffset = 0x0200;
            memoryLength = 36;
            command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            response = await _communicator.RunQuery(command, VerifyQuery);
            // The communicator is closed right after the second read, before its reply is
            // validated, so neither failure path below needs to close it.
            _communicator.Close();
            if (response.Count < 5)
            {
                return false;
            }
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                return false;
            }
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.VRatioNegative)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff0Negative)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S0Negative)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff1Negative)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S1Negative)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff2Negative)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S2Negative)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff3Negative)));
            RetrievePropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S3Negative)));
            return true;
        }

        /// <summary>
        /// Same read-modify-write pattern as the device information upload.
        /// </summary>
        public async Task<bool> UploadConfiguration(ICalibrationParameters calibrationParameters)
        {
            // Patches the 36-byte block at 0x0100 with the positive values and writes it, then
            // does the same for the block at 0x0200 with the negative values. The first write must
            // be acknowledged before the second block is read.
            _communicator.Open();
            short memoryOffset = 0x0100;
            byte memoryLength = 36;
            List<byte> command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            // A 1000 ms pause follows this first read, where the device-information and channel
            // uploads pause 500 ms.
            await Task.Delay(1000);

            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.VRatioPositive)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff0Positive)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S0Positive)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff1Positive)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S1Positive)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff2Positive)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S2Positive)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff3Positive)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S3Positive)));
            // The patched positive block goes back to 0x0100, its original address.
            command = _commandBuilder.WriteByteCommand(memoryOffset, response);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(1000);

            memoryOffset = 0x0200;
            memoryLength = 36;
            command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);
            
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.VRatioNegative)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff0Negative)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S0Negative)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff1Negative)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S1Negative)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff2Negative)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S2Negative)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.ROff3Negative)));
            SetPropertyData(calibrationParameters, response, memoryOffset, typeof(ICalibrationParameters).GetProperty(nameof(ICalibrationParameters.S3Negative)));
            // The patched negative block goes back to 0x0200 and must be acknowledged for the
            // method to return true.
            command = _commandBuilder.WriteByteCommand(memoryOffset, response);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);
            _communicator.Close();
            return true;
        }

        public async Task<bool> DownloadConfiguration(IChannelConfiguration channelConfiguration)
        {
            // Reads one channel's 28-byte configuration block and fills channelConfiguration from
            // it.
            _communicator.Open();
            byte memoryLength = 28;
            // Each channel owns a 0x0100-byte stride starting at 0x0300: channel 1 reads from
            // 0x0300, channel 2 from 0x0400 and channel 3 from 0x0500. Convert.ToInt16 throws
            // OverflowException once the address passes 0x7FFF, which first happens at channel 126
            // (0x8000).
            short memoryOffset = Convert.ToInt16((channelConfiguration.ChannelNumber - 1) * 0x0100 + 0x0300);
            List<byte> command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            // The pause and Close come before any validation, so every return path leaves the
            // communicator closed.
            await Task.Delay(500);
            _communicator.Close();
            if (response.Count < 5)
            {
                return false;
            }
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                return false;
            }
            // memoryOffset is 0 rather than the block address, so IChannelConfiguration attribute
            // addresses are offsets inside the 28-byte channel block and are the same for every
            // channel.
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.IsEnabled)));
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.VoltageConfig)));
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.ResistanceConfig)));
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.TopRcLimit)));
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.BottomRcLimit)));
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.TopR1Limit)));
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.BottomR1Limit)));
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.TopR2Limit)));
            RetrievePropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.BottomR2Limit)));
            return true;
        }

        public async Task<bool> UploadConfiguration(IChannelConfiguration channelConfiguration)
        {
            _communicator.Open();
            byte memoryLength = 28;
            // The same address formula as DownloadConfiguration selects the block, so the block
            // written back is the one that method reads.
            short memoryOffset = Convert.ToInt16((channelConfiguration.ChannelNumber - 1) * 0x0100 + 0x0300);
            List<byte> command = _commandBuilder.ReadByteCommand(memoryOffset, memoryLength);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            if (response.Count < 5)
            {
                _communicator.Close();
                return false;
            }
            await Task.Delay(500);
            response.RemoveRange(0, 1); // Remove arguments.
            response.RemoveRange(response.Count - 4, 4);  // Remove crc32.
            if (response.Count != memoryLength)
            {
                _communicator.Close();
                return false;
            }
            // As on download, offset 0 makes the attribute addresses relative to the channel
            // block.
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.IsEnabled)));
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.VoltageConfig)));
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.ResistanceConfig)));
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.TopRcLimit)));
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.BottomRcLimit)));
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.TopR1Limit)));
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.BottomR1Limit)));
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.TopR2Limit)));
            SetPropertyData(channelConfiguration, response, 0, typeof(IChannelConfiguration).GetProperty(nameof(IChannelConfiguration.BottomR2Limit)));
            // No pause follows this write; the acknowledgement alone decides the result.
            command = _commandBuilder.WriteByteCommand(memoryOffset, response);
            response = await _communicator.RunQuery(command, VerifyQuery);
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            _communicator.Close();
            return true;
        }

        // Calibration

        public async Task<bool> PerformResistanceCalibration(IResistanceCalibrationConfiguration calibrationConfiguration, IResistanceCalibrationResult result)
        {
            // Sends the resistance calibration command and lets ResponseParser fill result and
            // decide success. 20000 is passed as RunQuery's third argument, twice the value used
            // for measurements.
            _communicator.Open();
            List<byte> command = _commandBuilder.ResistanceCalibrationCommand(calibrationConfiguration);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery, 20000);
            _communicator.Close();
            return _responseParser.ParseResistanceCalibrationResult(result, response);
        }

        /// <summary>
        /// This voltage counterpart has the same shape: one query with 20000 as the third argument,
        /// closed before parsing.
        /// </summary>
        public async Task<bool> PerformVoltageCalibration(IVoltageCalibrationConfiguration calibrationConfiguration, IVoltageCalibrationResult result)
        {
            _communicator.Open();
            List<byte> command = _commandBuilder.VoltageCalibrationCommand(calibrationConfiguration);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery, 20000);
            _communicator.Close();
            return _responseParser.ParseVoltageCalibrationResult(result, response);
        }

        // Update

        public async Task<bool> ResetMemory()
        {
            // Passes 30000 as RunQuery's third argument, the largest in this class. The reply is
            // not inspected, so the method returns true once the query and the 500 ms pause
            // complete.
            _communicator.Open();
            List<byte> command = _commandBuilder.ResetMemoryCommand();
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery, 30000);
            await Task.Delay(500);
            _communicator.Close();
            return true;
        }

        public async Task<bool> Update(IUpdateInformation updateInformation)
        {
            // The stream must hold whole 0x400-byte sectors plus a trailing 4-byte CRC. A
            // 3076-byte stream (3 × 1024 + 4) passes and a 3072-byte one fails. Rejection happens
            // before the communicator is opened.
            if ((updateInformation.DataStream.Length % 0x400) != 0x04)
            {
                ReportInformation("Update data invalid.");
                return false;
            }
            // Position is rewound because sectors are read in order from the start of the stream.
            updateInformation.DataStream.Position = 0;
            updateInformation.Progress = 0;
            // One buffer is reused for every sector and then for the 4 CRC bytes.
            byte[] data = new byte[0x400];
            short packetCount = 0x00;
            _communicator.Open();

            // Change communication mode to raw if required.
            if (updateInformation.IsCommunicationModeRequired)
            {
                // Writes the single value 0x01 to address 0x5B with an ordinary memory write; the
                // reply is only reported through ReportStatus.
                short memoryAddress = 0x5B;
                List<byte> arguments = new List<byte>();
                arguments.Add(0x01); // Raw
                List<byte> localCommand = _commandBuilder.WriteByteCommand(memoryAddress, arguments);
                List<byte> localResponse = await _communicator.RunQuery(localCommand, VerifyQuery);
                ReportInformation("SetCommunicationModeCommand: " + BitConverter.ToString(localCommand.ToArray()));
                ReportInformation("Response: " + BitConverter.ToString(localResponse.ToArray()));
            }

            // Initialize update.
            List<byte> command = _commandBuilder.InitializeUpdateCommand();
            // The initialization reply is reported as hex, and sector flashing starts after a
            // fixed 2000 ms pause.
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            ReportInformation("InitializeUpdateCommand: " + BitConverter.ToString(command.ToArray()));
            ReportInformation("Response: " + BitConverter.ToString(response.ToArray()));
            await Task.Delay(2000);
            int i = 0;
            // The loop counts bytes, not sectors. For 3076 bytes, i takes 0, 1024 and 2048 and
            // stops at 3072, so three sectors go out and the last 4 bytes remain for the CRC read.
            while (i < updateInformation.DataStream.Length - 4)
            {
                // Any read returning fewer than 0x400 bytes ends the update with false.
                if (updateInformation.DataStream.Read(data, 0, 0x400) != 0x400)
                {
                    _communicator.Close();
                    return false;
                }
                command = _commandBuilder.FlashSectorCommand(data);
                response = await _communicator.RunQuery(command, VerifyQuery);
                ReportInformation("FlashSectorCommand: " + i.ToString());
                ReportInformation("Response: " + BitConverter.ToString(response.ToArray()));
                await Task.Delay(500);
                // Each sector must be acknowledged before the next is read; the first refusal ends
                // the update.
                if (!_responseParser.ParseAcknowledge(response))
                {
                    _communicator.Close();
                    return false;
                }
                // packetCount is sent in the confirmation as the number of sectors flashed.
                packetCount++;
                // Progress is computed from i before it advances, so three sectors report 0, 33
                // and 66; 100 is set only once the confirmation reply is in.
                updateInformation.Progress = (int)((double)i / (updateInformation.DataStream.Length - 4) * 100);
                i += 0x400;
            }
            // Read remaining part
            if (updateInformation.DataStream.Read(data, 0, 0x04) != 0x04)
            {
                _communicator.Close();
                return false;
            }
            // The 4 trailing bytes are read as a uint in host byte order and sent together with
            // the sector count.
            uint updateCRC = BitConverter.ToUInt32(data, 0);
            command = _commandBuilder.UpdateConfirmationCommand(packetCount, updateCRC);
            response = await _communicator.RunQuery(command, VerifyQuery);
            ReportInformation("UpdateConfirmationCommand: " + BitConverter.ToString(command.ToArray()));
            ReportInformation("Response: " + BitConverter.ToString(response.ToArray()));
            // Progress is set to 100 before the acknowledgement is checked, so a refused
            // confirmation still leaves it at 100.
            updateInformation.Progress = 100;
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            _communicator.Close();
            return true;
        }

        public async Task<bool> UpdateBootloader(IBootloaderUpdateInformation bootloaderUpdateInformation)
        {
            // Uses the same framing with 0x100-byte sectors: a 516-byte stream (2 × 256 + 4)
            // passes and a 512-byte one fails, before the communicator is opened.
            if ((bootloaderUpdateInformation.DataStream.Length % 0x100) != 0x04)
            {
                ReportInformation("Update data invalid.");
                return false;
            }
            bootloaderUpdateInformation.DataStream.Position = 0;
            bootloaderUpdateInformation.Progress = 0;
            byte[] data = new byte[0x100];
            short packetCount = 0x00;
            _communicator.Open();

            // Initialize update.
            List<byte> command = _commandBuilder.InitializeBootloaderUpdateCommand();
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery);
            ReportInformation("InitializeUpdateCommand: " + BitConverter.ToString(command.ToArray()));
            ReportInformation("Response: " + BitConverter.ToString(response.ToArray()));
            // The pause after initialization is 3000 ms here, against 2000 ms in Update.
            await Task.Delay(3000);

            int i = 0;
            // For 516 bytes, i runs 0 and 256, giving two sectors and progress values of 0 then
            // 50.
            while (i < bootloaderUpdateInformation.DataStream.Length - 4)
            {
                if (bootloaderUpdateInformation.DataStream.Read(data, 0, 0x100) != 0x100)
                {
                    _communicator.Close();
                    return false;
                }
                command = _commandBuilder.FlashBootloaderSectorCommand(data);
                response = await _communicator.RunQuery(command, VerifyQuery);
                ReportInformation("FlashSectorCommand: " + i.ToString());
                ReportInformation("Response: " + BitConverter.ToString(response.ToArray()));
                await Task.Delay(500);
                // Each bootloader sector also needs an acknowledgement before the next one is
                // read.
                if (!_responseParser.ParseAcknowledge(response))
                {
                    _communicator.Close();
                    return false;
                }
                packetCount++;

                bootloaderUpdateInformation.Progress = (int)((double)i / (bootloaderUpdateInformation.DataStream.Length - 4) * 100);
                i += 0x100;
            }
            // Read remaining part
            if (bootloaderUpdateInformation.DataStream.Read(data, 0, 0x04) != 0x04)
            {
                _communicator.Close();
                return false;
            }
            // The trailing 4 bytes become the CRC sent with the sector count in the bootloader
            // confirmation.
            uint updateCRC = BitConverter.ToUInt32(data, 0);
            command = _commandBuilder.BootloaderUpdateConfirmationCommand(packetCount, updateCRC);
            response = await _communicator.RunQuery(command, VerifyQuery);
            ReportInformation("UpdateConfirmationCommand: " + BitConverter.ToString(command.ToArray()));
            ReportInformation("Response: " + BitConverter.ToString(response.ToArray()));
            bootloaderUpdateInformation.Progress = 100;
            if (!_responseParser.ParseAcknowledge(response))
            {
                _communicator.Close();
                return false;
            }
            _communicator.Close();
            return true;
        }

        // Measurements

        public async Task<bool> MeasureResistance(IResistanceMeasurementConfiguration measurementConfiguration, IResistanceMeasurementResult result)
        {
            // Passes 10000 as RunQuery's third argument; ResponseParser alone fills result and
            // decides success.
            _communicator.Open();
            List<byte> command = _commandBuilder.MeasureResistanceCommand(measurementConfiguration);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery, 10000);
            _communicator.Close();
            return _responseParser.ParseResistanceMeasurementResult(result, response);
        }

        public async Task<bool> MeasureVoltage(IVoltageMeasurementConfiguration measurementConfiguration, IVoltageMeasurementResult result)
        {
            // This voltage measurement mirrors the resistance one, with the same 10000 argument
            // and parser-decided result.
            _communicator.Open();
            List<byte> command = _commandBuilder.MeasureVoltageCommand(measurementConfiguration);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery, 10000);
            _communicator.Close();
            return _responseParser.ParseVoltageMeasurementResult(result, response);
        }

        // Storage

        public async Task<bool> RetrieveMeasurementStorageInformation(IMeasurementStorageInformation storageInformation)
        {
            // Passes 2000 as RunQuery's third argument and lets the parser fill
            // storageInformation.
            _communicator.Open();
            List<byte> command = _commandBuilder.RetrieveMeasurementStorageInformationCommand();
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery, 2000);
            _communicator.Close();
            return _responseParser.ParseMeasurementStorageInformation(storageInformation, response);
        }

        public async Task<bool> RetrieveMeasurementStorageData<T>(short measurementId, List<T> measurementStorageData) where T : IChannelMeasurementStorageData, new()
        {
            // measurementId goes into the command, and the reply is parsed into
            // measurementStorageData as T items; the new() constraint allows T to be constructed
            // generically.
            _communicator.Open();
            List<byte> command = _commandBuilder.RetrieveMeasurementStorageDataCommand(measurementId);
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery, 2000);
            _communicator.Close();
            return _responseParser.ParseMeasurementStorageData<T>(measurementStorageData, response);
        }

        public async Task<bool> ClearMeasurementStorageData()
        {
            // Passes 5000 as RunQuery's third argument and reports success only if the reply
            // parses as an acknowledgement.
            _communicator.Open();
            List<byte> command = _commandBuilder.ClearMeasurementStorageDataCommand();
            List<byte> response = await _communicator.RunQuery(command, VerifyQuery, 5000);
            _communicator.Close();
            return _responseParser.ParseAcknowledge(response);
        }
    }
}
