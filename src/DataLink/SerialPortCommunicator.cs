/*
 * Runs request-response exchanges over a serial port at 115200 baud, 8 data bits, no parity and
 * one stop bit. Open starts a read chain that repeats itself and pushes each received chunk into a
 * concurrent queue through a private event. RunQuery empties that queue, writes the request, and
 * then polls the queue until the caller's predicate accepts the bytes or the line stays silent too
 * long. Close clears the shared _isRunning flag, and the read chain closes the port when it next
 * checks that flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace RATCommunication.DataLink
{
    class SerialPortCommunicator : ICommunicator
    {
        class ReceivedEventArgs
        {
            public ReceivedEventArgs(byte[] received)
            {
                Received = received;
            }

            public byte[] Received { get; }
        }

        class ErrorEventArgs
        {
            public ErrorEventArgs(Exception exception)
            {
                Exception = exception;
            }

            public Exception Exception { get; }
        }

        /// <summary>
        /// The read chain fills this queue from a thread-pool callback while RunQuery empties it on
        /// another thread, so it must be a concurrent queue.
        /// </summary>
        private ConcurrentQueue<byte[]> _receivedData;
        private event EventHandler<ReceivedEventArgs> _dataReceived;

        private SerialPort _serialPort;

        private event EventHandler<ErrorEventArgs> _errorOccured;

        public string PortName { get; set; }
        /// <summary>
        /// Counted in idle polling rounds of RunQuery, each lasting at least about one millisecond.
        /// </summary>
        public int DefaultTimeout { get; set; } = 3000;

        public bool IsRunning => _isRunning;

        private bool _isRunning;

        public SerialPortCommunicator()
        {
            _receivedData = new ConcurrentQueue<byte[]>();
            _serialPort = new SerialPort();
            _isRunning = false;
        }

        public void Close()
        {
            _isRunning = false;

            // Removing the handlers here stops repeated Open calls from attaching them twice.
            _dataReceived -= OnDataReceived;
            _errorOccured -= OnErrorOccured;

            if (_serialPort.IsOpen)
                _serialPort.BaseStream.Close();
        }

        public bool Open()
        {
            try
            {
                if (_serialPort.IsOpen)
                {
                    Close();
                    Task.Delay(500).Wait();
                }

                _serialPort.Parity = Parity.None;
                _serialPort.DataBits = 8;
                _serialPort.StopBits = StopBits.One;
                _serialPort.BaudRate = 115200;
                _serialPort.PortName = PortName;

                _serialPort.Open();

                _dataReceived += OnDataReceived;

                _errorOccured += OnErrorOccured;
            }
            catch (Exception)
            {
                // Any failure while configuring or opening leaves _isRunning false and starts no
                // reader.
                return false;
            }

            _isRunning = true;
            StartDataReader();
            return true;
        }

        private void OnErrorOccured(object sender, ErrorEventArgs e)
        {
            // stop running data query
            Close();
        }

        private void OnDataReceived(object sender, ReceivedEventArgs e)
        {
            _receivedData.Enqueue(e.Received);
        }

        private void StartDataReader()
        {
            // Every read in the chain reuses this one buffer; each callback copies out only the
            // bytes it received before the next read starts.
            byte[] buffer = new byte[256];

            Action handleReading = null;
            handleReading = () =>
            {
                // Once Close has cleared the flag, the next turn of the chain closes the port
                // instead of reading.
                if (!_isRunning)
                {
                    _serialPort.Close();
                    return;
                }
                
                _serialPort.BaseStream.BeginRead(buffer, 0, buffer.Length, ar =>
                {
                    try
                    {
                        if (!_serialPort.IsOpen)
                            return;

                        int count = _serialPort.BaseStream.EndRead(ar);
                        
                        byte[] data = new byte[count];
                        Buffer.BlockCopy(buffer, 0, data, 0, count);

                        _dataReceived?.Invoke(this, new ReceivedEventArgs(data));
                    }
                    catch (IOException ex)
                    {
                        _errorOccured?.Invoke(this, new ErrorEventArgs(ex));
                    }
                    catch (ObjectDisposedException)
                    {
                        // The port of this read was closed; a reopened port has its own read chain.
                        return;
                    }
                    
                    // The next read starts only after this one has finished, so reads never
                    // overlap. After an IOException this still runs, and it closes the port if the
                    // error handler has cleared the flag.
                    handleReading();
                }, null);
            };

            handleReading();
        }

        public async Task<List<byte>> RunQuery(List<byte> request, Predicate<List<byte>> validateQuery)
        {
            return await RunQuery(request, validateQuery, DefaultTimeout);
        }

        public async Task<List<byte>> RunQuery(List<byte> request, Predicate<List<byte>> validateQuery, int timeout)
        {
            // A closed port returns an empty list and sends nothing.
            if (!_serialPort.IsOpen)
                return new List<byte>();

            // clear queue
            while (_receivedData.TryDequeue(out byte[] result)) ;
            
            // Leftover chunks were removed first, so the buffer only collects bytes that arrive
            // after this write.
            _serialPort.BaseStream.Write(request.ToArray(), 0, request.Count);
            _serialPort.BaseStream.Flush();

            List<byte> buffer = new List<byte>();

            await Task.Run(() =>
            {
                int counter = 0;

                // counter counts consecutive empty polls and resets whenever a chunk arrives. So
                // the timeout limits the silence between chunks, not the total time: with 3000, a
                // reply that arrives in pieces every second never times out.
                while (counter < timeout)
                {
                    if (_receivedData.TryDequeue(out byte[] result))
                    {
                        buffer.AddRange(result);

                        counter = 0;

                        if (validateQuery(buffer))
                            break;
                    }
                    else
                    {
                        counter++;
                    }

                    Thread.Sleep(1);
                }
            });


            // On timeout the partial or empty buffer comes back as it is, so callers must check it
            // themselves.
            return buffer;
        }
    }
}
