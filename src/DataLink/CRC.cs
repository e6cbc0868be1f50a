/*
 * Computes the reflected CRC-32 (polynomial 0xEDB88320, starting value 0xFFFFFFFF, result inverted
 * at the end) over streams, arrays and lists. It can also append or verify a four-byte trailer.
 * The static constructor fills a 256-entry lookup table once, and every Calculate overload feeds
 * the data through that table one byte at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RATCommunication.DataLink
{
    public static class CRC
    {
        private static uint[] _table;

        static CRC()
        {
            InitializeTable();
        }

        private static void InitializeTable()
        {
            // Entry i holds the remainder of byte i after eight shift-and-XOR steps, so the main
            // loops handle a whole byte with one lookup.
            _table = new uint[256];

            for (int i = 0; i < 256; i++)
            {
                uint item = (uint)i;
                for (int j = 0; j < 8; j++)
                {
                    if ((item & 1) == 1)
                        item = (item >> 1) ^ 0xEDB88320;
                    else
                        item >>= 1;
                }
                _table[i] = item;
            }

        }

        /// <summary>
        /// Calculates CRC-32 for given stream
        /// </summary>
        /// <param name="stream">
        /// Stream containing data
        /// </param>
        /// <returns>
        /// Calculated value
        /// </returns>
        public static uint Calculate(Stream stream)
        {

            uint crc = 0xFFFFFFFF;
            // Reads from the stream's current position until ReadByte returns -1, leaving the
            // stream at its end; an empty stream gives ~0xFFFFFFFF, which is 0.
            for (int current = stream.ReadByte(); current != -1; current = stream.ReadByte())
            {
                crc = (crc >> 8) ^ _table[current ^ (crc & 0xFF)];
            }
            return ~crc;
        }

        /// <summary>
        /// Calculates CRC-32 for data from given buffer
        /// </summary>
        /// <param name="buffer">
        /// Buffer containing data
        /// </param>
        /// <returns>
        /// Calculated value
        /// </returns>
        public static uint Calculate(byte[] buffer, int startIndex, int length)
        {
            uint crc = 0xFFFFFFFF;
            // Covers indexes startIndex through startIndex + length - 1; a length of zero returns
            // 0.
            for (int i = startIndex; i < startIndex + length; i++)
                crc = (crc >> 8) ^ _table[buffer[i] ^ (crc & 0xFF)];
            return ~crc;
        }

        public static uint Calculate(byte[] buffer)
        {
            return Calculate(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Adds CRC (4) bytes to provided array
        /// </summary>
        public static byte[] Add(byte[] array)
        {
            byte[] newArray = new byte[array.Length + 4];
            Array.Copy(array, 0, newArray, 0, array.Length);

            // The BitConverter bytes are written in reverse order, so on a little-endian machine
            // the CRC is appended most significant byte first.
            var crcBytes = BitConverter.GetBytes(Calculate(array));
            newArray[array.Length] = crcBytes[3];
            newArray[array.Length + 1] = crcBytes[2];
            newArray[array.Length + 2] = crcBytes[1];
            newArray[array.Length + 3] = crcBytes[0];

            return newArray;
        }

        /// <summary>
        /// Adds CRC (4) bytes to provided list
        /// </summary>
        public static void Add(List<byte> list)
        {
            // The CRC covers the list as it is before the four bytes are appended, which go on in
            // the same order as in the array overload.
            var crcBytes = BitConverter.GetBytes(Calculate(list.ToArray()));
            list.Add(crcBytes[3]);
            list.Add(crcBytes[2]);
            list.Add(crcBytes[1]);
            list.Add(crcBytes[0]);
        }

        public static bool Check(byte[] data)
        {
            // Treats the last four bytes as the stored CRC and hashes everything before them, so
            // data needs at least four bytes.
            var crc = Calculate(data, 0, data.Length - 4);

            // The stored value is read with BitConverter.ToUInt32 in machine byte order.
            return BitConverter.ToUInt32(data, data.Length - 4) == crc;
        }
    }
}
