/*
 * Builds the byte frames sent to the device. Each method starts a new list with a one-character
 * ASCII opcode byte, appends its fields in a fixed order, and passes the list to CRC.Add last, so
 * that step sees the whole command. Multi-byte fields come from BitConverter.GetBytes, so their
 * byte order follows the running machine, low byte first on little-endian hardware. The builder
 * keeps no state, and each call returns a fresh list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RATCommunication.DataLink;
using RATCommunication.Device;


namespace RATCommunication.MessageHandlers
{
    class CommandBuilder
    {
        public List<byte> WriteByteCommand(short address, List<byte> bytesToWrite)
        {
            // The frame is the opcode, a 2-byte address, a 1-byte count, then the data. For
            // example, address 0x0010 with bytes {0xAA, 0xBB} gives 'B', 0x10, 0x00, 0x02, 0xAA,
            // 0xBB on a little-endian machine, before the CRC step.
            var command = new List<byte>() { Convert.ToByte('B') };
            command.AddRange(BitConverter.GetBytes(address));
            command.Add((byte)bytesToWrite.Count);
            command.AddRange(bytesToWrite);
            CRC.Add(command);

            return command;
        }

        public List<byte> ReadByteCommand(short address, byte sizeToRead)
        {
            // Uses the same address encoding as WriteByteCommand, but the size byte requests a
            // read and no data follows, so the frame is four bytes before the CRC step.
            var command = new List<byte>() { Convert.ToByte('b') };
            command.AddRange(BitConverter.GetBytes(address));
            command.Add(sizeToRead);
            CRC.Add(command);

            return command;
        }

        public List<byte> ResistanceCalibrationCommand(IResistanceCalibrationConfiguration configuration)
        {
            var command = new List<byte>() { Convert.ToByte('R') };
            command.Add(configuration.Channel);
            command.Add(configuration.Shunt);
            command.Add(configuration.Connections);
            // Convert.ToByte turns the polarity flag into 1 for true and 0 for false. The opcode
            // and the five single-byte fields make six bytes before the CRC step.
            command.Add(Convert.ToByte(configuration.IsNegativePolarity));
            command.Add(configuration.Samples);
            CRC.Add(command);

            return command;
        }

        public List<byte> VoltageCalibrationCommand(IVoltageCalibrationConfiguration configuration)
        {
            // Has the same layout as the resistance calibration frame; only the opcode differs.
            var command = new List<byte>() { Convert.ToByte('V') };
            command.Add(configuration.Channel);
            command.Add(configuration.Shunt);
            command.Add(configuration.Connections);
            command.Add(Convert.ToByte(configuration.IsNegativePolarity));
            command.Add(configuration.Samples);
            CRC.Add(command);

            return command;
        }

        public List<byte> MeasureVoltageCommand(IVoltageMeasurementConfiguration configuration)
        {
            // Measurement frames carry only the channel and connections, which makes three bytes
            // before the CRC step.
            var command = new List<byte>() { Convert.ToByte('v') };
            command.Add(configuration.Channel);
            command.Add(configuration.Connections);
            CRC.Add(command);

            return command;
        }

        public List<byte> MeasureResistanceCommand(IResistanceMeasurementConfiguration configuration)
        {
            var command = new List<byte>() { Convert.ToByte('r') };
            command.Add(configuration.Channel);
            command.Add(configuration.Connections);
            CRC.Add(command);

            return command;
        }

        public List<byte> ResetMemoryCommand()
        {
            // A command with no parameters is just the opcode byte before the CRC step.
            var command = new List<byte>() { Convert.ToByte('x') };
            CRC.Add(command);

            return command;
        }

        public List<byte> InitializeUpdateCommand()
        {
            var command = new List<byte>() { Convert.ToByte('U') };
            CRC.Add(command);

            return command;
        }

        public List<byte> InitializeBootloaderUpdateCommand()
        {
            var command = new List<byte>() { Convert.ToByte('N') };
            CRC.Add(command);

            return command;
        }

        public List<byte> FlashBootloaderSectorCommand(byte[] data)
        {
            // The sector data goes in as given, with no length field, so the frame is data.Length
            // plus one opcode byte before the CRC step.
            var command = new List<byte>() { Convert.ToByte('M') };
            command.AddRange(data);
            CRC.Add(command);

            return command;
        }

        public List<byte> BootloaderUpdateConfirmationCommand(short frameCount, uint updateCRC)
        {
            var command = new List<byte>() { Convert.ToByte('L') };
            // The frame count takes two bytes and the update CRC four, so the frame is seven bytes
            // before the CRC step. UpdateConfirmationCommand has the same layout with a different
            // opcode.
            command.AddRange(BitConverter.GetBytes(frameCount));
            command.AddRange(BitConverter.GetBytes(updateCRC));
            CRC.Add(command);

            return command;
        }

        public List<byte> FlashSectorCommand(byte[] data)
        {
            var command = new List<byte>() { Convert.ToByte('F') };
            command.AddRange(data);
            CRC.Add(command);

            return command;
        }

        public List<byte> UpdateConfirmationCommand(short frameCount, uint updateCRC)
        {
            var command = new List<byte>() { Convert.ToByte('C') };
            command.AddRange(BitConverter.GetBytes(frameCount));
            command.AddRange(BitConverter.GetBytes(updateCRC));
            CRC.Add(command);

            return command;
        }

        public List<byte> StatusCheckCommand()
        {
            var command = new List<byte>() { Convert.ToByte('s') };
            CRC.Add(command);

            return command;
        }

        public List<byte> RetrieveMeasurementStorageInformationCommand()
        {
            var command = new List<byte>() { Convert.ToByte('q') };
            CRC.Add(command);

            return command;
        }

        public List<byte> RetrieveMeasurementStorageDataCommand(short measurementId)
        {
            var command = new List<byte>() { Convert.ToByte('w') };
            // The ID is sent in its two-byte form; for example, 5 becomes 0x05, 0x00 on a
            // little-endian machine.
            command.AddRange(BitConverter.GetBytes(measurementId));
            CRC.Add(command);

            return command;
        }

        public List<byte> ClearMeasurementStorageDataCommand()
        {
            var command = new List<byte>() { Convert.ToByte('e') };
            CRC.Add(command);

            return command;
        }
    }
}
