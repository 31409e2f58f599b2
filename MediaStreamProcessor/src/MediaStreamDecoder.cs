/*
 * Runs an external ffmpeg connector process for one camera stream and relays what its pipe objects
 * report as events posted to the synchronization context captured at construction. A derived class
 * builds the command line in CreateConnectionString; callers set quality values and pipes through
 * SetQualityParams and SetPipes before ParseStream, which refuses to start without a usable frame
 * pipe. Standard error text from the process is matched against known ffmpeg messages to restart
 * with UDP-only transport or without sound, or to stop. Under a WPF application a dispatcher timer
 * stops the stream when data or shown frames go quiet, and a static dictionary caches decoders by
 * camera id and path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security;
using System.Threading;
using System.Windows.Threading;
using AudioProcessor;
using Monitoring;
using Const = IpCameraViewer.Tools.Static.Const;

namespace MediaStreamProcessor
{
    public abstract class MediaStreamDecoder
    {
        #region Constructor

        /// <summary>
        /// Captures the caller's SynchronizationContext, so a decoder built on the UI thread raises
        /// FrameReady and Error there; built where no context exists, _context is null and
        /// ShowError posts nothing.
        /// </summary>
        protected MediaStreamDecoder()
        {
            _context = SynchronizationContext.Current;
        }

        #endregion


        #region Fields

        protected long _cameraId;
        protected string _path;
        protected string _password;
        protected string _username;
        protected readonly SynchronizationContext _context;

        /// <summary>
        /// Created anew by each StartHealthDispatcher call; null until the first start.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _dispatcherHealth;

        int _recordingFrameRate;
        int _recordingBitRate;

        int _viewingQscale;
        int _viewingFps;
        System.Windows.Size _viewingResolution;

        int _playingAudioQscale;

        private Process _process;
        private StdStreamReader _stderrReader;

        protected string _profileName;
        protected string _streamToCloudUrl;
        protected string _remoteReceiverUrl;
        private string _lastFFmpegMessage;

        private PipedFramesHandler _pipeFramesHandler;
        private PipedSoundPlayer _pipeSoundPlayer;
        private PipedVideoRecorder _pipeVideoRecorder;


        private DateTime _startIgnoreStreamTime = DateTime.MinValue;
        /// <summary>
        /// Set whenever the frame pipe reports anything, even a null frame, and reset when the
        /// health timer starts; MinValue means nothing seen yet, which the health check treats as
        /// not timed out.
        /// </summary>
        private DateTime _lastTimeDataReceived = DateTime.MinValue;

        /// <summary>
        /// Shared by all decoders, one entry per cache key; this class never removes entries, and
        /// inactive decoders are only filtered out on lookup.
        /// </summary>
        private static IDictionary<string, MediaStreamDecoder> _dicDecoders = new Dictionary<string, MediaStreamDecoder>();

        #endregion


        #region Events

        /// <summary>
        /// Raised through _context.Post from PipedFrames_FrameReceived.
        /// </summary>
        public event EventHandler<Utils.FrameReceivedEventArgs> FrameReady;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler ChangeTransportRequested;

        #endregion


        /// <summary>
        /// Builds the full ffmpeg argument string for the stream path; runExternalFFmpeg passes
        /// _path and logs the result with the password masked.
        /// </summary>
        protected abstract string CreateConnectionString(string streamPath);


        #region Settings and pipes

        /// <summary>
        /// Out-of-range levels leave the viewing and audio values unchanged. Example: level 0 sets
        /// qscale 20, 2 fps, 480x320 and audio qscale 9, while level 5 changes nothing. Zero
        /// recording values are accepted here and replaced by defaults when read.
        /// </summary>
        public void SetQualityParams(int recordingFrameRate, int recordingBitRate, int viewingQualityLevel)
        {
            RecordingFrameRate = recordingFrameRate;
            RecordingBitRate = recordingBitRate;
            if (viewingQualityLevel >= 0 && viewingQualityLevel < Constants.VIEWING_QUALITY_PARAMS.GetLength(0))
            {
                ViewingQscale = (int)Constants.VIEWING_QUALITY_PARAMS[viewingQualityLevel, 0];
                ViewingFps = (int)Constants.VIEWING_QUALITY_PARAMS[viewingQualityLevel, 1];
                ViewingResolution = (System.Windows.Size)Constants.VIEWING_QUALITY_PARAMS[viewingQualityLevel, 2];
                PlayingAudioQscale = (int)Constants.VIEWING_QUALITY_PARAMS[viewingQualityLevel, 3];
            }
        }

        /// <summary>
        /// Old handlers are unbound while the previous pipes are still held; each property setter
        /// then destroys the pipe it replaces unless it is already Destroyed, and only then are the
        /// new pipes bound.
        /// </summary>
        public void SetPipes(PipedFramesHandler pipeFrames, PipedSoundPlayer pipedSoundPlayer, PipedVideoRecorder pipedVideoRecorder)
        {
            UnbindPipesEvents();
            PipedFrames = pipeFrames;
            PipedSound = pipedSoundPlayer;
            PipedRecorder = pipedVideoRecorder;
            BindPipesEvents();
        }

        /// <summary>
        /// PipedSound may be null, but PipedFrames and PipedRecorder are dereferenced without a
        /// check, so both must be set.
        /// </summary>
        private void BindPipesEvents()
        {
            PipedFrames.FrameReceived += PipedFrames_FrameReceived;
            PipedFrames.ChangeTransportRequested += PipedFramesHandler_ChangeTransportRequested;
            PipedFrames.Error += Pipe_Error;
            if (PipedSound != null)
            {
                PipedSound.Error += Pipe_Error;
            }
            PipedRecorder.Error += Pipe_Error;
        }

        /// <summary>
        /// Tolerates any pipe being null, so it can run before the first SetPipes and again from
        /// DestroyStreamDecoding.
        /// </summary>
        private void UnbindPipesEvents()
        {
            try
            {
                if (PipedFrames != null)
                {
                    PipedFrames.FrameReceived -= PipedFrames_FrameReceived;
                    PipedFrames.ChangeTransportRequested -= PipedFramesHandler_ChangeTransportRequested;
                    PipedFrames.Error -= Pipe_Error;
                }
                if (PipedSound != null)
                {
                    PipedSound.Error -= Pipe_Error;
                }
                if (PipedRecorder != null)
                {
                    PipedRecorder.Error -= Pipe_Error;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public PipedFramesHandler PipedFrames
        {
            get { return _pipeFramesHandler; }
            // Assigning a handler destroys the current one unless it is already Destroyed;
            // PipedSound and PipedRecorder follow the same rule.
            set
            {
                if (_pipeFramesHandler != null && _pipeFramesHandler.State != PipedFramesHandler.PipeState.Destroyed)
                {
                    _pipeFramesHandler.Destroy();
                }
                _pipeFramesHandler = value;
            }
        }

        public PipedSoundPlayer PipedSound
        {
            get { return _pipeSoundPlayer; }
            set
            {
                if (_pipeSoundPlayer != null && _pipeSoundPlayer.State != PipedSoundPlayer.PipeState.Destroyed)
                {
                    _pipeSoundPlayer.Destroy();
                }
                _pipeSoundPlayer = value;
            }
        }

        public PipedVideoRecorder PipedRecorder
        {
            get { return _pipeVideoRecorder; }
            set
            {
                if (_pipeVideoRecorder != null && _pipeVideoRecorder.State != PipedVideoRecorder.PipeState.Destroyed)
                {
                    _pipeVideoRecorder.Destroy();
                }
                _pipeVideoRecorder = value;
            }
        }

        /// <summary>
        /// Last non-null frame from the frame pipe, stored in PipedFrames_FrameReceived before
        /// FrameReady is posted.
        /// </summary>
        public Bitmap CurrentFrame { get; set; }

        #endregion


        #region FFmpeg process

        /// <summary>
        /// Starts ffmpeg only when no stream is active or the active one has sent nothing for
        /// longer than Utils.NetConnectionTimeout; otherwise the call does nothing, so repeated
        /// calls do not spawn extra processes. The frame pipe must exist and be neither in its
        /// default state nor Destroyed, and a sound pipe, if present, must pass the same check, or
        /// an exception is thrown before any process is touched.
        /// </summary>
        public void ParseStream()
        {
            if (!IsStreamActive || IsStreamActive && (DateTime.Now - _lastTimeDataReceived).TotalMilliseconds > Utils.NetConnectionTimeout)
            {
                if (_pipeFramesHandler == null
                    || _pipeFramesHandler.State == default(PipedFramesHandler.PipeState)
                    || _pipeFramesHandler.State == PipedFramesHandler.PipeState.Destroyed)
                {
                    throw new Exception("_pipeFramesHandler invalid state: " + _pipeFramesHandler?.ToString() + "; "
                                        + (_pipeFramesHandler != null ? _pipeFramesHandler.State.ToString() : string.Empty));
                }
                if (_pipeSoundPlayer != null)
                {
                    if (_pipeSoundPlayer.State == default(PipedSoundPlayer.PipeState)
                        || _pipeSoundPlayer.State == PipedSoundPlayer.PipeState.Destroyed)
                    {
                        throw new Exception("_pipeSoundPlayer invalid state: " + _pipeSoundPlayer?.ToString() + "; "
                                            + (_pipeSoundPlayer != null ? _pipeSoundPlayer.State.ToString() : string.Empty));
                    }
                }
                // runExternalFFmpeg replaces any previous process first, and the health timer is
                // restarted afterwards so its timestamps belong to the new process.
                runExternalFFmpeg(_path);
                StartHealthDispatcher();
            }
        }

        private void runExternalFFmpeg(string streamPath)
        {
            // Replacing the process goes through DestroyProcess, which unhooks Exited first so
            // killing the old one is not reported as a lost connection.
            if (_process != null)
            {
                DestroyProcess(_process);
            }

            _process = new Process();
            _process.StartInfo.FileName = Constants.FFMPEG_CONNECTOR_PATH;
            _process.StartInfo.CreateNoWindow = true;
            _process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            string connectionString = CreateConnectionString(streamPath);
            _process.StartInfo.Arguments = connectionString;
            _process.StartInfo.UseShellExecute = false;
            _process.StartInfo.RedirectStandardOutput = true;
            _process.StartInfo.RedirectStandardError = true;
            _process.StartInfo.RedirectStandardInput = true;
            _process.StartInfo.StandardOutputEncoding = Constants.COMMAND_LINE_ENCODING;

            // Every occurrence of the password in the arguments is replaced before logging, so
            // with password "pw" the text "user:pw@cam" is logged as "user:****@cam".
            string loggedParams = string.IsNullOrEmpty(_password) || connectionString == null
                ? connectionString
                : connectionString.Replace(_password, "****");
            Logger.DebugOut("ffmpeg params: " + loggedParams);

            _stderrReader = new StdStreamReader();
            _stderrReader.DataReceivedEvent += _process_DataReceivedEvent;
            // Marked active before Start, so an Exited event from a process that dies at once is
            // handled as a lost connection.
            IsStreamActive = true;
            _process.Exited += _process_Exited;
            _process.EnableRaisingEvents = true;
            // Null credentials start the process under the current user.
            _process.StartInfo.UserName = null;
            _process.StartInfo.Password = null;
            _process.StartInfo.Domain = null;
            _process.Start();
            // Setting the priority can fail once the process has already exited; that failure is
            // only logged.
            try
            {
                _process.PriorityClass = ProcessPriorityClass.BelowNormal;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            // Standard error is read from its raw stream by StdStreamReader, whose chunks arrive
            // in _process_DataReceivedEvent.
            _stderrReader.StartReader(_process.StandardError.BaseStream, _process);
        }

        /// <summary>
        /// Raised on a thread pool thread after ffmpeg exits. IsStreamActive is still true only
        /// when nothing stopped the stream on purpose, so only then is decoding torn down and
        /// "Connection lost" reported; the last stderr text is logged either way.
        /// </summary>
        private void _process_Exited(object sender, EventArgs e)
        {
            if (IsStreamActive)
            {
                DestroyStreamDecoding("_process_Exited");
                ShowError(new Exception("Connection lost"));
            }
            Logger.Error("FFmpeg connection lost: " + _lastFFmpegMessage);
            _lastFFmpegMessage = string.Empty;
        }

        /// <summary>
        /// Accumulates stderr chunks in _lastFFmpegMessage. Once the trimmed buffer holds a CRLF,
        /// only the text from the last CRLF on is kept and checked, e.g. "a" CRLF "b" is cut to
        /// CRLF "b"; without one the whole growing buffer is checked again on each chunk. Trim
        /// drops a trailing CRLF, so a line is split off only after more text follows it.
        /// </summary>
        private void _process_DataReceivedEvent(object sender, DataReceived e)
        {
            try
            {
                _lastFFmpegMessage += e.Data;
                if (_lastFFmpegMessage.Trim().Contains("\r\n"))
                {
                    int lastLineIndex = _lastFFmpegMessage.Trim().LastIndexOf("\r\n");
                    if (lastLineIndex != -1)
                    {
                        _lastFFmpegMessage = _lastFFmpegMessage.Trim().Substring(lastLineIndex);
                        _process_Error(_lastFFmpegMessage);
                    }
                }
                else
                {
                    _process_Error(_lastFFmpegMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Only messages containing known ffmpeg texts change state; anything else is ignored.
        /// </summary>
        private void _process_Error(string message)
        {
            try
            {
                if (message == null)
                {
                    return;
                }

                // Assigned inside the condition, so it is true only when the earlier texts did not
                // match and this one did; short-circuiting leaves it false otherwise.
                bool isInvalidData = false;
                if (message.Contains("rtsp_transport not found")
                    || message.Contains("#0 does not contain any stream")
                    || message.Contains("Nonmatching transport")
                    || message.Contains("Unrecognized option 'rtsp_transport")
                    || (isInvalidData = message.Contains("Invalid data found when processing input"))
                    || message.Contains("461 Unsupported"))
                {
                    // Marked inactive first so the ParseStream call below passes its activity
                    // check and starts a new process.
                    IsStreamActive = false;
                    bool thumbnailExists = false;
                    try
                    {
                        thumbnailExists = new FileInfo(string.Format(Const.ThumbNailFileMask, _cameraId)).Exists;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                    // Retries with UDP-only transport unless it is already set. Invalid data
                    // retries only when no thumbnail file exists for the camera: invalid data with
                    // an existing thumbnail, or any of these texts while UDP-only is already set,
                    // ends in DestroyStreamDecoding.
                    if (!IsUdpOnlyTransport && (!isInvalidData || !thumbnailExists))
                    {
                        IsUdpOnlyTransport = true;
                        ParseStream();
                    }
                    else
                    {
                        DestroyStreamDecoding(message);
                    }
                }
                else if (message.Contains("Stream map 'a' matches no streams") || message.Contains("#1 does not contain any stream"))
                {
                    IsStreamActive = false;
                    if (IsSoundEnabled)
                    {
                        IsSoundEnabled = false;
                        IsSoundCheckedByFFmpeg = true;
                        ParseStream();
                    }
                    else
                    {
                        DestroyStreamDecoding(message);
                    }
                }
                else if (message.Contains("I/O error") || message.Contains("Failed to resolve hostname hub"))
                {
                    IsStreamActive = false;
                    IsRemoteViewBlocked = true;
                }
                else if (message.Contains("rtmp://hub") && message.Contains(": Unknown error"))
                {
                    IsStreamActive = false;
                    IsRemoteViewBlocked = true;
                }

                if (message.Contains(string.Format("{0}: Unknown error", _path)))
                {
                    _startIgnoreStreamTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Sets IsStreamActive false first, so GetCachedDecoder stops returning this decoder and a
        /// late Exited event does not report the loss again; events are unbound before the pipes
        /// are destroyed, so errors raised while destroying are not relayed.
        /// </summary>
        public void DestroyStreamDecoding(string callerName)
        {
            try
            {
                IsStreamActive = false;
                UnbindPipesEvents();
                if (PipedFrames != null)
                {
                    PipedFrames.Destroy();
                }
                if (PipedRecorder != null)
                {
                    PipedRecorder.Destroy();
                }
                if (PipedSound != null)
                {
                    PipedSound.Destroy();
                }
                ReleaseStream(_stderrReader);
                DestroyProcess(_process);
                StopHealthDispatcher();
                Logger.Error("FFmpeg process stopped (" + callerName + "), last message: " + _lastFFmpegMessage);
                _lastFFmpegMessage = string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Unhooks Exited before killing so the kill is not taken for a lost connection, closes the
        /// stderr reader, and destroys only pipes that are running: pipes in their default state,
        /// Waiting or Destroyed are left alone, so a restart from runExternalFFmpeg keeps waiting
        /// pipes.
        /// </summary>
        public void DestroyProcess(Process process)
        {
            try
            {
                if (process == null)
                {
                    return;
                }

                try
                {
                    process.Exited -= _process_Exited;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                if (_stderrReader != null)
                {
                    ReleaseStream(_stderrReader);
                }

                if (PipedFrames != null
                    && PipedFrames.State != PipedFramesHandler.PipeState.Destroyed
                    && PipedFrames.State != default(PipedFramesHandler.PipeState)
                    && PipedFrames.State != PipedFramesHandler.PipeState.Waiting)
                {
                    PipedFrames.Destroy();
                }
                if (PipedRecorder != null
                    && PipedRecorder.State != PipedVideoRecorder.PipeState.Destroyed
                    && PipedRecorder.State != default(PipedVideoRecorder.PipeState)
                    && PipedRecorder.State != PipedVideoRecorder.PipeState.Waiting)
                {
                    PipedRecorder.Destroy();
                }
                if (PipedSound != null
                    && PipedSound.State != PipedSoundPlayer.PipeState.Destroyed
                    && PipedSound.State != default(PipedSoundPlayer.PipeState)
                    && PipedSound.State != PipedSoundPlayer.PipeState.Waiting)
                {
                    PipedSound.Destroy();
                }

                if (process != null)
                {
                    // Kill throws InvalidOperationException when the process has already exited;
                    // that is ignored so Close and Dispose still run.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    process.Close();
                    process.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                process = null;
            }
        }

        #endregion


        /// <summary>
        /// A null reader is ignored and errors from Close are swallowed.
        /// </summary>
        private void ReleaseStream(StdStreamReader streamReader)
        {
            if (streamReader == null)
            {
                return;
            }

            try
            {
                streamReader.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                streamReader = null;
            }
        }


        #region Properties

        public bool IsUdpOnlyTransport { get; protected set; }

        public bool IsRemoteViewBlocked { get; protected set; }

        public bool IsSoundEnabled { get; protected set; }

        public bool IsSoundCheckedByFFmpeg { get; protected set; }

        public bool IsVideoConversionEnabled { get; protected set; }

        public bool IsFisheye { get; protected set; }

        /// <summary>
        /// Public setter; GetCachedDecoder, ParseStream and the Exited handler all decide on this
        /// flag.
        /// </summary>
        public bool IsStreamActive { get; set; }

        public string CacheKey
        {
            get { return GetCacheKey(_cameraId, _path); }
        }

        public string MediaUrl
        {
            get { return _path; }
        }

        /// <summary>
        /// Zero means unset and is replaced by RECORDING_FRAMERATE_DEFAULT (20) on first read;
        /// RecordingBitRate does the same with 1500.
        /// </summary>
        public int RecordingFrameRate
        {
            get
            {
                if (_recordingFrameRate == 0)
                {
                    _recordingFrameRate = Constants.RECORDING_FRAMERATE_DEFAULT;
                }
                return _recordingFrameRate;
            }
            set { _recordingFrameRate = value; }
        }

        public int RecordingBitRate
        {
            get
            {
                if (_recordingBitRate == 0)
                {
                    _recordingBitRate = Constants.RECORDING_BITRATE_DEFAULT;
                }
                return _recordingBitRate;
            }
            set { _recordingBitRate = value; }
        }

        /// <summary>
        /// Derived as 7 × 2000 / RecordingBitRate, truncated and capped at 30: 1500 kbit/s gives 9,
        /// 3000 gives 4, and 100 gives 140, which is capped to 30.
        /// </summary>
        public int RecordingQscale
        {
            get
            {
                int qscale = (int)(7d * (2000d / RecordingBitRate));
                if (qscale > 30)
                {
                    qscale = 30;
                }
                return qscale;
            }
        }

        /// <summary>
        /// Only negative values fall back to the default 14; zero is kept, and quality level 4 uses
        /// it.
        /// </summary>
        public int ViewingQscale
        {
            get
            {
                if (_viewingQscale < 0)
                {
                    _viewingQscale = Constants.VIEWING_DEFAULT_QSCALE;
                }
                return _viewingQscale;
            }
            set { _viewingQscale = value; }
        }

        /// <summary>
        /// Non-positive values fall back to 14. Each read also sets the frame pipe's
        /// FrameShownMinimumDelay to 1000 / fps in whole milliseconds: 14 fps gives 71, 30 gives
        /// 33, 2 gives 500.
        /// </summary>
        public int ViewingFps
        {
            get
            {
                if (_viewingFps <= 0)
                {
                    _viewingFps = Constants.VIEWING_DEFAULT_FPS;
                }
                if (_pipeFramesHandler != null)
                {
                    _pipeFramesHandler.FrameShownMinimumDelay = 1000 / _viewingFps;
                }
                return _viewingFps;
            }
            set { _viewingFps = value; }
        }

        /// <summary>
        /// No fallback: stays 0 by 0 until SetQualityParams receives a valid level.
        /// </summary>
        public System.Windows.Size ViewingResolution
        {
            get { return _viewingResolution; }
            set { _viewingResolution = value; }
        }

        /// <summary>
        /// Zero means unset and reads as 4; the table's level values 1 to 9 pass through unchanged.
        /// </summary>
        public int PlayingAudioQscale
        {
            get
            {
                if (_playingAudioQscale == 0)
                {
                    _playingAudioQscale = Constants.PLAYING_AUDIO_DEFAULT_QSCALE;
                }
                return _playingAudioQscale;
            }
            set { _playingAudioQscale = value; }
        }

        public long CameraId
        {
            get { return _cameraId; }
        }

        #endregion


        #region Decoders cache

        public static MediaStreamDecoder GetCachedDecoder(long cameraId, string path)
        {
            return GetCachedDecoder(GetCacheKey(cameraId, path));
        }

        public static string GetCacheKey(long cameraId, string path)
        {
            try
            {
                if (path != null && !path.StartsWith(Constants.WEBCAMERA_PATH_PREFIX))
                {
                    path = new Uri(path).LocalPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return cameraId.ToString() + ";" + path;
        }

        /// <summary>
        /// Returns a decoder only when it is cached, non-null and active; inactive entries stay in
        /// the dictionary but yield null.
        /// </summary>
        public static MediaStreamDecoder GetCachedDecoder(string key)
        {
            if (_dicDecoders.ContainsKey(key) && _dicDecoders[key] != null && _dicDecoders[key].IsStreamActive)
            {
                return _dicDecoders[key];
            }
            return null;
        }

        /// <summary>
        /// Adds or overwrites by CacheKey; an overwritten decoder is not stopped.
        /// </summary>
        public static void AddDecoderToCache(MediaStreamDecoder decoder)
        {
            string key = decoder.CacheKey;
            if (!_dicDecoders.ContainsKey(key))
            {
                _dicDecoders.Add(key, decoder);
                return;
            }
            _dicDecoders[key] = decoder;
        }

        /// <summary>
        /// Stops no process and removes no entry itself: each cached decoder only gets an Error
        /// event posted with the message "DestroyCachedDecoders".
        /// </summary>
        public static void DestroyCachedDecoders()
        {
            foreach (MediaStreamDecoder decoder in _dicDecoders.Values)
            {
                if (decoder != null)
                {
                    try
                    {
                        decoder.ShowError(new Exception("DestroyCachedDecoders"));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the first cached decoder whose CameraId matches and returns, even if others share
        /// the id; its entry stays cached but inactive.
        /// </summary>
        public static void DestroyCachedDecoder(long cameraId)
        {
            foreach (MediaStreamDecoder decoder in _dicDecoders.Values)
            {
                if (decoder != null && decoder.CameraId == cameraId)
                {
                    decoder.DestroyStreamDecoding("DestroyCachedDecoder(" + cameraId.ToString() + ")");
                    return;
                }
            }
        }

        #endregion


        #region Event handlers

        /// <summary>
        /// Removes every FrameReady and Error subscriber; ChangeTransportRequested subscribers
        /// stay, and any exception is swallowed.
        /// </summary>
        public void ClearEventHandlers()
        {
            try
            {
                if (FrameReady != null)
                {
                    foreach (Delegate handler in FrameReady.GetInvocationList())
                    {
                        FrameReady -= (EventHandler<Utils.FrameReceivedEventArgs>)handler;
                    }
                }
                if (Error != null)
                {
                    foreach (Delegate handler in Error.GetInvocationList())
                    {
                        Error -= (EventHandler<ErrorEventArgs>)handler;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The data timestamp is updated even for a null frame, so the health check counts any pipe
        /// activity as alive. Under a WPF application the posted callback also stamps
        /// LastTimeFrameChanged, which drives the idle timeout, and logs subscriber exceptions;
        /// without one the frame is posted with neither.
        /// </summary>
        private void PipedFrames_FrameReceived(object sender, Utils.FrameReceivedEventArgs e)
        {
            _lastTimeDataReceived = DateTime.Now;
            if (e.Frame == null)
            {
                return;
            }

            CurrentFrame = e.Frame;
            if (System.Windows.Application.Current != null)
            {
                _context.Post(state =>
                {
                    if (FrameReady != null)
                    {
                        try
                        {
                            _pipeFramesHandler.LastTimeFrameChanged = DateTime.Now;
                            FrameReady(this, new Utils.FrameReceivedEventArgs { Frame = e.Frame });
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    }
                }, null);
                return;
            }

            _context.Post(state =>
            {
                if (FrameReady != null)
                {
                    FrameReady(this, new Utils.FrameReceivedEventArgs { Frame = e.Frame });
                }
            }, null);
        }

        private void PipedFramesHandler_ChangeTransportRequested(object sender, EventArgs e)
        {
            if (ChangeTransportRequested != null)
            {
                try
                {
                    ChangeTransportRequested(this, e);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        #endregion


        #region Health monitoring

        /// <summary>
        /// Runs only under a WPF Application, on its dispatcher at ContextIdle priority every 3 s.
        /// Resetting LastTimeFrameChanged to MinValue disarms the idle check until a frame is
        /// posted, and stamping _lastTimeDataReceived gives the new process a full
        /// Utils.NetConnectionTimeout before the data check can fire.
        /// </summary>
        protected void StartHealthDispatcher()
        {
            try
            {
                if (System.Windows.Application.Current == null)
                {
                    return;
                }

                if (_dispatcherHealth != null && _dispatcherHealth.IsEnabled)
                {
                    StopHealthDispatcher();
                }

                _pipeFramesHandler.LastTimeFrameChanged = DateTime.MinValue;
                _lastTimeDataReceived = DateTime.Now;
                _dispatcherHealth = new DispatcherTimer(DispatcherPriority.ContextIdle, System.Windows.Application.Current.Dispatcher);
                _dispatcherHealth.Interval = new TimeSpan(0, 0, 3);
                _dispatcherHealth.Tick += _dispatcherHealth_Tick;
                _dispatcherHealth.IsEnabled = true;
                _dispatcherHealth.Start();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Only stops the timer; the instance and its Tick handler stay until the next start
        /// replaces them.
        /// </summary>
        protected void StopHealthDispatcher()
        {
            try
            {
                if (_dispatcherHealth != null)
                {
                    _dispatcherHealth.Stop();
                    _dispatcherHealth.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this fires when data has been silent for
        /// Utils.NetConnectionTimeout, or when a frame was shown but none followed for
        /// FFMPEG_IDLE_TIMEOUT; e.g. raw data arriving every second with the last shown frame 41 s
        /// ago still fires. Each side is skipped while its timestamp is MinValue.
        /// </summary>
        private void _dispatcherHealth_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_lastTimeDataReceived > DateTime.MinValue
                    && (DateTime.Now - _lastTimeDataReceived).TotalMilliseconds >= Utils.NetConnectionTimeout
                    || _pipeFramesHandler.LastTimeFrameChanged > DateTime.MinValue
                    && (DateTime.Now - _pipeFramesHandler.LastTimeFrameChanged).TotalMilliseconds >= Constants.FFMPEG_IDLE_TIMEOUT)
                {
                    ShowError(new Exception("Connection lost"));
                    DestroyStreamDecoding("_dispatcherHealth_Tick_timeout: " + (DateTime.Now - _lastTimeDataReceived).TotalMilliseconds.ToString() + " ms");
                    StopHealthDispatcher();
                }
            }
            catch (InvalidOperationException ex)
            {
                Logger.Error(ex);
            }
            catch (Exception ex)
            {
                ShowError(ex);
                Logger.Error(ex);
                DestroyStreamDecoding("_dispatcherHealth_Tick, x=" + ex.StackTrace);
            }
        }

        #endregion


        #region Errors

        /// <summary>
        /// Posts asynchronously; Error is checked again inside the callback because
        /// ClearEventHandlers may have removed all handlers before it runs. Nothing is posted
        /// without a context, a subscriber or an exception.
        /// </summary>
        protected void ShowError(Exception exception)
        {
            try
            {
                if (Error != null && _context != null && exception != null)
                {
                    _context.Post(state =>
                    {
                        if (Error != null)
                        {
                            Error(this, new ErrorEventArgs(exception));
                        }
                    }, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Relays errors from all three pipes through the same posting path.
        /// </summary>
        private void Pipe_Error(object obj, ErrorEventArgs e)
        {
            ShowError(e.GetException());
        }

        #endregion
    }
}
