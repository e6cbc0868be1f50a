/*
 * Drives each job of CommunicationProvider tested here through a real serial port against
 * RatDevice, whose fixed wiring and zeroed memory make each expected value predictable. xUnit
 * builds a new JobTests for each test, so each test gets a fresh RatDevice with empty memory and
 * no stored records, and Dispose stops it afterwards. Tests that read settings back first write
 * them with OverwriteConfiguration or UploadConfiguration, then compare them through the
 * caller-side classes in Parts.cs. The provider's ReportStatus lines are collected in _log so the
 * update tests can check which frames went out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RATCommunication.DataLink;
using RATCommunication.Device;
using Xunit;

namespace RATCommunication.Tests
{
    /// <summary>
    /// One test a job of CommunicationProvider, each against its own terminal stand-in.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly RatDevice.RatDevice _device = new RatDevice.RatDevice();
        private readonly CommunicationProvider _provider;
        private readonly List<string> _log = new List<string>();

        public JobTests()
        {
            _provider = new CommunicationProvider { SerialPortName = _device.PortName };
            _provider.ReportStatus += (sender, line) => _log.Add(line);
        }

        public void Dispose() => _device.Dispose();

        /// <summary>
        /// A full set of settings for the write tests; the schedule is the 12 bytes 1 to 12, the
        /// length the upload test treats as fitting, while 13 does not.
        /// </summary>
        private static DeviceInformation Settings(string serialNumber) => new DeviceInformation
        {
            SerialNumber = serialNumber,
            ChannelCount = 4,
            CommunicationMode = CommunicationMode.Periodic,
            ResultsManagmentStrategy = ResultsManagmentStrategy.StoreOnly,
            LEDSignalisationStrategy = LEDSignalisationStrategy.AlarmIndicatorEnabledManualReset,
            CommunicationInterface = 2,
            SimPinCode = 1234,
            ServerPhoneNumber = "+48123456789",
            ServerAddress = "measurements.example.org:5000",
            ApnAddress = "internet",
            MeasurementSchedule = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray(),
        };

        /// <summary>
        /// Whole sectors of the given size, then the CRC-32 of them in host order.
        /// </summary>
        internal static byte[] Image(int sectorSize, int sectors)
        {
            // Byte i is i·7 cut to a byte, e.g. 0, 7, 14, … 252, then 3 at i = 37, so sectors
            // differ and a sector sent twice or out of order gives RatDevice a different CRC and a
            // Nak on confirmation. Image(0x400, 2) is 2048 data bytes plus 4 CRC bytes.
            byte[] data = Enumerable.Range(0, sectorSize * sectors).Select(i => (byte)(i * 7)).ToArray();
            return data.Concat(BitConverter.GetBytes(CRC.Calculate(data))).ToArray();
        }

        [Fact]
        public async Task CheckStatus_ReadsEveryField()
        {
            // RatDevice keeps the serial number in its memory, which starts zeroed, so the
            // settings are written first; firmware 1, 3.7 V and signal 21 are its fixed answers.
            Assert.True(await _provider.OverwriteConfiguration(Settings("RAT-0042")));
            var status = new DeviceStatus();

            Assert.True(await _provider.CheckStatus(status));

            Assert.Equal("RAT-0042", status.SerialNumber);
            Assert.Equal(1, status.FirmwareVersion);
            Assert.Equal(3.7f, status.BatteryVoltage);
            Assert.Equal(21, status.GSMSignalStrength);
        }

        [Fact]
        public async Task OverwriteConfiguration_DownloadReadsEverySettingBack()
        {
            var written = Settings("RAT-0042");
            Assert.True(await _provider.OverwriteConfiguration(written));
            var read = new DeviceInformation();

            Assert.True(await _provider.DownloadConfiguration(read));

            // strict: true makes every property count on both sides, so any setting the download
            // leaves unset fails here.
            Assert.Equivalent(written, read, strict: true);
        }

        [Fact]
        public async Task UploadConfiguration_KeepsSerialNumberAndChannelCount()
        {
            // The device first gets serial RAT-0042 and 4 channels; the upload then carries other
            // values for both, and the asserts below require those two to stay as they were while
            // the other changed fields are taken.
            Assert.True(await _provider.OverwriteConfiguration(Settings("RAT-0042")));
            var changed = Settings("OTHER");
            changed.ChannelCount = 2;
            changed.ServerAddress = "backup.example.org";
            changed.CommunicationMode = CommunicationMode.Continuous;
            // Values too long for their fields leave the device's values as they were.
            changed.ServerPhoneNumber = new string('9', 30);
            changed.MeasurementSchedule = new byte[13];
            Assert.True(await _provider.UploadConfiguration(changed));
            var read = new DeviceInformation();

            Assert.True(await _provider.DownloadConfiguration(read));

            Assert.Equal("RAT-0042", read.SerialNumber);
            Assert.Equal(4, read.ChannelCount);
            Assert.Equal("backup.example.org", read.ServerAddress);
            Assert.Equal(CommunicationMode.Continuous, read.CommunicationMode);
            Assert.Equal("+48123456789", read.ServerPhoneNumber);
            // The schedule read back is the 1 to 12 written first, not the 13 zero bytes of the
            // upload.
            Assert.Equal(Settings("RAT-0042").MeasurementSchedule, read.MeasurementSchedule);
        }

        [Fact]
        public async Task UploadCalibration_DownloadReadsItBack()
        {
            // Only four of the eighteen values are set, mixing signs and fractions; the rest stay
            // 0 and must also come back as 0 under strict comparison.
            var written = new CalibrationParameters { VRatioPositive = 1.25f, S3Positive = 0.5f, VRatioNegative = -1.5f, ROff2Negative = 12.75f };
            Assert.True(await _provider.UploadConfiguration(written));
            var read = new CalibrationParameters();

            Assert.True(await _provider.DownloadConfiguration(read));

            Assert.Equivalent(written, read, strict: true);
        }

        [Fact]
        public async Task UploadChannel_DownloadReadsItsLimitsBack()
        {
            // Limits whose bytes hold line feed, carriage return, XON and XOFF travel unchanged.
            var written = new ChannelConfiguration
            {
                ChannelNumber = 3, IsEnabled = true, VoltageConfig = 0x0B, ResistanceConfig = 0x05,
                TopRcLimit = BitConverter.ToSingle(new byte[] { 0x0A, 0x0D, 0x11, 0x13 }), BottomRcLimit = 0.5f,
                TopR1Limit = 2000f, BottomR1Limit = 100f, TopR2Limit = 1e6f, BottomR2Limit = -3.5f,
            };
            Assert.True(await _provider.UploadConfiguration(written));
            var read = new ChannelConfiguration { ChannelNumber = 3 };
            // Channel 2 is never written, so reading its limit as zero checks that channel 3's
            // limits did not land in channel 2's place.
            var other = new ChannelConfiguration { ChannelNumber = 2 };

            Assert.True(await _provider.DownloadConfiguration(read));
            Assert.True(await _provider.DownloadConfiguration(other));

            Assert.Equivalent(written, read, strict: true);
            Assert.Equal(0f, other.TopRcLimit);
        }

        [Fact]
        public async Task PerformResistanceCalibration_SendsShuntAndPolarity()
        {
            // The expected values follow from RatDevice's wiring: channel 1 has 1100 ohm on its
            // negative side and shunt 0 means 10 ohm, giving about -11.8919 V and -0.1081 V,
            // compared to 4 decimal places.
            var calibration = new Calibration { Channel = 1, Shunt = 0, IsNegativePolarity = true, Connections = 2, Samples = 8 };

            Assert.True(await _provider.PerformResistanceCalibration(calibration, calibration));

            // 1100 ohm in series with a 10 ohm shunt across 12 V, negated for negative polarity.
            Assert.Equal(-12f * 1100 / 1110, calibration.BusVoltage, 4);
            Assert.Equal(-12f * 10 / 1110, calibration.ShuntVoltage, 4);
        }

        [Fact]
        public async Task PerformVoltageCalibration_ReadsVoltage()
        {
            var calibration = new Calibration { Channel = 2, IsNegativePolarity = true };

            Assert.True(await _provider.PerformVoltageCalibration(calibration, calibration));

            // Channel 2 is wired to 1.5·2 = 3 V, negated for negative polarity.
            Assert.Equal(-3f, calibration.Voltage);
        }

        [Fact]
        public async Task MeasureResistance_ReadsBothPolarities()
        {
            var measurement = new Measurement { Channel = 2 };

            Assert.True(await _provider.MeasureResistance(measurement, measurement));

            // Channel 2 reads 1000·2 ohm positive and 100 ohm more negative.
            Assert.Equal(2000f, measurement.ResistancePositive);
            Assert.Equal(2100f, measurement.ResistanceNegative);
        }

        [Fact]
        public async Task MeasureVoltage_ReadsVoltage_AndRefusedChannelFails()
        {
            var measurement = new Measurement { Channel = 3 };
            // RatDevice serves channels 1 to 4 only and refuses channel 9 with a Nak, which the
            // provider must report as false.
            var missing = new Measurement { Channel = 9 };

            Assert.True(await _provider.MeasureVoltage(measurement, measurement));
            Assert.False(await _provider.MeasureVoltage(missing, missing));

            Assert.Equal(4.5f, measurement.Voltage);
        }

        [Fact]
        public async Task StoredMeasurements_AreCountedRetrievedAndCleared()
        {
            // Each resistance or voltage measurement also stores a 64-byte record in RatDevice, so
            // these two calls create records 0 and 1 in this order.
            var measurement = new Measurement { Channel = 2 };
            Assert.True(await _provider.MeasureResistance(measurement, measurement));
            measurement.Channel = 3;
            Assert.True(await _provider.MeasureVoltage(measurement, measurement));
            var records = new List<StoredMeasurement>();
            var information = new Measurement();

            Assert.True(await _provider.RetrieveMeasurementStorageInformation(information));
            Assert.True(await _provider.RetrieveMeasurementStorageData<StoredMeasurement>(0, records));
            Assert.True(await _provider.RetrieveMeasurementStorageData<StoredMeasurement>(1, records));
            // Index 2 is past the two records, so RatDevice answers with a single 0 byte; the
            // false call must add nothing to the list, hence Count 2 below.
            Assert.False(await _provider.RetrieveMeasurementStorageData<StoredMeasurement>(2, records));

            Assert.Equal(2, information.MeasurementCount);
            Assert.Equal(2, records.Count);
            Assert.Equal((byte)2, records[0].ChannelNumber);
            Assert.Equal(2000f, records[0].ContinuityResistancePositive);
            Assert.Equal(2100f, records[0].ContinuityResistanceNegative);
            // A value that a record does not hold is expected as float.MinValue: the resistance
            // record carries no voltage and the voltage record no resistances.
            Assert.Equal(float.MinValue, records[0].ContinuityVoltage);
            Assert.Equal((byte)3, records[1].ChannelNumber);
            Assert.Equal(4.5f, records[1].ContinuityVoltage);
            Assert.Equal(float.MinValue, records[1].ContinuityResistancePositive);
            // RatDevice stamps records with the current UTC Unix time in whole seconds, so the
            // date falls within the last minute and never after now.
            Assert.InRange(records[1].MeasurementDate, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

            Assert.True(await _provider.ClearMeasurementStorageData());
            Assert.True(await _provider.RetrieveMeasurementStorageInformation(information));
            Assert.Equal(0, information.MeasurementCount);
        }

        [Fact]
        public async Task ResetMemory_ClearsChannelSettings()
        {
            Assert.True(await _provider.UploadConfiguration(new ChannelConfiguration { ChannelNumber = 1, IsEnabled = true, TopRcLimit = 5f }));

            // Clearing zeroes all 0x800 bytes of RatDevice's memory, so channel 1 reads back
            // disabled with zero limits.
            Assert.True(await _provider.ResetMemory());

            var read = new ChannelConfiguration { ChannelNumber = 1 };
            Assert.True(await _provider.DownloadConfiguration(read));
            Assert.False(read.IsEnabled);
            Assert.Equal(0f, read.TopRcLimit);
        }

        [Fact]
        public async Task Update_FlashesSectors_LogsAndRaisesFirmwareVersion()
        {
            // Two sectors of 0x400 bytes: RatDevice takes each as one flash frame, and on
            // confirmation checks that 2·0x400 bytes with a matching CRC arrived before it raises
            // its firmware version from 1 to 2.
            var update = new UpdateImage(Image(0x400, 2)) { IsCommunicationModeRequired = true };

            Assert.True(await _provider.Update(update));

            Assert.Equal(100, update.Progress);
            // With IsCommunicationModeRequired set, the log is expected to begin with this mode
            // frame, given as hex bytes.
            Assert.StartsWith("SetCommunicationModeCommand: 42-5B-00-01-01", _log[0]);
            // Each command line is followed by one Response line; the text before the first colon
            // is the name compared here.
            Assert.Equal(new[] { "SetCommunicationModeCommand", "Response", "InitializeUpdateCommand", "Response",
                "FlashSectorCommand", "Response", "FlashSectorCommand", "Response", "UpdateConfirmationCommand", "Response" },
                _log.Select(line => line.Split(':')[0]));
            // 06 is RatDevice's Ack byte, so the last response accepted the confirmation.
            Assert.StartsWith("Response: 06-", _log.Last());
            var status = new DeviceStatus();
            Assert.True(await _provider.CheckStatus(status));
            Assert.Equal(2, status.FirmwareVersion);
        }

        [Fact]
        public async Task UpdateBootloader_FlashesSectors()
        {
            // Three sectors of 0x100 bytes, one bootloader flash frame each; this confirmation
            // leaves RatDevice's firmware version at 1.
            var update = new UpdateImage(Image(0x100, 3));

            Assert.True(await _provider.UpdateBootloader(update));

            Assert.Equal(100, update.Progress);
            Assert.Equal(3, _log.Count(line => line.StartsWith("FlashSectorCommand")));
            Assert.StartsWith("Response: 06-", _log.Last());
        }

        [Fact]
        public async Task ManyCallsBackToBack_OnOneProvider()
        {
            var measurement = new Measurement { Channel = 1 };
            var status = new DeviceStatus();

            // Fifteen rounds of two calls, thirty in all, on one provider, checking that
            // back-to-back calls keep getting answers; channel 1 ends at 1.5 V.
            for (int i = 0; i < 15; i++)
            {
                Assert.True(await _provider.CheckStatus(status));
                Assert.True(await _provider.MeasureVoltage(measurement, measurement));
            }

            Assert.Equal(1.5f, measurement.Voltage);
        }
    }
}
