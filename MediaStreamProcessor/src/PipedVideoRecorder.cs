/*
 * Records a camera's byte stream from a named pipe into files, keeping a rolling in-memory buffer
 * so that the seconds before a recording starts can be written first. StartListener creates the
 * pipe server on the thread pool. Once a writer connects, the callback loop reads blocks, writes
 * them to the current file while recording, and appends timestamped copies to the chunk list.
 * StartRecording and StopRecording only set fields that the loop reads on its next pass, so files
 * open, switch and close inside the loop. Destroy clears events, closes the file and pipe, and
 * empties the buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static MediaStreamProcessor.Utils;

namespace MediaStreamProcessor
{
    public class PipedVideoRecorder
    {
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Raw flag; IsVideoRecorded also reports false once the recorder is destroyed.
        /// </summary>
        private bool _isVideoRecorded;
        /// <summary>
        /// Path requested by StartRecording; the loop opens a new file when it differs from the one
        /// being written.
        /// </summary>
        private string _filePathToRecord;
        /// <summary>
        /// Name of the last file closed, exposed as FileNameRecorded.
        /// </summary>
        private string _filePathRecorded;
        private PipeState _pipeState;
        /// <summary>
        /// Opened only by the read loop; ReleaseFileStream closes it and sets it to null.
        /// </summary>
        private FileStream _fileStream;
        private static int _instanceOrderNum;
        /// <summary>
        /// Seconds of stream kept before motion detection; counted only while the motion detector
        /// is enabled.
        /// </summary>
        private int _recordDurationBeforeMotionDetected;
        /// <summary>
        /// Time of the last StopRecording; reads that started at or before it still go to the open
        /// file.
        /// </summary>
        private DateTime _dateVideoStopped = DateTime.MinValue;
        /// <summary>
        /// Set by StartRecording; decides whether buffered chunks are written at the head of the
        /// next file.
        /// </summary>
        private bool _writePreviousChunks;
        /// <summary>
        /// Rolling buffer of block copies in arrival order; it can hold null entries.
        /// </summary>
        private IList<MediaChunk> _listChunks = new List<MediaChunk>();
        /// <summary>
        /// Registry used by the static destroy methods; destroyed entries are pruned only when a
        /// recorder is constructed.
        /// </summary>
        private static IList<PipedVideoRecorder> _listPipes = new List<PipedVideoRecorder>();

        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler VideoClosed;

        /// <summary>
        /// Registers itself under the list's lock after null and destroyed recorders are dropped.
        /// </summary>
        public PipedVideoRecorder(long cameraId, int recordDurationBeforeMotionDetected, bool motionDetectorEnabled)
        {
            CameraId = cameraId;
            _recordDurationBeforeMotionDetected = recordDurationBeforeMotionDetected;
            PipeName = CreatePipeName(cameraId);
            _pipeState = PipeState.Inited;
            IsMotionDetectorEnabled = motionDetectorEnabled;
            lock (_listPipes)
            {
                ((List<PipedVideoRecorder>)_listPipes).RemoveAll(recorder => recorder == null || recorder.State == PipeState.Destroyed);
                _listPipes.Add(this);
            }
        }

        public static void DestroyCachedRecorders()
        {
            try
            {
                lock (_listPipes)
                {
                    foreach (var pipeRecorder in _listPipes)
                    {
                        pipeRecorder?.Destroy();
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        /// <summary>
        /// Stops at the first recorder for the camera that is not yet destroyed.
        /// </summary>
        public static void DestroyCachedRecorder(long cameraId)
        {
            try
            {
                foreach (var pipeRecorder in _listPipes)
                {
                    if (pipeRecorder != null && pipeRecorder.CameraId == cameraId && pipeRecorder.State != PipeState.Destroyed)
                    {
                        pipeRecorder.Destroy();
                        break;
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        public void StartListener()
        {
            // Only an Inited recorder can start; otherwise the exception reaches the caller, since
            // nothing here catches it.
            if (_pipeState == PipeState.Inited)
            {
                Task.Run(() => StartListener(PipeName));
            }
            else
            {
                throw new Exception("Unable to start active recording pipe");
            }
        }

        private void StartListener(object state)
        {
            string pipeName = (string)state;
            try
            {
                _pipeServer = new NamedPipeServerStream(
                     pipeName,
                     PipeDirection.In,
                     maxNumberOfServerInstances: 1,
                     transmissionMode: PipeTransmissionMode.Byte,
                     options: PipeOptions.Asynchronous,
                     inBufferSize: 80 * 1024 * 1024,
                     outBufferSize: 80 * 1024 * 1024
                );
                // Waiting is set once the asynchronous wait has begun; a creation error logs,
                // raises Error and destroys the recorder.
                _pipeServer.BeginWaitForConnection(WaitForConnectionAsyncCallback, null);
                _pipeState = PipeState.Waiting;
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
                ShowError(x);
                Destroy();
            }
        }

        /// <summary>
        /// Runs the whole session after a writer connects and ends only when the pipe disconnects
        /// or the recorder is destroyed; one 1 MiB buffer is reused for every read.
        /// </summary>
        private async void WaitForConnectionAsyncCallback(IAsyncResult result)
        {
            var buffer = new byte[1024 * 1024];
            int readCounter = 0;
            try
            {
                if (State == PipeState.Destroyed)
                {
                    return;
                }
                _pipeServer.EndWaitForConnection(result);
                Thread.Sleep(1000);
                // Paused means connected but not writing a file.
                _pipeState = PipeState.Paused;
                string currentFilePath = null;
                while (_pipeState != PipeState.Destroyed && _pipeServer.IsConnected)
                {
                    DateTime readStarted = DateTime.Now;
                    try
                    {
                        // The blocking read runs on a pool task that is awaited; a zero-byte read
                        // waits a second and starts the next pass.
                        var readTask = Task<int>.Factory.StartNew(() => {
                            if (!_pipeServer.IsConnected)
                            {
                                return 0;
                            }
                            else
                            {
                                return _pipeServer.Read(buffer, 0, buffer.Length);
                            }
                        });
                        readCounter = await readTask;
                        if (readCounter <= 0)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                    }
                    catch (Exception x)
                    {
                        Monitoring.Logger.Error(x);
                        // Nothing was read, so the last block is not written or buffered again.
                        readCounter = 0;
                    }

                    DateTime dateTimeNow = DateTime.Now;

                    // Recording continues while requested, or for a read that began no later than
                    // StopRecording while a file is still open. If StopRecording runs at 10.0 s, a
                    // read started at 9.8 s is still written, while one started at 10.1 s falls to
                    // the else branch and closes the file.
                    if (IsVideoRecorded || (_fileStream != null && readStarted <= _dateVideoStopped))
                    {
                        try
                        {
                            // A new file is needed when none is open or when StartRecording has
                            // given a different path since this one was opened.
                            if (_fileStream == null || currentFilePath != _filePathToRecord)
                            {
                                currentFilePath = _filePathToRecord;
                                if (_fileStream != null)
                                {
                                    // The block just read is written to the old file as it closes,
                                    // then dropped from this pass so it is neither written to the
                                    // new file nor buffered.
                                    ReleaseFileStream(buffer, readCounter);
                                    readCounter = 0;
                                }
                                // An existing file is truncated, so no old tail is left past the
                                // new data.
                                _fileStream = new FileStream(currentFilePath, FileMode.Create);
                                _pipeState = PipeState.Recording;

                                // Buffered chunks at most PrerecordedBufferDuration seconds old go
                                // ahead of live data when the recording asked for them; the buffer
                                // is then emptied so they are not written again.
                                if (PrerecordedBufferDuration > 0 && _writePreviousChunks)
                                {
                                    // The write runs on a pool task and is waited for, so the
                                    // chunks land before the current block.
                                    Task.Run(() =>
                                    {
                                        for (int i = 0; i < _listChunks.Count; i++)
                                        {
                                            if (_listChunks[i] != null && _listChunks[i].BufferBytes != null)
                                            {
                                                // Chunks older than PrerecordedBufferDuration
                                                // seconds are skipped.
                                                if ((dateTimeNow - _listChunks[i].Time).TotalSeconds <= PrerecordedBufferDuration)
                                                {
                                                    _fileStream.Write(_listChunks[i].BufferBytes, 0, _listChunks[i].Length);
                                                }
                                            }
                                        }
                                    }).Wait();
                                }
                                // The buffer is cleared whenever a file opens, even when no chunks
                                // were written.
                                ClearChunks();
                            }

                            if (readCounter > 0)
                            {
                                _fileStream.Write(buffer, 0, readCounter);
                            }
                        }
                        catch (Exception x)
                        {
                            Monitoring.Logger.Error(x);
                        }
                    }
                    else
                    {
                        // On the first pass after recording ends, the file is closed once with the
                        // current block as its final data and the state turns Paused; later passes
                        // find Paused and do nothing.
                        if (_pipeState != PipeState.Paused && _pipeState != PipeState.Destroyed)
                        {
                            _pipeState = PipeState.Paused;
                            ReleaseFileStream(buffer, readCounter);
                        }
                    }

                    // While a buffer duration applies, every block read is copied, because the
                    // next read overwrites the shared buffer.
                    if (PrerecordedBufferDuration > 0 && readCounter > 0)
                    {
                        try
                        {
                            var data = new byte[readCounter];
                            for (int i = 0; i < readCounter; i++)
                            {
                                data[i] = buffer[i];
                            }
                            _listChunks.Add(new MediaChunk()
                            {
                                BufferBytes = data,
                                Length = readCounter,
                                Time = dateTimeNow
                            });
                        }
                        catch (Exception x)
                        {
                            Monitoring.Logger.Error(x);
                        }
                        // Expired chunks are nulled, then the list is trimmed from its start with
                        // RemoveRange; any null entries left are skipped by the null checks in
                        // every loop over the list.
                        int chunkCounterToClear = 0;
                        for (int i = 0; i < _listChunks.Count; i++)
                        {
                            if (_listChunks[i] != null && _listChunks[i].BufferBytes != null)
                            {
                                if ((dateTimeNow - _listChunks[i].Time).TotalMilliseconds > PrerecordedBufferDuration * 1000)
                                {
                                    _listChunks[i].BufferBytes = null;
                                    _listChunks[i] = null;
                                    chunkCounterToClear = i;
                                }
                            }
                        }
                        if (chunkCounterToClear > 0)
                        {
                            ((List<MediaChunk>)_listChunks).RemoveRange(0, chunkCounterToClear);
                        }
                    }
                    else if (_listChunks.Count > 0)
                    {
                        // With no buffer duration, for example with motion detection off and no
                        // recording, held chunks are dropped.
                        ClearChunks();
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
                ShowError(x);
            }
            finally
            {
                // A file still open when the session ends is closed here, with the last block read
                // as its final data.
                ReleaseFileStream(buffer, readCounter);
            }
        }

        /// <summary>
        /// Seconds of history kept: the pre-motion duration when the motion detector is enabled,
        /// plus Constants.PRERECORDED_BUFFER_SECONDS while recording. With motion enabled at 5 and
        /// recording off this gives 5; with both off it gives 0, which stops buffering.
        /// </summary>
        private int PrerecordedBufferDuration
        {
            get { return (IsMotionDetectorEnabled ? _recordDurationBeforeMotionDetected : 0) + (IsBufferAccumEnabled ? Constants.PRERECORDED_BUFFER_SECONDS : 0); }
        }

        /// <summary>
        /// Chunks are appended in time order, so the first one inside the window, found in a copy
        /// of the list, is the oldest kept; with none, the current time is returned.
        /// </summary>
        public DateTime GetBufferStartTime()
        {
            try
            {
                foreach (var chunk in _listChunks.ToArray())
                {
                    if (chunk != null && chunk.BufferBytes != null)
                    {
                        if ((DateTime.Now - chunk.Time).TotalSeconds <= PrerecordedBufferDuration)
                        {
                            return chunk.Time;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Only sets fields; the read loop opens or switches the file on its next pass, so nothing
        /// is written until data arrives.
        /// </summary>
        public void StartRecording(string fileName, bool writePreviousChunks)
        {
            _filePathToRecord = fileName;
            _writePreviousChunks = writePreviousChunks;
            IsVideoRecorded = true;
        }

        public void StopRecording()
        {
            IsVideoRecorded = false;
            // The stop time lets a read already under way finish into the file.
            _dateVideoStopped = DateTime.Now;
        }

        public bool IsVideoRecorded
        {
            get { return _isVideoRecorded && !(_pipeState == PipeState.Destroyed); }
            set { _isVideoRecorded = value; }
        }

        /// <summary>
        /// Equal to IsVideoRecorded, so the extra buffer seconds apply only while recording.
        /// </summary>
        public bool IsBufferAccumEnabled
        {
            get { return IsVideoRecorded; }
        }

        public bool IsMotionDetectorEnabled { get; set; }

        private void ShowError(Exception x)
        {
            Error?.Invoke(this, new ErrorEventArgs(x));
        }

        private string CreatePipeName(long cameraId)
        {
            return $"mpegTS_{cameraId}_{DateTime.Now.Ticks}_{++_instanceOrderNum}";
        }

        /// <summary>
        /// Runs once. Handlers are cleared first, so the final ReleaseFileStream raises no
        /// VideoClosed; then the pipe closes and the buffer empties.
        /// </summary>
        public void Destroy()
        {
            if (_pipeState == PipeState.Destroyed)
            {
                return;
            }
            ClearEventHandlers();
            ReleaseFileStream(null, 0);
            StopListener();
            ClearChunks();
        }

        private void StopListener()
        {
            if (_pipeState != PipeState.Destroyed)
            {
                // Destroyed is set before the pipe closes, so the read loop exits on its state
                // check.
                _pipeState = PipeState.Destroyed;
                if (_pipeServer != null)
                {
                    _pipeServer.Close();
                    _pipeServer.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes restBytes up to readCounter if given, closes the file and raises VideoClosed with
        /// the closed file's path as sender rather than this recorder. With no open file it does
        /// nothing, and the stream is set to null even when closing fails.
        /// </summary>
        public void ReleaseFileStream(byte[] restBytes, int readCounter)
        {
            if (_fileStream != null)
            {
                try
                {
                    if (restBytes != null && readCounter > 0 && _fileStream != null && _fileStream.CanWrite)
                    {
                        _fileStream.Write(restBytes, 0, readCounter);
                    }
                }
                catch (Exception x)
                {
                    Monitoring.Logger.Error(x);
                }
                try
                {
                    _filePathRecorded = _fileStream.Name;
                    _fileStream.Close();
                    _fileStream.Dispose();
                }
                catch (Exception x)
                {
                    Monitoring.Logger.Error(x);
                }
                finally
                {
                    _fileStream = null;
                    VideoClosed?.Invoke(_filePathRecorded, EventArgs.Empty);
                }
            }
        }

        public void ClearEventHandlers()
        {
            try
            {
                if (VideoClosed != null)
                {
                    foreach (var del in VideoClosed.GetInvocationList())
                    {
                        VideoClosed -= (EventHandler)del;
                    }
                }
                if (Error != null)
                {
                    foreach (var del in Error.GetInvocationList())
                    {
                        Error -= (EventHandler<ErrorEventArgs>)del;
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        /// <summary>
        /// Array references are dropped before the list is emptied.
        /// </summary>
        private void ClearChunks()
        {
            try
            {
                for (int i = 0; i < _listChunks.Count; i++)
                {
                    if (_listChunks[i] != null)
                    {
                        _listChunks[i].BufferBytes = null;
                        _listChunks[i] = null;
                    }
                }
                _listChunks.Clear();
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        /// <summary>
        /// Path of the most recently closed file, or null before any file has closed.
        /// </summary>
        public string FileNameRecorded
        {
            get { return _filePathRecorded; }
        }

        public PipeState State
        {
            get { return _pipeState; }
        }

        public string PipeName { get; }

        public long CameraId { get; }

        public enum PipeState
        {
            Inited,
            /// <summary>
            /// An alias with the same value as Inited.
            /// </summary>
            NonExistent = Inited,
            Waiting,
            Recording,
            Paused,
            Destroyed
        }

        /// <summary>
        /// A copy of one pipe read with its arrival time; the loop sets Length equal to the array's
        /// length.
        /// </summary>
        private class MediaChunk
        {
            public byte[] BufferBytes { get; set; }
            public int Length { get; set; }
            public DateTime Time { get; set; }
        }
    }
}
