/*
 * Turns device response byte lists into the caller's result objects and returns false when a
 * response is too short or unusable. Most methods fill the object passed in, while the
 * storage-data parser adds new records to a list. Floats and the timestamp are read with
 * BitConverter in machine byte order, but 16-bit counts and the status register are built by hand,
 * low byte first. The three parsers wrapped in try/catch turn any exception, such as an index past
 * the end, into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RATCommunication.Device;

namespace RATCommunication.MessageHandlers
{
    class ResponseParser
    {
        /// <summary>
        /// Requires at least 12 bytes; bus voltage comes from bytes 0 to 3 and shunt voltage from
        /// bytes 4 to 7.
        /// </summary>
        public bool ParseResistanceCalibrationResult(IResistanceCalibrationResult result, List<byte> data)
        {
            if (data.Count < 12)
                return false;

            result.BusVoltage = BitConverter.ToSingle(data.ToArray(), 0);
            result.ShuntVoltage = BitConverter.ToSingle(data.ToArray(), 4);

            return true;
        }
        /// <summary>
        /// Requires at least 8 bytes and takes the voltage from bytes 0 to 3.
        /// </summary>
        public bool ParseVoltageCalibrationResult(IVoltageCalibrationResult result, List<byte> data)
        {
            if (data.Count < 8)
                return false;

            result.Voltage = BitConverter.ToSingle(data.ToArray(), 0);

            return true;
        }
        public bool ParseVoltageMeasurementResult(IVoltageMeasurementResult result, List<byte> data)
        {
            if (data.Count < 8)
                return false;

            result.Voltage = BitConverter.ToSingle(data.ToArray(), 0);

            return true;
        }
        /// <summary>
        /// Requires at least 12 bytes; the positive resistance comes from bytes 0 to 3 and the
        /// negative from bytes 4 to 7.
        /// </summary>
        public bool ParseResistanceMeasurementResult(IResistanceMeasurementResult result, List<byte> data)
        {
            if (data.Count < 12)
                return false;

            result.ResistancePositive = BitConverter.ToSingle(data.ToArray(), 0);
            result.ResistanceNegative = BitConverter.ToSingle(data.ToArray(), 4);

            return true;
        }
        /// <summary>
        /// A response of at least five bytes counts as acknowledged only if its first byte is 0x06.
        /// </summary>
        public bool ParseAcknowledge(List<byte> data)
        {
            if (data.Count < 5)
                return false;

            return data[0] == 0x06;
        }
        /// <summary>
        /// Layout: a length byte n, then n bytes of UTF-8 serial number, a two-byte firmware
        /// version (low byte first) at n+1, a float battery voltage at n+3 and one signal byte at
        /// n+7. For n = 4 the float fills bytes 7 to 10 and the signal is byte 11, the last byte of
        /// the 12-byte minimum.
        /// </summary>
        public bool ParseDeviceStatus(IDeviceStatus deviceStatus, List<byte> data)
        {
            try
            {
                if (data.Count < 12)
                    return false;

                // serial number
                byte serialNumberLength = data[0];
                // A length that passes this check but leaves too few bytes for the later fields
                // causes an out-of-range read, which the catch returns as false.
                if (serialNumberLength > data.Count)
                    return false;

                deviceStatus.SerialNumber = Encoding.UTF8.GetString(data.ToArray(), 1, serialNumberLength);

                // firmware version
                deviceStatus.FirmwareVersion = (short)(data[serialNumberLength+1] + (data[serialNumberLength+2] << 8));

                // battery voltage
                deviceStatus.BatteryVoltage = BitConverter.ToSingle(data.ToArray(), serialNumberLength+3);

                // gsm signal strength
                deviceStatus.GSMSignalStrength = data[serialNumberLength + 7];

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool ParseMeasurementStorageInformation(IMeasurementStorageInformation storageInformation, List<byte> data)
        {
            try
            {
                if (data.Count < 6)
                    return false;

                // Built low byte first and cast to short, so bytes 0x10 and 0x27 give 10000, and
                // any value above 32767 comes out negative.
                storageInformation.MeasurementCount = (short)(data[0] + (data[1] << 8));

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Byte 0 is a record count from 1 to 4, followed by 64-byte records; each parsed record is
        /// added to the end of channelStorageData.
        /// </summary>
        public bool ParseMeasurementStorageData<T>(List<T> channelStorageData, List<byte> data) where T : IChannelMeasurementStorageData, new()
        {
            try
            {
                if (data.Count < 5)
                    return false;

                // With a count of 2 the data needs at least 133 bytes, and record 1 starts at
                // index 65.
                short measurementCount = data[0];
                if (measurementCount > 4 || measurementCount < 1)
                    return false;

                if (data.Count < (measurementCount * 64) + 5)
                    return false;

                var dataArray = data.ToArray();

                for (int i = 0; i < measurementCount; i++)
                {
                    var storageData = new T();
                    int recordOffset = i * 64 + 1;
                    
                    // Within a record, bytes 0 to 3 are not read; byte 4 is the channel, byte 5
                    // the GPIO status, and bytes 6 and 7 the status register.
                    storageData.ChannelNumber = data[recordOffset + 4];

                    storageData.GPIOStatus = data[recordOffset + 5];

                    // Bit k of this low-byte-first register sets the k-th flag below, so 0x0003
                    // marks both the record and its continuity voltage as available.
                    ushort statusRegister = (ushort)(data[recordOffset + 6] | data[recordOffset + 7] << 8);
                    storageData.IsResultAvailable = (statusRegister & (1 << 0)) > 0;
                    storageData.IsContinuityVoltageResultAvailable = (statusRegister & (1 << 1)) > 0;
                    storageData.IsInsulationVoltage1ResultAvailable = (statusRegister & (1 << 2)) > 0;
                    storageData.IsInsulationVoltage2ResultAvailable = (statusRegister & (1 << 3)) > 0;
                    storageData.IsContinuityResistancePositiveResultAvailable = (statusRegister & (1 << 4)) > 0;
                    storageData.IsContinuityResistanceNegativeResultAvailable = (statusRegister & (1 << 5)) > 0;
                    storageData.IsInsulationResistance1PositiveResultAvailable = (statusRegister & (1 << 6)) > 0;
                    storageData.IsInsulationResistance1NegativeResultAvailable = (statusRegister & (1 << 7)) > 0;
                    storageData.IsInsulationResistance2PositiveResultAvailable = (statusRegister & (1 << 8)) > 0;
                    storageData.IsInsulationResistance2NegativeResultAvailable = (statusRegister & (1 << 9)) > 0;

                    DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // Record bytes 8 to 11 are read as an unsigned 32-bit seconds count in machine
                    // byte order.
                    storageData.MeasurementDate = baseDate.AddSeconds(BitConverter.ToUInt32(dataArray, recordOffset + 8));

                    // Results take four bytes each, from record byte 12 to byte 44, in flag order;
                    // for example, record 1's continuity voltage is read at index 65 + 12 = 77. An
                    // unavailable result gets float.MinValue as a marker instead.
                    if (storageData.IsResultAvailable && storageData.IsContinuityVoltageResultAvailable)
                        storageData.ContinuityVoltage = BitConverter.ToSingle(dataArray, recordOffset + 12);
                    else
                        storageData.ContinuityVoltage = float.MinValue;

                    if (storageData.IsResultAvailable && storageData.IsInsulationVoltage1ResultAvailable)
                        storageData.InsulationVoltage1 = BitConverter.ToSingle(dataArray, recordOffset + 16);
                    else
                        storageData.InsulationVoltage1 = float.MinValue;


                    if (storageData.IsResultAvailable && storageData.IsInsulationVoltage2ResultAvailable)
                        storageData.InsulationVoltage2 = BitConverter.ToSingle(dataArray, recordOffset + 20);
                    else
                        storageData.InsulationVoltage2 = float.MinValue;

                    if (storageData.IsResultAvailable && storageData.IsContinuityResistancePositiveResultAvailable)
                        storageData.ContinuityResistancePositive = BitConverter.ToSingle(dataArray, recordOffset + 24);
                    else
                        storageData.ContinuityResistancePositive = float.MinValue;


                    if (storageData.IsResultAvailable && storageData.IsContinuityResistanceNegativeResultAvailable)
                        storageData.ContinuityResistanceNegative = BitConverter.ToSingle(dataArray, recordOffset + 28);
                    else
                        storageData.ContinuityResistanceNegative = float.MinValue;


                    if (storageData.IsResultAvailable && storageData.IsInsulationResistance1PositiveResultAvailable)
                        storageData.InsulationResistance1Positive = BitConverter.ToSingle(dataArray, recordOffset + 32);
                    else
                        storageData.InsulationResistance1Positive = float.MinValue;

                    if (storageData.IsResultAvailable && storageData.IsInsulationResistance1NegativeResultAvailable)
                        storageData.InsulationResistance1Negative = BitConverter.ToSingle(dataArray, recordOffset + 36);
                    else
                        storageData.InsulationResistance1Negative = float.MinValue;

                    if (storageData.IsResultAvailable && storageData.IsInsulationResistance2PositiveResultAvailable)
                        storageData.InsulationResistance2Positive = BitConverter.ToSingle(dataArray, recordOffset + 40);
                    else
                        storageData.InsulationResistance2Positive = float.MinValue;

                    if (storageData.IsResultAvailable && storageData.IsInsulationResistance2NegativeResultAvailable)
                        storageData.InsulationResistance2Negative = BitConverter.ToSingle(dataArray, recordOffset + 44);
                    else
                        storageData.InsulationResistance2Negative = float.MinValue;

                    channelStorageData.Add(storageData);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
