/*
 * Relays a camera's video byte stream from one named pipe into a second pipe, then decodes it with
 * FFmpeg and raises throttled Bitmap frames. StartListener creates the inbound server on the
 * thread pool. When a writer connects, the callback creates an "_out" server. A BackgroundWorker
 * copies inbound bytes into that server, and the same callback opens it as the decoder's input and
 * runs the decode loop. Chosen frames are converted to BGR24 on another BackgroundWorker and
 * copied into a Bitmap before FrameReceived fires. Every loop polls the shared PipeState to know
 * when to stop, and Destroy clears the events and closes both pipes.
 */
using AudioProcessor;
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using static MediaStreamProcessor.Utils;

namespace MediaStreamProcessor
{
    public class PipedFramesHandler
    {
        /// <summary>
        /// Server end that the stream's writer connects to; WriteStreamToOutPipe relays its bytes.
        /// </summary>
        private NamedPipeServerStream _pipeServerIn;
        /// <summary>
        /// Server end with the "_out" suffix; the decoder connects to it as a client and reads
        /// whatever the relay writes.
        /// </summary>
        private NamedPipeServerStream _pipeServerOut;
        /// <summary>
        /// Shared by the relay loop, the decode loop and both workers; setting it to Destroyed is
        /// how they are told to stop.
        /// </summary>
        private PipeState _pipeState;
        /// <summary>
        /// Shared by all instances and incremented for each pipe name, so two handlers for the same
        /// camera created in the same clock tick still get different names.
        /// </summary>
        private static int _instanceOrderNum;
        private BackgroundWorker _backgroundWorkerDecodeFrames;
        /// <summary>
        /// Raw value set by callers; reads go through FrameShownMinimumDelay, which raises it to
        /// the configured floor.
        /// </summary>
        private int _frameShownMinimumDelay;
        /// <summary>
        /// Registry of the handlers created, used by the static destroy methods; destroyed entries
        /// are pruned only when a new handler is constructed.
        /// </summary>
        private static IList<PipedFramesHandler> _listPipes = new List<PipedFramesHandler>();
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<FrameReceivedEventArgs> FrameReceived;
        /// <summary>
        /// Raised by the relay after consecutive empty reads while IsStreamActive is set.
        /// </summary>
        public event EventHandler ChangeTransportRequested;
        /// <summary>
        /// The pipe name is fixed here, and the handler registers itself after null and destroyed
        /// entries are dropped, all under the list's lock.
        /// </summary>
        public PipedFramesHandler(long cameraId)
        {
            CameraId = cameraId;
            PipeName = CreatePipeName(cameraId);
            _pipeState = PipeState.Inited;
            lock (_listPipes)
            {
                ((List<PipedFramesHandler>)_listPipes).RemoveAll(handler => handler == null || handler.State == PipeState.Destroyed);
                _listPipes.Add(this);
            }
        }

        /// <summary>
        /// Calls Destroy on every registered handler, including ones already destroyed; for those
        /// it only clears events again.
        /// </summary>
        public static void DestroyCachedHandlers()
        {
            try
            {
                // The list is walked under the lock the constructor takes.
                lock (_listPipes)
                {
                    foreach (var pipesFramesHandler in _listPipes)
                    {
                        pipesFramesHandler?.Destroy();
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        public static void DestroyCachedHandler(long cameraId)
        {
            try
            {
                // Only the first live handler with a matching camera id is destroyed; older
                // destroyed entries with the same id are passed over.
                foreach (var pipesFramesHandler in _listPipes)
                {
                    if (pipesFramesHandler != null && pipesFramesHandler.CameraId == cameraId && pipesFramesHandler.State != PipeState.Destroyed)
                    {
                        pipesFramesHandler.Destroy();
                        break;
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch blocks here receive
        /// AccessViolationException on .NET Framework, which otherwise would not reach a catch
        /// block.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public void StartListener()
        {
            try
            {
                // A handler can be started only once; after Waiting or Destroyed it throws to the
                // caller instead.
                if (_pipeState == PipeState.Inited)
                {
                    // The pipe is created on the thread pool, so this returns before the pipe
                    // exists and while the state is still Inited.
                    Task.Run(() => ProcessConnection(PipeName));
                }
                else
                {
                    throw new Exception("Unable to start active pipe");
                }
            }
            catch (AccessViolationException av)
            {
                Console.WriteLine(av.StackTrace);
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private void ProcessConnection(object name)
        {
            string pipeName = (string)name;
            try
            {
                // One instance only, byte mode, and asynchronous so that BeginWaitForConnection
                // can be used; each buffer size asked for is 80 MiB (83,886,080 bytes).
                _pipeServerIn = new NamedPipeServerStream(
                     pipeName,
                     PipeDirection.In,
                     maxNumberOfServerInstances: 1,
                     transmissionMode: PipeTransmissionMode.Byte,
                     options: PipeOptions.Asynchronous,
                     inBufferSize: 80 * 1024 * 1024,
                     outBufferSize: 80 * 1024 * 1024
                );
                _pipeServerIn.BeginWaitForConnection(WaitForInConnectionAsyncCallback, null);
                // Waiting is set once the wait has begun; a failure before this point logs, raises
                // Error and destroys the handler.
                _pipeState = PipeState.Waiting;
            }
            catch (AccessViolationException av)
            {
                Console.WriteLine(av.StackTrace);
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
                ShowError(x);
                Destroy();
            }
        }

        /// <summary>
        /// Runs once a writer has connected; it drives the whole session and returns only after
        /// decoding stops.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private void WaitForInConnectionAsyncCallback(IAsyncResult result)
        {
            try
            {
                // A handler destroyed while it was still waiting leaves here without touching its
                // closed pipe.
                if (State == PipeState.Destroyed)
                {
                    return;
                }
                _pipeServerIn.EndWaitForConnection(result);
                Thread.Sleep(1000);

                // The outbound server is created only after the inbound one connects, so its name
                // exists before the decoder below opens it.
                _pipeServerOut = new NamedPipeServerStream(
                     PipeName + "_out",
                     PipeDirection.Out,
                     maxNumberOfServerInstances: 1,
                     transmissionMode: PipeTransmissionMode.Byte,
                     options: PipeOptions.Asynchronous,
                     inBufferSize: 80 * 1024 * 1024,
                     outBufferSize: 80 * 1024 * 1024
                );
                _pipeServerOut.BeginWaitForConnection(WaitForOutConnectionAsyncCallback, null);

                var backgroundWorker = new BackgroundWorker();
                // Polls every 100 ms until the decoder has connected to the outbound pipe, then
                // relays; if the inbound side drops or the handler is destroyed first, the relay
                // loop exits at once.
                backgroundWorker.DoWork += (object obj, DoWorkEventArgs args) =>
                {
                    while (State != PipeState.Destroyed && _pipeServerIn.IsConnected && !_pipeServerOut.IsConnected)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    WriteStreamToOutPipe();
                };
                // However relaying stops, the handler is destroyed, and the decode loop then ends
                // through its state check.
                backgroundWorker.RunWorkerCompleted += (object obj, RunWorkerCompletedEventArgs args) =>
                {
                    if (State != PipeState.Destroyed)
                    {
                        Destroy();
                    }
                    backgroundWorker = null;
                };
                backgroundWorker.RunWorkerAsync();
                // DecodeFrames contains no await, so it runs to its end on this thread; Destroy
                // follows once decoding stops.
                DecodeFrames(PipeName + "_out");
                Destroy();
            }
            catch (AccessViolationException av)
            {
                Console.WriteLine(av.StackTrace);
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        /// <summary>
        /// Copies inbound bytes to the outbound pipe in blocks of up to 1 MiB (1,048,576 bytes)
        /// until a pipe disconnects or the handler is destroyed.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private async void WriteStreamToOutPipe()
        {
            try
            {
                int readCounter = 0, flushCounter = 0;
                while (State != PipeState.Destroyed && _pipeServerIn.IsConnected && _pipeServerOut.IsConnected)
                {
                    try
                    {
                        byte[] buffer = new byte[1024 * 1024];
                        if ((readCounter = _pipeServerIn.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            flushCounter = 0;
                            // Any data that is read marks the handler Processing.
                            State = PipeState.Processing;
                            if (_pipeServerOut.IsConnected)
                            {
                                _pipeServerOut.Write(buffer, 0, readCounter);
                                buffer = null;
                            }
                        }
                        else if (readCounter == 0 && IsStreamActive)
                        {
                            // Empty reads count only while IsStreamActive is set. Reads one to
                            // three each sleep a second, and the fourth in a row, about three
                            // seconds after the first, raises ChangeTransportRequested and ends
                            // relaying. Any data resets the count.
                            if (flushCounter++ >= 3)
                            {
                                ChangeTransportRequested?.Invoke(this, EventArgs.Empty);
                                break;
                            }
                            else
                            {
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        // A failed read or write is logged and retried after a second, as long as
                        // the loop condition still holds.
                        Monitoring.Logger.Error(x);
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (AccessViolationException av)
            {
                Console.WriteLine(av.StackTrace);
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private void WaitForOutConnectionAsyncCallback(IAsyncResult result)
        {
            try
            {
                _pipeServerOut.EndWaitForConnection(result);
            }
            catch (AccessViolationException av)
            {
                Console.WriteLine(av.StackTrace);
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
                Destroy();
            }
        }

        /// <summary>
        /// Decodes frames from the outbound pipe and hands at most one frame per delay period to
        /// the conversion worker.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private async void DecodeFrames(string pipeOutName)
        {
            try
            {
                // A new conversion worker is created for each decode session before the decoder
                // opens.
                InitBackgroundWorkerDecodeFrames();
                // A Windows local named-pipe path, so FFmpeg reads the outbound pipe like a file.
                // Hardware decoding is off, and the converter keeps the frame size while changing
                // the pixel format to BGR24.
                string pathFifo = $@"\\.\pipe\{pipeOutName}";
                DateTime dateFramesProcessed = DateTime.MinValue;
                using (var videoStreamDecoder = new VideoStreamDecoder(pathFifo, AVHWDeviceType.AV_HWDEVICE_TYPE_NONE))
                using (var frameConverter = new VideoFrameConverter(videoStreamDecoder.FrameSize, videoStreamDecoder.PixelFormat, videoStreamDecoder.FrameSize,
                      AVPixelFormat.AV_PIX_FMT_BGR24))
                {
                    // Decoding ends when the worker field is null, the inbound pipe disconnects or
                    // the handler is destroyed.
                    while (_backgroundWorkerDecodeFrames != null && _pipeServerIn.IsConnected && State != PipeState.Destroyed)
                    {
                        try
                        {
                            if (videoStreamDecoder.TryDecodeNextFrame(out AVFrame frame))
                            {
                                // Frames are still decoded, and so drained from the pipe, when
                                // nobody listens or when they fall inside the delay; only
                                // conversion is skipped.
                                if (FrameReceived != null)
                                {
                                    // With an effective delay of 200 ms, a frame decoded 150 ms
                                    // after the last one handed on is dropped, while one at 210 ms
                                    // is converted.
                                    if ((DateTime.Now - dateFramesProcessed).TotalMilliseconds >= FrameShownMinimumDelay)
                                    {
                                        // The time is taken before the busy check, so a frame
                                        // skipped because a worker is busy still starts a new
                                        // delay period.
                                        dateFramesProcessed = DateTime.Now;
                                        if (!_backgroundWorkerDecodeFrames.IsBusy && !frameConverter.IsBusy)
                                        {
                                            _backgroundWorkerDecodeFrames.RunWorkerAsync(new object[] { frame, frameConverter });
                                            // The frame's buffers are the decoder's own, freed by
                                            // the next decode, so the worker ends first.
                                            while (_backgroundWorkerDecodeFrames.IsBusy)
                                            {
                                                Thread.Sleep(1);
                                            }
                                        }
                                        else
                                        {
                                            Thread.Sleep(50);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            // A failed decode is logged and retried after 200 ms.
                            Monitoring.Logger.Error(x);
                            Thread.Sleep(200);
                        }
                    }
                }
            }
            catch (AccessViolationException av)
            {
                // A failure opening the decoder or converter, or any error outside the per-frame
                // catch, destroys the handler.
                Destroy();
                Monitoring.Logger.Error(av);
            }
            catch (Exception x)
            {
                Destroy();
                Monitoring.Logger.Error(x);
            }
        }

        /// <summary>
        /// Conversion to BGR24, the byte order of a 24-bit GDI bitmap, runs on a BackgroundWorker
        /// that the decode loop waits for; the result is copied into a Bitmap in
        /// RunWorkerCompleted.
        /// </summary>
        private unsafe void InitBackgroundWorkerDecodeFrames()
        {
            _backgroundWorkerDecodeFrames = new BackgroundWorker();
            _backgroundWorkerDecodeFrames.DoWork += (object obj, DoWorkEventArgs args) =>
            {
                try
                {
                    // A frame queued just before destruction is not converted.
                    if (_pipeState == PipeState.Destroyed)
                    {
                        return;
                    }
                    AVFrame frame = (AVFrame)((Object[])args.Argument)[0];
                    VideoFrameConverter converter = (VideoFrameConverter)((Object[])args.Argument)[1];
                    // The converted frame struct becomes the result that RunWorkerCompleted reads.
                    AVFrame frameConverted = converter.Convert(frame);
                    args.Result = frameConverted;
                }
                catch (Exception x)
                {
                    // Only a wrapped bad image format or access violation destroys the handler;
                    // other conversion errors are logged and leave no result.
                    if (x.InnerException is BadImageFormatException || x.InnerException is AccessViolationException)
                    {
                        args.Result = x;
                        Destroy();
                    }
                    Monitoring.Logger.Error(x);
                }
            };
            _backgroundWorkerDecodeFrames.RunWorkerCompleted += (object obj, RunWorkerCompletedEventArgs args) =>
            {
                try
                {
                    if (_pipeState == PipeState.Destroyed)
                    {
                        return;
                    }
                    // A result that is not a frame, such as a stored exception or the null left by
                    // a logged failure, raises nothing.
                    if (FrameReceived != null && args.Result is AVFrame)
                    {
                        AVFrame frameConverted = (AVFrame)args.Result;
                        int width = frameConverted.width;
                        int height = frameConverted.height;
                        // Row stride in bytes, which may be larger than width times 3; passing it
                        // lets the Bitmap step over padded rows.
                        int lineSize = frameConverted.linesize[0];
                        // Format24bppRgb stores each pixel as blue, green, red bytes, matching
                        // BGR24.
                        System.Drawing.Imaging.PixelFormat pixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                        var dataPointer = (IntPtr)frameConverted.data[0];

                        // The Bitmap is copied out of the converter's frame memory, which the next
                        // frame reuses and which is freed when decoding ends.
                        Bitmap bitmap;
                        using (var frameBitmap = new System.Drawing.Bitmap(width, height, lineSize, pixelFormat, dataPointer))
                        {
                            bitmap = frameBitmap.Clone(new Rectangle(0, 0, width, height), pixelFormat);
                        }

                        if (bitmap != null)
                        {
                            FrameReceived?.Invoke(this, new FrameReceivedEventArgs() { Frame = bitmap });
                        }
                    }
                }
                catch (Exception x)
                {
                    // The same two failure kinds destroy the handler here; any other error only
                    // loses this frame.
                    if (x.InnerException is BadImageFormatException || x.InnerException is AccessViolationException)
                    {
                        Destroy();
                    }
                    Monitoring.Logger.Error(x);
                }
            };
        }

        /// <summary>
        /// Raises Error; in this class it is called only when creating the inbound pipe fails.
        /// </summary>
        private void ShowError(Exception x)
        {
            Error?.Invoke(this, new ErrorEventArgs(x));
        }

        private string CreatePipeName(long cameraId)
        {
            // For camera 7 the name is mjpegPipe_7_, then the current tick count, then _1 for the
            // first handler created in the process.
            return $"mjpegPipe_{cameraId}_{DateTime.Now.Ticks}_{++_instanceOrderNum}";
        }

        /// <summary>
        /// Handlers are detached before the pipes close, so nothing is raised while the loops wind
        /// down; calling it again closes nothing twice, because StopListener acts only while the
        /// state is not Destroyed.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public void Destroy()
        {
            try
            {
                ClearEventHandlers();
                StopListener();
            }
            catch (AccessViolationException av)
            {
                Console.WriteLine(av.StackTrace);
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        private void StopListener()
        {
            // Before ProcessConnection has created the inbound pipe, this returns without setting
            // Destroyed, so the state stays as it was.
            if (_pipeServerIn == null) { return; }
            try
            {
                if (_pipeState != PipeState.Destroyed)
                {
                    // Destroyed is set before the pipes close, so the relay and decode loops stop
                    // on their state check.
                    _pipeState = PipeState.Destroyed;
                    if (_pipeServerIn != null)
                    {
                        _pipeServerIn.Close();
                        _pipeServerIn.Dispose();
                    }
                    if (_pipeServerOut != null)
                    {
                        _pipeServerOut.Close();
                        _pipeServerOut.Dispose();
                    }
                }
            }
            catch (AccessViolationException av)
            {
                Console.WriteLine(av.StackTrace);
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public void ClearEventHandlers()
        {
            try
            {
                if (Error != null)
                {
                    // Each delegate in the invocation list is removed one by one, leaving the
                    // event null.
                    foreach (var del in Error.GetInvocationList())
                    {
                        Error -= (EventHandler<ErrorEventArgs>)del;
                    }
                }
                if (FrameReceived != null)
                {
                    foreach (var del in FrameReceived.GetInvocationList())
                    {
                        FrameReceived -= (EventHandler<FrameReceivedEventArgs>)del;
                    }
                }
                if (ChangeTransportRequested != null)
                {
                    foreach (var del in ChangeTransportRequested.GetInvocationList())
                    {
                        ChangeTransportRequested -= (EventHandler)del;
                    }
                }
            }
            catch (AccessViolationException av)
            {
                Console.WriteLine(av.StackTrace);
            }
            catch (Exception x)
            {
                Monitoring.Logger.Error(x);
            }
        }

        /// <summary>
        /// The public setter lets callers change the state that every loop polls.
        /// </summary>
        public PipeState State
        {
            get { return _pipeState; }
            set { _pipeState = value; }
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
            Processing,
            Pause,
            Destroyed
        }

        /// <summary>
        /// Read by the relay to decide whether empty reads count toward ChangeTransportRequested.
        /// </summary>
        public bool IsStreamActive { get; set; }
        public DateTime LastTimeFrameChanged { get; set; }
        /// <summary>
        /// Effective delay in milliseconds between frames handed on; any value below
        /// Constants.FRAME_SHOWN_MINIMUM_DELAY, including zero or a negative number, reads back as
        /// that constant.
        /// </summary>
        public int FrameShownMinimumDelay
        {
            get
            {
                if (_frameShownMinimumDelay < Constants.FRAME_SHOWN_MINIMUM_DELAY)
                {
                    return Constants.FRAME_SHOWN_MINIMUM_DELAY;
                }
                return _frameShownMinimumDelay;
            }
            set
            {
                _frameShownMinimumDelay = value;
            }
        }
    }
}
