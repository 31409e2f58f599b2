using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MediaStreamProcessor
{
    /// <summary>
    /// Reads a process's output stream on its own thread and raises DataReceivedEvent for each
    /// piece read, until the stream ends or Close is called.
    /// </summary>
    public class StdStreamReader
    {
        private Stream _stream;
        private volatile bool _isClosed;

        public event EventHandler<DataReceived> DataReceivedEvent;

        public void StartReader(Stream stream, Process process)
        {
            _stream = stream;
            var thread = new Thread(() => Read(process)) { IsBackground = true, Name = "StdStreamReader" };
            thread.Start();
        }

        private void Read(Process process)
        {
            var buffer = new byte[4096];
            try
            {
                int count;
                while (!_isClosed && (count = _stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    DataReceivedEvent?.Invoke(this, new DataReceived
                    {
                        Data = Constants.COMMAND_LINE_ENCODING.GetString(buffer, 0, count),
                        Process = process,
                        DateTimeReceived = DateTime.Now
                    });
                }
            }
            catch (Exception ex)
            {
                if (!_isClosed)
                {
                    Monitoring.Logger.Error(ex);
                }
            }
        }

        public void Close()
        {
            _isClosed = true;
            DataReceivedEvent = null;
        }
    }
}
