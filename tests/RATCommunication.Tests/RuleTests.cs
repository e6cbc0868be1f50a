/*
 * Checks the RAT link's wire rules through its public helpers: the CRC and its byte order, how
 * commands are built, how replies are parsed, how property fields map onto memory blocks, and how
 * update and handler jobs fail. Most tests build exact byte arrays by hand and compare them with
 * what the code produces. Handler tests use a scripted communicator that records opens and closes,
 * so a test can check that a failed job closed the link and never touched the port. The serial
 * tests talk to a simulated RatDevice over its own port name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RATCommunication.DataLink;
using RATCommunication.Device;
using RATCommunication.MessageHandlers;
using Xunit;

namespace RATCommunication.Tests
{
    public class CrcTests
    {
        /// <summary>
        /// The nine ASCII digits are the usual input for a CRC-32 check value.
        /// </summary>
        private static readonly byte[] CheckInput = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void Calculate_GivesTheCheckValue()
        {
            // 0xCBF43926 is the standard CRC-32 check value for this input, so this pins the
            // algorithm itself; the byte array and the stream overloads must give the same result.
            Assert.Equal(0xCBF43926u, CRC.Calculate(CheckInput));
            Assert.Equal(0xCBF43926u, CRC.Calculate(new MemoryStream(CheckInput)));
        }

        [Fact]
        public void Add_AppendsItBigEndian()
        {
            // Add is run on a list so the test covers the overload that changes the list in place,
            // next to the array overload that returns a new sequence.
            var list = CheckInput.ToList();
            CRC.Add(list);

            // After the nine input bytes the CRC follows high byte first: 0xCBF43926 becomes CB F4
            // 39 26.
            Assert.Equal(new byte[] { 0xCB, 0xF4, 0x39, 0x26 }, CRC.Add(CheckInput).Skip(9));
            Assert.Equal(new byte[] { 0xCB, 0xF4, 0x39, 0x26 }, list.Skip(9));
        }

        [Fact]
        public void Check_AcceptsItLittleEndian_AndRefusesAChangedByte()
        {
            // Check expects the trailer in the opposite order from Add, low byte first (26 39 F4
            // CB). A frame built by Add would therefore not pass Check.
            byte[] frame = CheckInput.Concat(new byte[] { 0x26, 0x39, 0xF4, 0xCB }).ToArray();

            Assert.True(CRC.Check(frame));
            // Flipping a single bit in the body must make the check fail.
            frame[4] ^= 0x01;
            Assert.False(CRC.Check(frame));
        }
    }

    public class CommandBuilderTests
    {
        private readonly CommandBuilder _builder = new CommandBuilder();

        /// <summary>
        /// Each expected frame is the hand-built body with a CRC appended by Add, so these tests
        /// check the body layout and leave the CRC to CrcTests.
        /// </summary>
        private static void AssertFrame(byte[] body, List<byte> frame) => Assert.Equal(CRC.Add(body), frame);

        [Fact]
        public void WriteByteCommand_HoldsAddressLengthAndData()
        {
            // Layout is the letter, the address high byte first (0x0102 becomes 01 02), a length
            // byte of 2, then the data bytes.
            AssertFrame(new byte[] { (byte)'B', 0x02, 0x01, 0x02, 0xAA, 0xBB },
                _builder.WriteByteCommand(0x0102, new List<byte> { 0xAA, 0xBB }));
        }

        [Theory]
        [InlineData('R')]
        [InlineData('V')]
        public void CalibrationCommand_HoldsChannelShuntConnectionsPolaritySamples(char letter)
        {
            // The two calibration letters share one layout; IsNegativePolarity true is sent as the
            // byte 1.
            var configuration = new Calibration { Channel = 1, Shunt = 2, Connections = 3, IsNegativePolarity = true, Samples = 5 };

            AssertFrame(new byte[] { (byte)letter, 1, 2, 3, 1, 5 }, letter == 'R'
                ? _builder.ResistanceCalibrationCommand(configuration)
                : _builder.VoltageCalibrationCommand(configuration));
        }

        [Theory]
        [InlineData('C')]
        [InlineData('L')]
        public void UpdateConfirmationCommand_HoldsCountThenTrailer(char letter)
        {
            // The count 300 (0x012C) goes out low byte first as 2C 01, and the 32-bit value
            // 0x11223344 as 44 33 22 11.
            AssertFrame(new byte[] { (byte)letter, 0x2C, 0x01, 0x44, 0x33, 0x22, 0x11 }, letter == 'C'
                ? _builder.UpdateConfirmationCommand(300, 0x11223344)
                : _builder.BootloaderUpdateConfirmationCommand(300, 0x11223344));
        }
    }

    public class ResponseParserTests
    {
        private readonly ResponseParser _parser = new ResponseParser();

        /// <summary>
        /// A storage reply of one record on channel 2 with the given status word, Unix time 86400
        /// and 2000 ohm positive continuity resistance, then room for the CRC.
        /// </summary>
        private static List<byte> StorageReply(byte count, ushort status)
        {
            // The reply is one count byte, one 64-byte record and four bytes left for the CRC.
            // Inside the record the channel sits at offset 4, the status word at 6, the time at 8
            // and the resistance at 24.
            var reply = new byte[1 + 64 + 4];
            reply[0] = count;
            reply[5] = 2;
            BitConverter.GetBytes(status).CopyTo(reply, 7);
            // 86400 seconds is one day, so the parsed date should be 1970-01-02 UTC.
            BitConverter.GetBytes(86400u).CopyTo(reply, 9);
            BitConverter.GetBytes(2000f).CopyTo(reply, 25);
            return reply.ToList();
        }

        [Theory]
        [InlineData(0)]
        [InlineData(5)]
        [InlineData(2)]
        public void StorageData_RefusesCountOutOfRangeOrPastThePayload(byte count)
        {
            var records = new List<StoredMeasurement>();

            // Counts 0 and 5 fall outside the accepted range, and 2 asks for a second record that
            // this 69-byte reply does not hold. In each case nothing may be added to the list.
            Assert.False(_parser.ParseMeasurementStorageData(records, StorageReply(count, 0x11)));
            Assert.Empty(records);
        }

        [Theory]
        [InlineData(0x0011, 2000f)]
        [InlineData(0x0010, float.MinValue)]
        [InlineData(0x0001, float.MinValue)]
        public void StorageData_ReadsAValueOnlyWithItsOwnBitAndBitZero(ushort status, float expected)
        {
            var records = new List<StoredMeasurement>();

            // Status 0x0011 sets bit 0 and bit 4, so the resistance is read. 0x0010 lacks bit 0
            // and 0x0001 lacks bit 4, and both leave float.MinValue to mark the value as absent.
            Assert.True(_parser.ParseMeasurementStorageData(records, StorageReply(1, status)));

            Assert.Equal(expected, records[0].ContinuityResistancePositive);
            Assert.Equal((byte)2, records[0].ChannelNumber);
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), records[0].MeasurementDate);
            Assert.Equal(DateTimeKind.Utc, records[0].MeasurementDate.Kind);
        }

        [Theory]
        [InlineData(0, 11)]
        [InlineData(200, 12)]
        [InlineData(8, 12)]
        public void DeviceStatus_RefusesShortPayloadOrSerialNumberPastTheData(byte serialNumberLength, int count)
        {
            var data = new byte[count];
            data[0] = serialNumberLength;

            // An 11-byte payload is refused whatever the length byte says. In 12 bytes both 200
            // and 8 give a serial number that runs past the data.
            Assert.False(_parser.ParseDeviceStatus(new DeviceStatus(), data.ToList()));
        }

        [Theory]
        [InlineData(new byte[] { 0x06, 0, 0, 0, 0 }, true)]
        [InlineData(new byte[] { 0x15, 0, 0, 0, 0 }, false)]
        [InlineData(new byte[] { 0x06, 0, 0, 0 }, false)]
        public void Acknowledge_NeedsAckFirstInAWholeFrame(byte[] data, bool expected)
        {
            // 0x06 is ACK and 0x15 is NAK. The frame must start with ACK and be five bytes long,
            // so a four-byte frame is refused.
            Assert.Equal(expected, _parser.ParseAcknowledge(data.ToList()));
        }
    }

    public class PropertyMappingTests
    {
        /// <summary>
        /// A null communicator is enough here because these mapping calls only read and write the
        /// byte list.
        /// </summary>
        private readonly MessageHandler _handler = new MessageHandler(null);

        private static System.Reflection.PropertyInfo Property<T>(string name) => typeof(T).GetProperty(name);

        [Fact]
        public void FieldPastTheBlock_IsLeftAlone()
        {
            var channel = new ChannelConfiguration { BottomR2Limit = 7f };
            // The block is only 27 bytes, so BottomR2Limit lies beyond it. Reading must not change
            // the property, and writing must not change a byte.
            var data = Enumerable.Repeat((byte)0xFF, 27).ToList();

            _handler.RetrievePropertyData(channel, data, 0, Property<IChannelConfiguration>(nameof(IChannelConfiguration.BottomR2Limit)));
            _handler.SetPropertyData(channel, data, 0, Property<IChannelConfiguration>(nameof(IChannelConfiguration.BottomR2Limit)));

            Assert.Equal(7f, channel.BottomR2Limit);
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 27), data);
        }

        [Fact]
        public void StoredStringLengthAboveMaxLength_LeavesThePropertyUnchanged()
        {
            var information = new DeviceInformation { SerialNumber = "KEPT" };
            var data = Enumerable.Repeat((byte)'A', 88).ToList();
            // Byte 1 holds the stored length of the serial number; 17 is more than its limit, so
            // the read keeps "KEPT".
            data[1] = 17;

            _handler.RetrievePropertyData(information, data, 0, Property<IDeviceInformation>(nameof(IDeviceInformation.SerialNumber)));

            Assert.Equal("KEPT", information.SerialNumber);
        }

        [Fact]
        public void EnumProperty_TravelsAsItsByte()
        {
            var information = new DeviceInformation { LEDSignalisationStrategy = LEDSignalisationStrategy.AlarmIndicatorEnabledManualReset };
            var data = new byte[75].ToList();
            data[0] = 1;

            // The block starts at address 0x13, so CommunicationMode is at index 0, and its byte 1
            // reads back as Periodic.
            _handler.RetrievePropertyData(information, data, 0x13, Property<IDeviceInformation>(nameof(IDeviceInformation.CommunicationMode)));
            _handler.SetPropertyData(information, data, 0x13, Property<IDeviceInformation>(nameof(IDeviceInformation.LEDSignalisationStrategy)));

            Assert.Equal(CommunicationMode.Periodic, information.CommunicationMode);
            // LEDSignalisationStrategy sits at 0x16, index 3 in this block, and
            // AlarmIndicatorEnabledManualReset is written as its byte 2.
            Assert.Equal(2, data[0x16 - 0x13]);
        }

        [Fact]
        public void ShorterString_ChangesItsLengthAndOnlyItsOwnBytes()
        {
            var data = new byte[88].ToList();
            // The length byte of 8 at index 1 is followed by "ABCDEFGH" at indices 2 to 9.
            data[1] = 8;
            data.RemoveRange(2, 8);
            data.InsertRange(2, Encoding.ASCII.GetBytes("ABCDEFGH"));
            // Writing "XY" should set the length to 2 and overwrite only indices 2 and 3; the
            // leftover "CDEFGH" bytes stay as they were.
            var expected = data.ToList();
            expected[1] = 2;
            expected[2] = (byte)'X';
            expected[3] = (byte)'Y';

            _handler.SetPropertyData(new DeviceInformation { SerialNumber = "XY" }, data, 0,
                Property<IDeviceInformation>(nameof(IDeviceInformation.SerialNumber)));

            Assert.Equal(expected, data);
        }
    }

    public class UpdateRuleTests
    {
        [Theory]
        [InlineData(false, 0x400)]
        [InlineData(true, 0x100 + 3)]
        public async Task ImageOfAWrongLength_IsRefusedBeforeThePortOpens(bool bootloader, int length)
        {
            var communicator = new ScriptedCommunicator();
            var handler = new MessageHandler(communicator);
            var log = new List<string>();
            handler.ReportStatus += (sender, line) => log.Add(line);
            // A 0x400-byte image is refused for a normal update, and 0x103 bytes for a bootloader
            // update.
            var image = new UpdateImage(new byte[length]);

            Assert.False(bootloader ? await handler.UpdateBootloader(image) : await handler.Update(image));

            // The refusal reports exactly one status line, and the port is never opened.
            Assert.Equal(new[] { "Update data invalid." }, log);
            Assert.Equal(0, communicator.Opened);
        }

        [Fact]
        public async Task ConfirmationTheDeviceRefuses_EndsTheUpdateWithFalse()
        {
            using var device = new RatDevice.RatDevice();
            var provider = new CommunicationProvider { SerialPortName = device.PortName };
            byte[] image = JobTests.Image(0x400, 1);
            // Flipping every bit of the last byte changes the image, so the confirmation does not
            // match and the simulated device refuses it.
            image[^1] ^= 0xFF;

            Assert.False(await provider.Update(new UpdateImage(image)));
        }
    }

    public class HandlerErrorPathTests
    {
        [Fact]
        public async Task ReadWithNoReply_ReturnsFalseAndClosesTheLink()
        {
            var communicator = new ScriptedCommunicator();
            var handler = new MessageHandler(communicator);

            // By default the scripted communicator answers no reads, so both jobs fail at their
            // first read. Each must close the link once, which gives 2 in total.
            Assert.False(await handler.UploadConfiguration(new CalibrationParameters()));
            Assert.False(await handler.DownloadConfiguration(new ChannelConfiguration { ChannelNumber = 1 }));

            Assert.Equal(2, communicator.Closed);
        }

        [Theory]
        [InlineData(nameof(ICalibrationParameters))]
        [InlineData(nameof(IChannelConfiguration))]
        [InlineData(nameof(IDeviceInformation))]
        public async Task WriteTheDeviceRefuses_ReturnsFalseAndClosesTheLink(string settings)
        {
            // Reads are answered, but every write gets NAK (0x15), so each kind of settings fails
            // at the write and closes the link once.
            var communicator = new ScriptedCommunicator { AnswerReads = true, Reply = new byte[] { 0x15 } };
            var handler = new MessageHandler(communicator);

            Assert.False(settings switch
            {
                nameof(ICalibrationParameters) => await handler.UploadConfiguration(new CalibrationParameters()),
                nameof(IChannelConfiguration) => await handler.UploadConfiguration(new ChannelConfiguration { ChannelNumber = 1 }),
                _ => await handler.UploadConfiguration(new DeviceInformation()),
            });

            Assert.Equal(1, communicator.Closed);
        }
    }

    public class SerialLinkTests
    {
        private static readonly List<byte> StatusQuery = new CommandBuilder().StatusCheckCommand();

        [Fact]
        public async Task OpenWhileOpen_QueuesEachReplyOnce()
        {
            using var device = new RatDevice.RatDevice();
            var link = new SerialPortCommunicator { PortName = device.PortName };

            // A second Open on a link that is already open must also succeed.
            Assert.True(link.Open());
            Assert.True(link.Open());
            // Every chunk until the link stays quiet, so a chunk queued twice would show.
            List<byte> reply = await link.RunQuery(StatusQuery, query => false, 2000);
            link.Close();

            // A chunk queued twice would add bytes to the reply and break its CRC.
            Assert.True(CRC.Check(reply.ToArray()));
        }

        [Fact]
        public async Task PortThatWillNotOpen_JobReturnsFalse()
        {
            // The port name points at nothing, so opening fails and the job must report false
            // rather than throw.
            var provider = new CommunicationProvider { SerialPortName = "/dev/no-such-port" };

            Assert.False(await provider.CheckStatus(new DeviceStatus()));
        }
    }
}
