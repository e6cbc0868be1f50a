// Stand-in for the measuring terminal, not the terminal itself: a plain device that answers the
// library's frames over a pseudo-terminal, so that the library runs here through a real serial
// port. It keeps 0x800 bytes of memory, fixed wiring on channels 1 to 4, the measurements it made
// and the sectors of an update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RATCommunication.DataLink;

namespace RatDevice
{
    public class RatDevice : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const byte Ack = 0x06;
        private const byte Nak = 0x15;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern unsafe nint read(int fd, byte* buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern unsafe nint write(int fd, byte* buffer, nint count);
        [DllImport("libc")] private static extern unsafe int poll(long* fds, ulong count, int timeout);

        private readonly int _master;
        private readonly int _slave;
        private readonly Thread _thread;
        private volatile bool _running = true;

        private readonly byte[] _memory = new byte[0x800];
        private readonly List<byte[]> _records = new List<byte[]>();
        private readonly List<byte> _sectors = new List<byte>();
        private short _firmwareVersion = 1;

        public string PortName { get; }

        public RatDevice()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("No pseudo-terminal: " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            // Held open so that the library closing the port after every call does not hang up.
            _slave = open(PortName, O_RDWR | O_NOCTTY);
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public static void Main(string[] args)
        {
            using var device = new RatDevice();
            string link = args.Length > 0 ? args[0] : device.PortName;
            if (link != device.PortName)
            {
                File.Delete(link);
                File.CreateSymbolicLink(link, device.PortName);
            }
            Console.WriteLine(link);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            if (link != device.PortName)
                File.Delete(link);
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join();
            close(_slave);
            close(_master);
        }

        private unsafe void Serve()
        {
            var pending = new List<byte>();
            byte* buffer = stackalloc byte[4096];
            // struct pollfd { int fd; short events = POLLIN; short revents; }
            long pollFd = (uint)_master | (1L << 32);
            while (_running)
            {
                long fds = pollFd;
                if (poll(&fds, 1, 50) <= 0)
                    continue;
                nint count = read(_master, buffer, 4096);
                if (count <= 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                for (int i = 0; i < count; i++)
                    pending.Add(buffer[i]);
                int length;
                while ((length = FrameLength(pending)) > 0 && pending.Count >= length)
                {
                    byte[] frame = pending.GetRange(0, length).ToArray();
                    pending.RemoveRange(0, length);
                    byte[] body = frame.Take(length - 4).ToArray();
                    Send(CRC.Add(body).SequenceEqual(frame) ? Answer(body) : new[] { Nak });
                }
                if (length < 0)
                {
                    pending.Clear();
                    Send(new[] { Nak });
                }
            }
        }

        /// <summary>
        /// Whole frame length with its CRC, 0 while it can't be told yet, -1 for an unknown letter.
        /// </summary>
        private static int FrameLength(List<byte> pending)
        {
            if (pending.Count == 0)
                return 0;
            switch ((char)pending[0])
            {
                case 's': case 'q': case 'e': case 'x': case 'U': case 'N': return 5;
                case 'r': case 'v': case 'w': return 7;
                case 'b': return 8;
                case 'R': case 'V': return 10;
                case 'C': case 'L': return 11;
                case 'M': return 0x100 + 5;
                case 'F': return 0x400 + 5;
                case 'B': return pending.Count < 4 ? 0 : pending[3] + 8;
                default: return -1;
            }
        }

        private byte[] Answer(byte[] body)
        {
            int address = body.Length > 2 ? BitConverter.ToUInt16(body, 1) : 0;
            switch ((char)body[0])
            {
                case 'b':
                    if (address + body[3] > _memory.Length)
                        return new[] { Nak };
                    return new[] { Ack }.Concat(_memory.Skip(address).Take(body[3])).ToArray();
                case 'B':
                    if (address + body[3] > _memory.Length)
                        return new[] { Nak };
                    Array.Copy(body, 4, _memory, address, body[3]);
                    return new[] { Ack };
                case 'x':
                    Array.Clear(_memory);
                    return new[] { Ack };
                case 's':
                    var status = new List<byte> { _memory[1] };
                    status.AddRange(_memory.Skip(2).Take(_memory[1]));
                    status.AddRange(BitConverter.GetBytes(_firmwareVersion));
                    status.AddRange(BitConverter.GetBytes(3.7f));
                    status.Add(21);
                    return status.ToArray();
                case 'r':
                case 'v':
                case 'R':
                case 'V':
                    return Measure(body);
                case 'q':
                    return BitConverter.GetBytes((short)_records.Count);
                case 'w':
                    int id = BitConverter.ToInt16(body, 1);
                    if (id < 0 || id >= _records.Count)
                        return new byte[] { 0 };
                    return new byte[] { 1 }.Concat(_records[id]).ToArray();
                case 'e':
                    _records.Clear();
                    return new[] { Ack };
                case 'U':
                case 'N':
                    _sectors.Clear();
                    return new[] { Ack };
                case 'F':
                case 'M':
                    _sectors.AddRange(body.Skip(1));
                    return new[] { Ack };
                case 'C':
                case 'L':
                    int sectorLength = body[0] == 'C' ? 0x400 : 0x100;
                    if (BitConverter.ToInt16(body, 1) * sectorLength != _sectors.Count
                        || BitConverter.ToUInt32(body, 3) != CRC.Calculate(_sectors.ToArray()))
                        return new[] { Nak };
                    if (body[0] == 'C')
                        _firmwareVersion++;
                    return new[] { Ack };
                default:
                    return new[] { Nak };
            }
        }

        /// <summary>
        /// Channel n is wired to 1000·n ohm (positive polarity), 1000·n + 100 ohm (negative) and
        /// 1.5·n volt. Calibration puts a 12 V source across the channel and shunt s of 10^(s+1) ohm.
        /// </summary>
        private byte[] Measure(byte[] body)
        {
            int channel = body[1];
            if (channel < 1 || channel > 4)
                return new[] { Nak };
            float positive = 1000f * channel, negative = positive + 100f, voltage = 1.5f * channel;
            switch ((char)body[0])
            {
                case 'r':
                    Store(channel, 0x31, 24, positive, negative);
                    return BitConverter.GetBytes(positive).Concat(BitConverter.GetBytes(negative)).ToArray();
                case 'v':
                    Store(channel, 0x03, 12, voltage);
                    return BitConverter.GetBytes(voltage);
                case 'R':
                    if (body[2] > 3)
                        return new[] { Nak };
                    float sign = body[4] != 0 ? -1f : 1f;
                    float resistance = body[4] != 0 ? negative : positive;
                    float shunt = MathF.Pow(10, body[2] + 1);
                    return BitConverter.GetBytes(sign * 12f * resistance / (resistance + shunt))
                        .Concat(BitConverter.GetBytes(sign * 12f * shunt / (resistance + shunt))).ToArray();
                default:
                    return BitConverter.GetBytes(body[4] != 0 ? -voltage : voltage);
            }
        }

        /// <summary>
        /// A 64-byte record: id, channel, GPIO, status bits, Unix time, then the values from offset.
        /// </summary>
        private void Store(int channel, ushort status, int offset, params float[] values)
        {
            var record = new byte[64];
            BitConverter.GetBytes(_records.Count).CopyTo(record, 0);
            record[4] = (byte)channel;
            BitConverter.GetBytes(status).CopyTo(record, 6);
            BitConverter.GetBytes((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds()).CopyTo(record, 8);
            for (int i = 0; i < values.Length; i++)
                BitConverter.GetBytes(values[i]).CopyTo(record, offset + 4 * i);
            _records.Add(record);
        }

        private unsafe void Send(byte[] payload)
        {
            byte[] frame = payload.Concat(BitConverter.GetBytes(CRC.Calculate(payload))).ToArray();
            fixed (byte* data = frame)
            {
                for (int sent = 0; sent < frame.Length;)
                {
                    nint count = write(_master, data + sent, frame.Length - sent);
                    if (count <= 0)
                        return;
                    sent += (int)count;
                }
            }
        }
    }
}
