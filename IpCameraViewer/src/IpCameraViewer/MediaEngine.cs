/*
 * Runs one camera's live stream: it picks a decoder by the camera's stream mode, sets up its
 * frame, sound and recorder pipes on a background worker, and queues each decoded frame onto the
 * WPF dispatcher to be shown. Each shown frame then drives motion detection with OpenCV, rotation
 * of the current recording and, on the first frame, checks that may rewrite and save the camera's
 * settings. Decoder errors, broken frames and failed starts all go through StreamError, which
 * tears decoding down and starts a timer that retries the start. Temporary recordings are copied
 * or encoded into the archive folder by a static pass, and a worker moves old archive files to the
 * recycle bin. InitMediaStream must run before StartMediaStream, and UnbindMediaDecoder sets a
 * stop flag that frame, error and retry paths check before doing any work.
 */
using AudioProcessor;
using FFmpegProcessor;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using IPCameraViewer.Tools;
using MahApps.Metro.Controls;
using MediaStreamProcessor;
using Monitoring;
using OnvifProcessor;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace IpCameraViewer
{
    /// <summary>
    /// Built once per camera; the constructor needs Application.Current.MainWindow to exist,
    /// because it takes a Graphics context from that window's handle.
    /// </summary>
    public class MediaEngine
    {
        private CameraProperties _cameraProperties;
        private MediaStreamDecoder _mediaStreamDecoder;
        /// <summary>
        /// Retry timer: StartTryoutTimer replaces it, and UnbindMediaDecoder stops it.
        /// </summary>
        private DispatcherTimer _tryoutDispatcher;

        /// <summary>
        /// Non-null only while a start is queued or running: RunWorkerCompleted and StreamError set
        /// it back to null, and DispatcherTimer_Tick treats a non-null worker as a connection in
        /// progress.
        /// </summary>
        private BackgroundWorker _bgWorkerMediaStream;
        /// <summary>
        /// Created on first use and reused; RemoveOldRecords does not start it again while it is
        /// busy.
        /// </summary>
        private BackgroundWorker _backworkerOldRecordsCleaner;
        /// <summary>
        /// Set only by UnbindMediaDecoder and never cleared in this class, so after unbinding,
        /// frame display, error handling, retries and archive cleanup all stop.
        /// </summary>
        private bool _isStopping;
        /// <summary>
        /// Raw flag; the public IsFirstFrameShown also needs an active decoder stream to read true.
        /// </summary>
        private bool _isFirstFrameShown;
        /// <summary>
        /// Running average of blurred grayscale frames. It stays null until the first motion check
        /// seeds it, and it is kept as 8-bit single-channel between checks.
        /// </summary>
        private Mat _matAverageFrame;
        /// <summary>
        /// MaxValue while no frame has been shown, so "now minus this" is negative and the
        /// five-second motion grace period stays closed.
        /// </summary>
        private DateTime _dateTimeFirstFrameShown = DateTime.MaxValue;
        /// <summary>
        /// MinValue, so the first frame that reaches motion detection is always checked rather than
        /// throttled.
        /// </summary>
        private DateTime _lastTimeMotionCheck = DateTime.MinValue;
        /// <summary>
        /// Stamped after every shown frame; the retry tick compares its age with the network
        /// timeout.
        /// </summary>
        private DateTime _lastTimeFrameShown = DateTime.MinValue;
        /// <summary>
        /// Starts at default(DateTime); SetTimeToStopMotionDetectedRecord only ever moves it later.
        /// </summary>
        private DateTime _timeToStopMotionDetectedRecord;
        /// <summary>
        /// List instance the cached regions were built from; the cache is keyed by reference, not
        /// by contents.
        /// </summary>
        private IList<Polygon> _motionAreasListCached;
        /// <summary>
        /// Drawing regions built from the motion polygons, one per polygon, in the same order.
        /// </summary>
        private System.Drawing.Region[] _regionsMotionDetectionCached;
        /// <summary>
        /// Used only as the context argument for Region.IsEmpty in IsInMotionRegion.
        /// </summary>
        private Graphics _graphicContext;
        
        /// <summary>
        /// Shared by every engine and keyed by camera Id. InitMediaStream writes whether a remote
        /// receiver URL was in use, and CheckRemoteViewSettings reads it.
        /// </summary>
        public static IDictionary<long, bool> dictionaryIsRemoteReceiverAvailable = new Dictionary<long, bool>();

        public bool IsSoundMute
        {
            get => _isSoundMute;
            // The value is always stored, but it reaches the sound pipe only for an RtspDecoder
            // that already has one. Otherwise it is read later when bgWorker_DoMediaStreamWork
            // builds the PipedSoundPlayer.
            set
            {
                if (_mediaStreamDecoder is RtspDecoder && _mediaStreamDecoder.PipedSound != null)
                {
                    _mediaStreamDecoder.PipedSound.IsMute = value;
                }
                _isSoundMute = value;
            }
        }
        /// <summary>
        /// Muted by default until InitMediaStream decides from the camera's audio settings.
        /// </summary>
        private bool _isSoundMute = true;

        #region Motion detection
        public bool IsShowContours { get; set; }

        /// <summary>
        /// When true, TempSensitivity replaces the camera's saved motion sensitivity in
        /// CheckMotionDetection.
        /// </summary>
        public bool IsTempSensitivity { get; set; }

        /// <summary>
        /// When true, TempMotionAreasList and TempMotionCanvasSize replace the saved areas and
        /// canvas size together, so the polygons are scaled against the size they were drawn on.
        /// </summary>
        public bool IsTempMotionAreas { get; set; }

        public float TempSensitivity { get; set; }

        public IList<Polygon> TempMotionAreasList { get; set; }

        public System.Windows.Size TempMotionCanvasSize { get; set; }
        #endregion

        #region Public interfaces

        public MediaStreamDecoder MediaStreamDecoder => _mediaStreamDecoder;

        public int MotionDetectionCheckDelay 
        { 
            // Minimum milliseconds between motion checks, looked up by viewing quality level; a
            // level past the end of the table falls back to entry 0.
            get
            {
                if (_cameraProperties.ViewingQualityLevel < Const.MOTION_DETECTION_CHECK_DELAY.Length)
                {
                    return Const.MOTION_DETECTION_CHECK_DELAY[_cameraProperties.ViewingQualityLevel];
                }
                else return Const.MOTION_DETECTION_CHECK_DELAY[0];
            }
        }

        #region Record to file
        public bool IsVideoRecordOn { get; set; }

        public DateTime VideoRecordStartTime { get; set; }

        public bool IsRecordUnaccessable { get; set; }
        #endregion

        public bool IsFirstFrameShown
        {
            // True only when the flag is set and a decoder exists whose stream is active, so a
            // dropped stream reads false even before the flag is cleared.
            get => _isFirstFrameShown && _mediaStreamDecoder != null && _mediaStreamDecoder.IsStreamActive;
            set
            {
                // FirstFrameShown fires only on a false-to-true change: setting true twice raises
                // it once and stamps the time once. Setting false puts the stamp back to MaxValue.
                bool oldState = _isFirstFrameShown;
                _isFirstFrameShown = value;
                if (_isFirstFrameShown && oldState != _isFirstFrameShown)
                {
                    if (FirstFrameShown != null)
                    {
                        FirstFrameShown.Invoke(this, EventArgs.Empty);
                    }
                    _dateTimeFirstFrameShown = DateTime.Now;
                }
                else if (!_isFirstFrameShown)
                {
                    _dateTimeFirstFrameShown = DateTime.MaxValue;
                }
            }
        }

        public DateTime DateTimeFirstFrameShown => _dateTimeFirstFrameShown;

        public float SoundVolume
        {
            // Write-only; it is ignored unless the decoder is an RtspDecoder with a sound pipe.
            set
            {
                if (_mediaStreamDecoder is RtspDecoder && _mediaStreamDecoder.PipedSound != null)
                {
                    _mediaStreamDecoder.PipedSound.Volume = value;
                }
            }
        }

        #region Pipes (video recorder, frames handler)
        public PipedVideoRecorder VideoRecorder
        {
            get
            {
                // Null before InitMediaStream; after it, the decoder's own pipe, which stays null
                // until the start worker calls SetPipes.
                if (_mediaStreamDecoder != null)
                {
                    return _mediaStreamDecoder.PipedRecorder;
                }
                return null;
            }
        }

        public PipedFramesHandler MjpegHandler
        {
            get
            {
                if (_mediaStreamDecoder != null)
                {
                    return _mediaStreamDecoder.PipedFrames;
                }
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Null when the application's main window is not a MainWindow.
        /// </summary>
        public MainWindow ParentWindow => Application.Current.MainWindow as MainWindow;

        #region Quality
        public Const.QualityMode QualityMode { get; set; }

        public DispatcherPriority MediaShownPriority
        {
            // Dispatcher priority used to queue frame display: High maps to Send, the highest,
            // Normal to Normal, Low to ApplicationIdle, and any other mode also to Send.
            get
            {
                if (QualityMode == Const.QualityMode.High)
                {
                    return DispatcherPriority.Send;
                }
                else if (QualityMode == Const.QualityMode.Normal)
                {
                    return DispatcherPriority.Normal;
                }
                else if (QualityMode == Const.QualityMode.Low)
                {
                    return DispatcherPriority.ApplicationIdle; //Updates this object visually only in case the application is idle
                }
                return DispatcherPriority.Send;
            }
        }
        #endregion

        #region Remote temporary permissions
        /// <summary>
        /// Set by InitMediaStream to the camera's RemoteInput when remote access is usable, and to
        /// an empty string otherwise; passed to the decoder.
        /// </summary>
        public string RemoteReceiverUrl { get; set; }
        #endregion
        #endregion

        #region Events
        public event EventHandler<ErrorEventArgs> Error;

        #region Motion detection
        /// <summary>
        /// Raised on the UI thread with the list of object[] { OpenCvSharp.Rect, bool } pairs that
        /// CheckMotionDetection collects.
        /// </summary>
        public event EventHandler<GeneralEventArgs> ContoursAppeared;
        #endregion

        /// <summary>
        /// Raised by ShowVideoBroken, from a null frame, a stream error or a retry tick.
        /// </summary>
        public event EventHandler VideoBroken;

        public event EventHandler VideoStarted;

        public event EventHandler ConnectionInProgress;

        /// <summary>
        /// Raised with a null sender after each queued frame or broken-video update.
        /// </summary>
        public event EventHandler ImageSourceChanged;

        public event EventHandler<GeneralEventArgs> RecordPathUnaccessable;

        /// <summary>
        /// Raised on the UI thread with the checked bitmap and the boxes of contours that passed
        /// the size, area and schedule tests.
        /// </summary>
        public event EventHandler<MotionDetectedEventArgs> MotionDetected;

        /// <summary>
        /// Raised from CheckMotionDetection when recording is on, this check found no motion, and
        /// the stop time has passed.
        /// </summary>
        public event EventHandler RecordShouldBeStopped;

        public event EventHandler FirstFrameShown;

        /// <summary>
        /// Raised by ShowImage on the UI thread with the bitmap and its converted ImageSource; the
        /// engine's own motion handler is subscribed here too.
        /// </summary>
        public event EventHandler<ImageReadyEventArgs> ImageReady;
        #endregion

        public MediaEngine(CameraProperties cameraProperties)
        {
            _cameraProperties = cameraProperties;
            _graphicContext = Graphics.FromHwnd(new WindowInteropHelper(Application.Current.MainWindow).Handle);
            // Subscribed in the constructor, so the engine's motion handler is first in the
            // invocation list and runs before other ImageReady subscribers.
            ImageReady += MediaEngine_ImageReady;
        }

        #region Start/Stop Media Streaming
        public void InitMediaStream(bool soundMute, Const.QualityMode qualityMode)
        {
            // Cloud streaming is used only when a cloud type is set, a target URL exists, the
            // internet is reachable and the receiver answers; otherwise the decoder gets an empty
            // URL.
            string streamToUrl = _cameraProperties.CloudType != Const.CloudType.None && 
                                !string.IsNullOrEmpty(_cameraProperties.StreamToUrl) &&
                                 MediaUtils.IsConnectedToInternet() &&
                                 MediaUtils.IsMediaReceiverAvailable(_cameraProperties.StreamToUrl) ? _cameraProperties.StreamToUrl : string.Empty;
            // The remote receiver needs all of these: remote access allowed, a RemoteInput, the
            // bot flag, an internet connection and a reachable receiver. The result is recorded
            // per camera below.
            if (ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed == true &&
                !string.IsNullOrEmpty(_cameraProperties.RemoteInput) &&
                Const.IS_BOT_ENABLED &&
                MediaUtils.IsConnectedToInternet() &&
                MediaUtils.IsMediaReceiverAvailable(_cameraProperties.RemoteInput))
            {
                RemoteReceiverUrl = _cameraProperties.RemoteInput;
            }
            else
            {
                RemoteReceiverUrl = string.Empty;
            }
            bool isRemoteReceiverAvailable = !string.IsNullOrEmpty(RemoteReceiverUrl);
            // Indexer assignment would cover both cases; either way the entry holds this start's
            // answer for CheckRemoteViewSettings.
            if (dictionaryIsRemoteReceiverAvailable.ContainsKey(_cameraProperties.Id))
            {
                dictionaryIsRemoteReceiverAvailable[_cameraProperties.Id] = isRemoteReceiverAvailable;
            }
            else
            {
                dictionaryIsRemoteReceiverAvailable.Add(_cameraProperties.Id, isRemoteReceiverAvailable);
            }
            if (_cameraProperties.StreamMode == Const.StreamMode.MJPEG)
            {
                //---Check if this video is already displayed
                _mediaStreamDecoder = MJPEGProcessor.MjpegDecoder.GetInstance(_cameraProperties.Id,
                                                                 _cameraProperties.PathWithAuth,
                                                                 _cameraProperties.AuthLogin,
                                                                 _cameraProperties.AuthPassword,
                                                                 _cameraProperties.AuthorizationScheme == Const.AuthorizationScheme.NTLM,
                                                                 streamToUrl,
                                                                 _cameraProperties.IsFisheye,
                                                                 RemoteReceiverUrl);
                // Set after the decoder is assigned, so the IsSoundMute setter sees the new
                // decoder, which for MJPEG is not an RtspDecoder.
                IsSoundMute = true; //MJPEG does not have sound now
            }
            else if (_cameraProperties.StreamMode == Const.StreamMode.RTSP || _cameraProperties.StreamMode == Const.StreamMode.ONVIF)
            {
                //---Check if this video is already displayed
                // An ONVIF camera's Path is its ONVIF address: its RTSP URI is asked from the device.
                _mediaStreamDecoder = RtspDecoder.GetInstance(_cameraProperties.Id,
                                                                 _cameraProperties.StreamMode == Const.StreamMode.ONVIF ? GetOnvifMediaUri() : _cameraProperties.PathWithAuth,
                                                                 _cameraProperties.ProfileName,
                                                                 _cameraProperties.AuthLogin,
                                                                 _cameraProperties.AuthPassword,
                                                                 _cameraProperties.TransportProtocol == Const.TransportProtocol.TCP,
                                                                 _cameraProperties.AudioTracksCounter > 0 && MediaUtils.IsAudioDeviceAvailable,
                                                                 streamToUrl,
                                                                 ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled,
                                                                 _cameraProperties.IsFisheye,
                                                                 RemoteReceiverUrl);
                // Muted if the caller asked for it, the camera has no audio tracks, or no audio
                // device exists, so sound is never unmuted without a track and a device.
                IsSoundMute = soundMute || _cameraProperties.AudioTracksCounter == 0 || MediaUtils.IsAudioDeviceAvailable == false;
            }
            else if (_cameraProperties.StreamMode == Const.StreamMode.CustomHD)
            {
                // CustomHD feeds the decoder from AuxValue_Auth instead of the camera path.
                _mediaStreamDecoder = RtspDecoder.GetInstance(_cameraProperties.Id,
                                                                 _cameraProperties.AuxValue_Auth,
                                                                 _cameraProperties.ProfileName,
                                                                 _cameraProperties.AuthLogin,
                                                                 _cameraProperties.AuthPassword,
                                                                 _cameraProperties.TransportProtocol == Const.TransportProtocol.TCP,
                                                                 _cameraProperties.AudioTracksCounter > 0 && MediaUtils.IsAudioDeviceAvailable,
                                                                 streamToUrl,
                                                                 ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled,
                                                                 _cameraProperties.IsFisheye,
                                                                 RemoteReceiverUrl);
                IsSoundMute = soundMute || _cameraProperties.AudioTracksCounter == 0 || MediaUtils.IsAudioDeviceAvailable == false;
            }
            else if (_cameraProperties.StreamMode == Const.StreamMode.WebCam)
            {
                // A webcam gets sound only when a sound source is named and an audio device
                // exists; the same two conditions decide the mute below.
                _mediaStreamDecoder = WebcamDecoder.GetInstance(_cameraProperties.Id,
                                                               _cameraProperties.Path,
                                                               !string.IsNullOrEmpty(_cameraProperties.SoundSource) && MediaUtils.IsAudioDeviceAvailable,
                                                               streamToUrl,
                                                               ParentWindow.DynamicAdvancedSettings.IsVideoConversionEnabled,
                                                               _cameraProperties.IsFisheye,
                                                               RemoteReceiverUrl,
                                                               _cameraProperties.SoundSource);
                IsSoundMute = soundMute || string.IsNullOrEmpty(_cameraProperties.SoundSource) || !MediaUtils.IsAudioDeviceAvailable;
            }

            #region Set regular quality parameters
            // Frame rate, bit rate and viewing quality level go to the decoder before its events
            // are wired and before StartMediaStream is called.
            _mediaStreamDecoder.SetQualityParams(_cameraProperties.RecordingFrameRate,
                                             _cameraProperties.RecordingBitRate,
                                             _cameraProperties.ViewingQualityLevel);
            #endregion

            #region Add event handlers
            // Each call adds these handlers to the decoder returned above, and UnbindMediaDecoder
            // removes them through ClearEventHandlers.
            _mediaStreamDecoder.FrameReady += MediaStreamDecoder_FrameReady;
            _mediaStreamDecoder.ChangeTransportRequested += MediaDecoder_ChangeTransportRequested;
            _mediaStreamDecoder.Error += MediaStreamDecoder_Error;
            #endregion

            // Read by MediaShownPriority every time a frame is queued, so it can change while the
            // stream runs.
            QualityMode = qualityMode;
        }

        /// <summary>
        /// The RTSP URI of an ONVIF camera's profile, with the camera's login; asked on a pool
        /// thread, so the device's answer does not wait for the UI thread.
        /// </summary>
        private string GetOnvifMediaUri()
        {
            var onvifEngine = new OnvifEngine(_cameraProperties.Path, _cameraProperties.AuthLogin, _cameraProperties.AuthPassword, _cameraProperties.ProfileName);
            // Blocks the calling thread until the device answers; a null answer is passed to the
            // decoder as the stream URL.
            string mediaUri = Task.Run(() => onvifEngine.GetMediaUri()).Result;
            // Login and password are applied only when the device returned a URI.
            return mediaUri == null ? null : OnvifEngine.ApplyUrlPassword(mediaUri, _cameraProperties.AuthLogin, _cameraProperties.AuthPassword);
        }

        private void AddEventHandlersToPipeRecorder(PipedVideoRecorder pipedVideoRecorder)
        {
            try
            {
                // Called from the start worker thread, so the subscription is queued to the UI
                // dispatcher at Background priority and is skipped when the application is gone.
                if (Application.Current == null)
                {
                    return;
                }
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    (Action)(() =>
                    {
                        // Checked again inside the queued action, because the main window can be
                        // gone by the time it runs.
                        if (pipedVideoRecorder != null && ParentWindow != null)
                        {
                            pipedVideoRecorder.VideoClosed += ParentWindow.Recorder_VideoClosed;
                        }
                    }));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void MediaStreamDecoder_FrameReady(object sender, MediaStreamProcessor.Utils.FrameReceivedEventArgs e)
        {
            // Runs on the decoder's thread. Frames are dropped once the application has closed,
            // the stream is inactive, or the engine is stopping.
            MediaStreamDecoder decoder = (MediaStreamDecoder)sender;
            if (System.Windows.Application.Current == null || !decoder.IsStreamActive)
            {
                return;
            }
            try
            {
                if (_isStopping)
                    return;

                if (e.Frame != null)
                {
                    // Read here, before queuing, and passed to ShowImage so it knows whether this
                    // frame should take the first-frame path.
                    bool firstFrameAlreadyShown = IsFirstFrameShown;
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(MediaShownPriority,
                        (Action)(() =>
                        {
                            // Checked again on the UI thread, because UnbindMediaDecoder may run
                            // between queuing and execution.
                            if (!_isStopping)
                            {
                                #region This stuff is executed on main GUI thread
                                ShowImage(e.Frame, firstFrameAlreadyShown);
                                if (ImageSourceChanged != null)
                                {
                                    ImageSourceChanged.Invoke(null, EventArgs.Empty);
                                }
                                #endregion
                            }
                        }));
                }
                else
                {
                    // A null frame means broken video; it is queued at Normal priority whatever
                    // the quality mode.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            ShowVideoBroken();
                            if (ImageSourceChanged != null)
                            {
                                ImageSourceChanged.Invoke(null, EventArgs.Empty);
                            }
                        }));
                }
            }
            catch (Exception)
            {
            }
        }

        public void StartMediaStream()
        {
            // Without a URL there is nothing to start; StreamError tears down and arms the retry
            // timer, so the start is attempted again on the next tick.
            if (string.IsNullOrEmpty(_mediaStreamDecoder.MediaUrl))
            {
                StreamError("_mediaStreamDecoder.IsStreamActive: " + _mediaStreamDecoder.IsStreamActive.ToString());
                return;
            }
            // Returns without error or retry when there is no MainWindow.
            if (ParentWindow == null)
            {
                return;
            }
            try
            {
                // The worker is created when none exists; completion or StreamError sets the field
                // back to null, so each start normally gets a fresh worker.
                if (_bgWorkerMediaStream == null)
                {
                    _bgWorkerMediaStream = new BackgroundWorker();
                    _bgWorkerMediaStream.WorkerSupportsCancellation = true;
                    _bgWorkerMediaStream.DoWork += new DoWorkEventHandler(bgWorker_DoMediaStreamWork);
                    _bgWorkerMediaStream.RunWorkerCompleted += _bgWorkerMediaStream_RunWorkerCompleted;
                }
                if (!_bgWorkerMediaStream.IsBusy)
                {
                    _bgWorkerMediaStream.RunWorkerAsync();
                }
                else
                {
                    // A second start while the worker is still busy is turned into a StreamError,
                    // which cancels and drops that worker and arms the retry timer.
                    throw new Exception("Media stream is busy");
                }
            }
            catch (Exception exception)
            {
                StreamError(exception.StackTrace);
                Logger.Error(exception);
            }
        }

        private void bgWorker_DoMediaStreamWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Cleared first, so the next shown frame takes the first-frame path and motion
                // detection waits for it.
                IsFirstFrameShown = false;
                // A stream that is already active keeps its pipes; no new pipes are built.
                if (_mediaStreamDecoder.IsStreamActive)
                {
                    return;
                }

                #region Init Pipes
                PipedFramesHandler pipedFrames = new PipedFramesHandler(_cameraProperties.Id);
                pipedFrames.StartListener();

                // The recorder keeps a pre-motion buffer of RecordingBeforeMotionDuration only in
                // MotionDetection mode, as the third argument shows.
                PipedVideoRecorder pipedVideoRecorder = new PipedVideoRecorder(_cameraProperties.Id, _cameraProperties.RecordingBeforeMotionDuration, _cameraProperties.RecordingMode == Const.RecordingMode.MotionDetection);
                AddEventHandlersToPipeRecorder(pipedVideoRecorder);
                pipedVideoRecorder.StartListener();

                PipedSoundPlayer pipedSound = null;
                // A sound pipe exists only for non-MJPEG cameras with audio tracks and an audio
                // device, and the wait loop below checks it only then.
                if (_cameraProperties.StreamMode != Const.StreamMode.MJPEG && _cameraProperties.AudioTracksCounter > 0 && MediaUtils.IsAudioDeviceAvailable)
                {
                    // A saved volume of -1 means none is saved, so the default is used; the
                    // percentage becomes a fraction, so 80 gives 0.8.
                    float soundVolume = (Properties.Settings.Default.SoundVolume != -1 ? Properties.Settings.Default.SoundVolume : Const.SOUND_DEFAULT_VOLUME) / 100f;
                    pipedSound = new PipedSoundPlayer(_cameraProperties.Id, soundVolume, IsSoundMute);
                    pipedSound.StartListener();
                }

                // Polls once a second until every created pipe has left NonExistent. The timeout
                // is checked before each sleep, so the wait can run about a second past
                // PIPE_WAITING_TIMEOUT milliseconds.
                DateTime waitStart = DateTime.Now;
                bool isAllPipesReady = true;
                while (pipedFrames.State == PipedFramesHandler.PipeState.NonExistent ||
                     (pipedSound != null && pipedSound.State == PipedSoundPlayer.PipeState.NonExistent) ||
                     pipedVideoRecorder.State == PipedVideoRecorder.PipeState.NonExistent)
                {
                    if ((DateTime.Now - waitStart).TotalMilliseconds > Const.PIPE_WAITING_TIMEOUT)
                    {
                        isAllPipesReady = false;
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                #endregion

                #region Start stream delivery
                if (isAllPipesReady)
                {
                    // The pipes must be attached before ParseStream, which delivers into them.
                    _mediaStreamDecoder.SetPipes(pipedFrames, pipedSound, pipedVideoRecorder);
                    _mediaStreamDecoder.ParseStream();
                }
                else
                {
                    throw new Exception("unable to connect pipes");
                }
                #endregion
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
                // The exception is stored as the worker's Result, not rethrown, so
                // RunWorkerCompleted finds it in e.Result rather than e.Error.
                e.Result = exception;
            }
        }

        private void _bgWorkerMediaStream_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A failed start becomes a StreamError, which also arms the retry timer.
                if (e.Result is Exception)
                {
                    StreamError("e.Result: " + e.Result?.ToString());
                }
                // Dropping the reference lets StartMediaStream build a new worker and stops
                // DispatcherTimer_Tick from treating the start as in progress.
                _bgWorkerMediaStream = null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        #endregion

        #region Dispatcher Timer
        private void StartTryoutTimer()
        {
            // Any running timer is stopped first, so only one retry timer ticks at a time.
            StopTryoutTimer();
            try
            {
                _tryoutDispatcher = new DispatcherTimer();
                _tryoutDispatcher.Tick += DispatcherTimer_Tick;
                // The TimeSpan(hours, minutes, seconds) form makes CONNECTION_TRYOUT_DELAY a count
                // of seconds.
                _tryoutDispatcher.Interval = new TimeSpan(0, 0, Const.CONNECTION_TRYOUT_DELAY);
                // The timer keeps ticking after a successful reconnect; each tick just finds the
                // connection present and returns.
                _tryoutDispatcher.Start();
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        private void StopTryoutTimer()
        {
            try
            {
                if (_tryoutDispatcher != null && _tryoutDispatcher.IsEnabled)
                {
                    _tryoutDispatcher.Stop();
                    _tryoutDispatcher.IsEnabled = false;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            bool isConnectionPresent = false;
            // The connection counts as present while a start worker exists, or a frame was shown
            // within NetConnectionTimeout milliseconds. For example, with a 10000 ms timeout and
            // the last frame 4 s ago, the tick returns.
            if (_bgWorkerMediaStream != null || (DateTime.Now - _lastTimeFrameShown).TotalMilliseconds <= MediaStreamProcessor.Utils.NetConnectionTimeout)
            {
                isConnectionPresent = true;
            }
            else if (_mediaStreamDecoder != null && _mediaStreamDecoder.IsStreamActive)
            {
                isConnectionPresent = true;
            }
            if (isConnectionPresent)
                return;

            // Broken video is reported and the progress ring shown before the new start, so the
            // view reflects the reconnect.
            ShowVideoBroken();
            ShowProgressRing();

            try
            {
                if (_isStopping == false)
                {
                    StartMediaStream();
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }
        #endregion

        #region Events
        private void ShowVideoBroken()
        {
            // Clearing the flag pauses motion detection, which needs IsFirstFrameShown, and makes
            // the next frame take the first-frame path again.
            IsFirstFrameShown = false;
            if (VideoBroken != null)
            {
                VideoBroken.Invoke(this, EventArgs.Empty);
            }
        }

        private void ShowVideoStarted()
        {
            if (VideoStarted != null)
            {
                VideoStarted.Invoke(this, EventArgs.Empty);
            }
        }

        private void ShowProgressRing()
        {
            if (ConnectionInProgress != null)
            {
                ConnectionInProgress.Invoke(this, EventArgs.Empty);
            }
        }

        private async void ShowImage(System.Drawing.Bitmap bitmap, bool isFirstFrameAlreadyShown)
        {
            try
            {
                // Nothing is converted or shown when ImageReady has no subscribers; the
                // constructor's own subscription normally keeps it non-null.
                if (!_isStopping && bitmap != null && ImageReady != null)
                {
                    // The await resumes on the dispatcher thread, so the steps after it still run
                    // on the UI thread.
                    ImageSource img = await MediaUtils.BitmapToBitmapSourceAsync(bitmap);
                    if (img != null)
                    {
                        // First-frame work: set the flag, which raises FirstFrameShown, report the
                        // start, then run three settings checks on pool threads that may change
                        // and save the camera's properties.
                        if (!isFirstFrameAlreadyShown)
                        {
                            IsFirstFrameShown = true;
                            ShowVideoStarted();
                            Task.Run(() =>
                            {
                                CheckUdpSettings();
                            });
                            Task.Run(() =>
                            {
                                CheckAudioSettings();
                            });
                            Task.Run(() =>
                            {
                                CheckRemoteViewSettings();
                            });
                        }
                        // Motion detection runs inside this call through the engine's own handler;
                        // recording rotation follows, and the timestamp the retry tick reads is
                        // set last.
                        ImageReady(this, new ImageReadyEventArgs(bitmap, img));
                        CheckVideoRecording();
                        _lastTimeFrameShown = DateTime.Now;
                    }
                }
            }
            catch (Exception exception)
            {
                StreamError("Exception: " + exception.StackTrace);
                Logger.Error(exception);
            }
        }

        private void MediaDecoder_ChangeTransportRequested(object sender, EventArgs e)
        {
            // Only a new RTSP camera switches protocol: one that has not shown a frame in this
            // session and was never connected before.
            if (_isFirstFrameShown == false && !MediaUtils.WasCameraEverConnected(_cameraProperties.Id) && _mediaStreamDecoder is RtspDecoder)
            {
                //We should try to change transport protocol if camera was new (was not connected yet)
                if (_cameraProperties.TransportProtocol == Const.TransportProtocol.UDP)
                {
                    _cameraProperties.TransportProtocol = Const.TransportProtocol.TCP;
                }
                else
                {
                    _cameraProperties.TransportProtocol = Const.TransportProtocol.UDP;
                }
                // The decoder already received the old protocol as an argument; the saved value is
                // used by the next InitMediaStream.
                _cameraProperties.Save();
            }
        }

        private void CheckUdpSettings()
        {
            // Runs once per first frame on a pool thread; when UDP is configured and the decoder
            // reports IsUdpOnlyTransport, TCP is saved.
            if ((_mediaStreamDecoder is RtspDecoder) && 
                       _cameraProperties.TransportProtocol == Const.TransportProtocol.UDP &&
                        _mediaStreamDecoder.IsUdpOnlyTransport)
            {
                _cameraProperties.TransportProtocol = Const.TransportProtocol.TCP;
                _cameraProperties.Save();
            }
        }

        private void CheckAudioSettings()
        {
            // When FFmpeg has checked the sound and found it not enabled, the track count is saved
            // as 0, so later starts mute and build no sound pipe.
            if ((_mediaStreamDecoder is RtspDecoder) &&
                _cameraProperties.AudioTracksCounter > 0 &&
                MediaUtils.IsAudioDeviceAvailable &&
                !_mediaStreamDecoder.IsSoundEnabled &&
                _mediaStreamDecoder.IsSoundCheckedByFFmpeg)
            {
                _cameraProperties.AudioTracksCounter = 0;
                _cameraProperties.Save();
            }

        }

        private void CheckRemoteViewSettings()
        {
            // When the decoder reports remote view blocked while a receiver was recorded as
            // available for this camera, the remote input and outputs are cleared and saved.
            if (_mediaStreamDecoder.IsRemoteViewBlocked && 
                dictionaryIsRemoteReceiverAvailable.ContainsKey(_cameraProperties.Id) &&
                dictionaryIsRemoteReceiverAvailable[_cameraProperties.Id] &&
                _cameraProperties.RemoteInput != null)
            {
                _cameraProperties.RemoteInput = null;
                _cameraProperties.RemoteOutputs.Clear();
                _cameraProperties.Save();
            }
        }

        private void MediaStreamDecoder_Error(object sender, ErrorEventArgs e)
        {
            // Decoder errors arrive off the UI thread; they are queued to it and ignored once
            // stopping has begun.
            if (_isStopping == false && Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    (Action)(() =>
                    {
                        StreamError("MediaStreamDecoder_Error");
                    }));
            }
        }

        private void StreamError(string sourceMessage)
        {
            if (_isStopping)
                return;
            try
            {
                // Decoding is destroyed before the broken-video report, so no further frames
                // arrive for the old session.
                if (_mediaStreamDecoder != null)
                {
                    _mediaStreamDecoder.DestroyStreamDecoding("StreamError: " + sourceMessage);
                }

                ShowVideoBroken();
                if (_bgWorkerMediaStream != null)
                {
                    try
                    {
                        // CancelAsync only raises the worker's cancellation request; the reference
                        // is dropped either way so a new start can build a fresh worker.
                        if (_bgWorkerMediaStream.IsBusy)
                        {
                            _bgWorkerMediaStream.CancelAsync();
                        }
                    }
                    catch { }
                    _bgWorkerMediaStream = null;
                }
                if (_isStopping == false)
                {
                    // The retry timer is what brings the stream back after any error path.
                    StartTryoutTimer();
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }
        #endregion

        #region Video Recording
        public bool StartNewRecord()
        {
            // A missing or unresolved folder raises RecordPathUnaccessable with that folder, which
            // may be null, sets IsRecordUnaccessable and returns false without starting a file.
            DirectoryInfo dirInfo = MediaUtils.GetVideoRecordingPath(_cameraProperties);
            if (dirInfo == null || !dirInfo.Exists)
            {
                if (RecordPathUnaccessable != null)
                {
                    RecordPathUnaccessable.Invoke(this, new GeneralEventArgs(dirInfo));
                }
                IsRecordUnaccessable = true;
                return false;
            }
            // When the resolved folder differs from the stored one, it replaces it, the archive
            // login and password are reset to empty, and the main window's property cache is
            // refreshed.
            if (dirInfo.FullName != _cameraProperties.ArchivePath)
            {
                _cameraProperties.ArchivePath = dirInfo.FullName;
                _cameraProperties.ArchiveLogin = "";
                _cameraProperties.ArchivePassword = "";
                _cameraProperties.Save();
                ParentWindow.UpdateCamerasPropertiesCache();
            }
            DateTime bufferStart = DateTime.Now;
            // In motion mode the record is dated from the start of the recorder's buffer, so the
            // footage kept before the motion belongs to this file and its name.
            if (_cameraProperties.RecordingMode == Const.RecordingMode.MotionDetection)
            {
                bufferStart = _mediaStreamDecoder.PipedRecorder.GetBufferStartTime();
            }
            // The temporary file's name carries the camera Id and start time, which
            // ProcessVideoFile_InTempFolder later parses back out.
            string tempMediaFilePath = MediaUtils.GetTempMediaFilePath_FFmpeg(_cameraProperties.Id, bufferStart);
            _mediaStreamDecoder.PipedRecorder.StartRecording(tempMediaFilePath, _cameraProperties.RecordingMode == Const.RecordingMode.MotionDetection);
            // CheckVideoRecording measures the record's length from this time.
            VideoRecordStartTime = bufferStart;
            Logger.DebugOut("VideoRecordStartTime: " + VideoRecordStartTime.ToLongTimeString());
            IsVideoRecordOn = true;
            return true;
        }

        /// <summary>
        /// Shared by all engines: temporary files handed to a copy or encode. Entries are added in
        /// ProcessVideoFile_InTempFolder and not removed in this class, so a queued path is skipped
        /// by later calls in the same process.
        /// </summary>
        private static IList<string> _listCopyOrEncodingInProgress = new List<string>();
        #region Video post processing
        public static int ProcessVideoFile_InTempFolder(string filePath, bool deleteOldFiles, bool encodeTs, int encoderProcessesCounter, bool videoConversionEnabled)
        {
            try
            {
                // Parts parsed from the file name: index 0 is the camera Id and index 3 the
                // archive file's base name. A name that does not parse leaves the file untouched.
                object[] args = MediaUtils.GetTempMediaFilePathParts(new FileInfo(filePath).Name);
                if (args == null)
                {
                    return encoderProcessesCounter;
                }
                long cameraId = (long)args[0];
                CameraProperties cameraProperties = CameraProperties.GetInstance(cameraId, true);
                // Temporary files of a camera that no longer loads are deleted only when
                // deleteOldFiles is set.
                if (cameraProperties == null)
                {
                    if (deleteOldFiles)
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception);
                        }
                    }
                    return encoderProcessesCounter;
                }
                DirectoryInfo dirInfo = MediaUtils.GetVideoRecordingPath(cameraProperties);
                if (dirInfo == null)
                {
                    return encoderProcessesCounter;
                }
                string convertedFilePath = dirInfo.FullName + System.IO.Path.DirectorySeparatorChar + (string)args[3] + Const.VIDEO_ARCHIVE_FILE_EXTENSION;
                #region Boolean flags
                bool isConvertedFileExist = new FileInfo(convertedFilePath).Exists;
                bool isSourceFileExist = new FileInfo(filePath).Exists;
                bool isSourceFileInQueue = _listCopyOrEncodingInProgress.Contains(filePath);
                bool isSourceFileClosed = new FileInfo(filePath + ".txt").Exists;
                #endregion

                // This empty-archive case must be tested before the next branch, or an empty
                // output would count as finished and its source would be deleted.
                if (isConvertedFileExist && isSourceFileClosed && (new FileInfo(convertedFilePath).Length == 0))
                {
                    //Last time when encoding started, some exception was occured, probably because I/O error while writing to file
                    try
                    {
                        File.Delete(convertedFilePath);
                        File.Delete(filePath + ".txt");
                        FFprobeChecker ffprobe = new FFprobeChecker();
                        StreamInfo info = ffprobe.GetVideoInfo(filePath);
                        // A source probed at one second or less, or not probed at all, is deleted
                        // too; a longer source stays for a later pass.
                        if (info == null || info.DurationMinusStart.TotalSeconds <= 1)
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception);
                    }
                    return encoderProcessesCounter;
                }
                // Archive written and source closed: the leftovers are removed when allowed,
                // including the copy with RTSP_CALM_DOWN_FILE_EXTENSION beside the archive file.
                if (isConvertedFileExist && isSourceFileClosed)
                {
                    if (isSourceFileExist && deleteOldFiles)
                    {
                        try
                        {
                            File.Delete(filePath);
                            File.Delete(filePath + ".txt");
                            string sourceRtspFilePath = convertedFilePath.Replace(Const.VIDEO_ARCHIVE_FILE_EXTENSION, Const.RTSP_CALM_DOWN_FILE_EXTENSION);
                            File.Delete(sourceRtspFilePath);
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception);
                        }
                    }
                    return encoderProcessesCounter;
                }
                // Source closed but no archive file: the source is only removed, never converted.
                if (isSourceFileExist && isSourceFileClosed)
                {
                    if (deleteOldFiles)
                    {
                        try
                        {
                            File.Delete(filePath);
                            File.Delete(filePath + ".txt");
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception);
                        }
                    }
                    return encoderProcessesCounter;
                }
                if (isSourceFileInQueue)
                {
                    return encoderProcessesCounter;
                }
                if (isConvertedFileExist && isSourceFileExist && !isSourceFileClosed && !isSourceFileInQueue)
                {
                    //It is strange situation, when Converted record as ready but Source file is existing
                    try
                    {
                        File.Delete(convertedFilePath);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception);
                    }
                    return encoderProcessesCounter;
                }
                // Only an open source with no archive file and not already queued is converted.
                if (isSourceFileExist && !isConvertedFileExist && !isSourceFileClosed && !isSourceFileInQueue)
                {
                    //Converted video will appear shortly
                    try
                    {
                        if (videoConversionEnabled)
                        {
                            string sourceRtspFilePath = convertedFilePath.Replace(Const.VIDEO_ARCHIVE_FILE_EXTENSION, Const.RTSP_CALM_DOWN_FILE_EXTENSION);
                            // With conversion on, the source is first copied beside the archive
                            // file, once, under the RTSP extension.
                            if (!new FileInfo(sourceRtspFilePath).Exists)
                            {
                                Utils.CopyVideo(filePath, sourceRtspFilePath);
                            }
                            if (encodeTs)
                            {
                                try
                                {
                                    // The counter is raised to the number of running processes
                                    // whose name contains the encoder name, never lowered.
                                    Process[] ffmpegProcesses = Process.GetProcesses().Where(p => p.ProcessName.Contains(Constants.FFMPEG_ENCODER_NAME)).ToArray();
                                    if (encoderProcessesCounter < ffmpegProcesses.Count())
                                    {
                                        encoderProcessesCounter = ffmpegProcesses.Count();
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Logger.Error(exception);
                                }
                                // Encoding is allowed while fewer than ProcessorCount - 1 encoders
                                // run, and always when none do. With 8 cores, a counter of 6
                                // encodes and 7 skips; on one core, only 0 encodes.
                                if (encoderProcessesCounter == 0 || encoderProcessesCounter < Environment.ProcessorCount - 1)
                                {
                                    #region Rotate
                                    // The default filter keeps the picture size. Rotation is built
                                    // from clockwise quarter turns (transpose=1) with an optional
                                    // horizontal flip first, and an angle other than 0, 90, 180 or
                                    // 270 keeps the default.
                                    string transposeString = "scale=iw:ih";
                                    switch ((int)cameraProperties.RotateAngle)
                                    {
                                        case 0:
                                            if (cameraProperties.IsReflect)
                                            {
                                                transposeString = "hflip";
                                            }
                                            break;
                                        case 90:
                                            transposeString = cameraProperties.IsReflect ? "hflip, " : " ";
                                            transposeString += "transpose=1";
                                            break;
                                        case 180:
                                            transposeString = cameraProperties.IsReflect ? "hflip, " : " ";
                                            transposeString += "transpose=1,transpose=1";
                                            break;
                                        case 270:
                                            transposeString = cameraProperties.IsReflect ? "hflip, " : " ";
                                            transposeString += "transpose=1,transpose=1,transpose=1";
                                            break;
                                    }
                                    #endregion
                                    // Quality value by bit rate: the high constant gives 3, the
                                    // low constant 10, anything under the default 7, and the
                                    // default or above 5.
                                    int crf = cameraProperties.RecordingBitRate == Constants.RECORDING_BITRATE_HIGH ? 3 :
                                                    cameraProperties.RecordingBitRate == Constants.RECORDING_BITRATE_LOW ? 10 :
                                                        cameraProperties.RecordingBitRate < Constants.RECORDING_BITRATE_DEFAULT ? 7 : 5;
                                    Utils.EncodeVideo(filePath, convertedFilePath, cameraProperties.RecordingBitRate, cameraProperties.RecordingFrameRate, transposeString, crf);
                                    _listCopyOrEncodingInProgress.Add(filePath);
                                    // Counted here, so later files in the same pass see this
                                    // encoder before its process shows up.
                                    encoderProcessesCounter++;
                                }
                            }
                        }
                        else
                        {
                            // Without conversion the file is copied straight to the archive path;
                            // the last argument is true only for MJPEG cameras.
                            Utils.CopyVideo_FFmpeg(filePath, convertedFilePath, cameraProperties.StreamMode == Const.StreamMode.MJPEG /*ConvertToTS*/);
                            _listCopyOrEncodingInProgress.Add(filePath);
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
            return encoderProcessesCounter;
        }
        #endregion

        private async void CheckVideoRecording()
        {
            // Called after every shown frame, and does nothing unless a record is running.
            if (!IsVideoRecordOn)
                return;

            // Cleared before the awaits, so frames shown while rotation runs return at the first
            // check instead of starting a second rotation.
            IsVideoRecordOn = false;
            TimeSpan recordedTime = DateTime.Now - VideoRecordStartTime;
            // A record whose folder was unreachable leaves the flag cleared, so rotation checks
            // stop until StartNewRecord succeeds.
            if (IsRecordUnaccessable)
            {
                return;
            }
            // Rotates once the record is longer than the setting: with 600000 ms, a record started
            // at 12:00:00 rotates on the first frame after 12:10:00.
            if (recordedTime.TotalMilliseconds > ParentWindow.DynamicAdvancedSettings.VideoRecordDurationMilliSeconds)
            {
                // Finishing and cleanup run on pool threads and are awaited in order;
                // StartNewRecord then runs back on the UI thread.
                await Task.Run(() =>
                {
                    FinishRecording();
                });
                await Task.Run(() =>
                {
                    RemoveOldRecords();
                });
                StartNewRecord();
            }
            else
            {
                // Not yet due, so the flag is restored and the next frame checks again.
                IsVideoRecordOn = true;
            }
        }

        public void FinishRecording()
        {
            try
            {
                IsVideoRecordOn = false;
                // The recorder is stopped only when it reports a video being recorded, so calling
                // this with no record running only clears the flag.
                if (_cameraProperties != null && _mediaStreamDecoder != null && _mediaStreamDecoder.PipedRecorder != null && _mediaStreamDecoder.PipedRecorder.IsVideoRecorded)
                {
                    Logger.DebugOut("FinishRecording() for camera ID: " + _cameraProperties.Id.ToString());
                    _mediaStreamDecoder.PipedRecorder.StopRecording();
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        #region Remove old videorecords
        public void RemoveOldRecords()
        {
            try
            {
                // Unlimited archives are never cleaned.
                if (_cameraProperties.ArchiveSize != Const.ARCHIVE_SIZE_UNLIMITED)
                {
                    if (_backworkerOldRecordsCleaner == null)
                    {
                        _backworkerOldRecordsCleaner = new BackgroundWorker();
                        _backworkerOldRecordsCleaner.DoWork += _backworkerOldRecordsCleaner_DoWork;
                    }
                    // Skipped while a clean is running or once stopping; UnbindMediaDecoder sets
                    // the stop flag before calling this, so that call starts no clean.
                    if (!_isStopping && !_backworkerOldRecordsCleaner.IsBusy)
                    {
                        // The folder and size are passed as an object[], and the DoWork handler
                        // unpacks them in this order.
                        _backworkerOldRecordsCleaner.RunWorkerAsync(new object[] { MediaUtils.GetVideoRecordingPath(_cameraProperties), _cameraProperties.ArchiveSize });
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        private void _backworkerOldRecordsCleaner_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                object[] args = (object[])e.Argument;
                DirectoryInfo dirInfo = ((DirectoryInfo)args[0]);
                int archiveSize = (int)args[1];
                if (archiveSize != Const.ARCHIVE_SIZE_UNLIMITED)
                {
                    //Remove by date
                    RemoveOldFiles(dirInfo, archiveSize);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        private void RemoveOldFiles(DirectoryInfo dirInfo, int archiveSize)
        {
            if (archiveSize == Const.ARCHIVE_SIZE_UNLIMITED)
            {
                return;
            }
            // ArchiveSize counts hours: with 24, the cutoff is this time yesterday.
            DateTime oldestAllowed = DateTime.Now.AddHours(-archiveSize);
            foreach (FileInfo fileInfo in dirInfo.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly).Where(s => Const.ALLOWED_MEDIA_EXTENSIONS.Contains(s.Extension)).OrderByDescending(f => f.LastWriteTime))
            {
                try
                {
                    // A record's start comes from its file name without the extension; its end is
                    // that start plus the current record length in minutes.
                    DateTime recordStart = MediaUtils.GetDateTimeFromFileName(fileInfo.Name.Replace(fileInfo.Extension, string.Empty));
                    double recordDuration = Const.VIDEO_RECORD_MIN_DURATION;
                    // The duration is read on the UI thread, and waited for before the comparison
                    // below.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(
                                        () =>
                                        {
                                            recordDuration = ParentWindow.DynamicAdvancedSettings.VideoRecordDurationMinutes;
                                        }
                                    ));
                    // For example, with the cutoff at 12:00 and 10-minute records, a file from
                    // 11:45 ends at 11:55 and is recycled, while one from 11:55 ends at 12:05 and
                    // is kept.
                    if (oldestAllowed >= recordStart.AddMinutes(recordDuration))
                    {
                        // Old files go to the recycle bin, not a permanent delete.
                        MediaUtils.MoveToRecycleBin(fileInfo.FullName);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                }
            }
        }

        /// <summary>
        /// This method should be called inside separate thread
        /// </summary>
        /// <param name="dirInfo"></param>
        /// <param name="archiveSize"></param>
        private void RemoveOverLimitFiles(DirectoryInfo dirInfo, int archiveSize)
        {
            // Keeps the newest recordings up to archiveSize hours of total duration and deletes
            // the rest; it returns at once for unlimited size or a missing folder.
            if (archiveSize == Const.ARCHIVE_SIZE_UNLIMITED || dirInfo == null || !dirInfo.Exists)
            {
                return;
            }
            double limit = new TimeSpan(archiveSize, 0, 0).TotalSeconds;
            double fullDuration = 0;
            bool isRemovingEnabled = false;
            // Names are sorted newest-first by descending name; every file after the one that
            // crosses the limit is deleted.
            foreach (FileInfo fileInfo in dirInfo.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly).Where(s => Const.ALLOWED_MEDIA_EXTENSIONS.Contains(s.Extension)).OrderByDescending(f => f.Name))
            { 
                try
                {
                    Record record = new Record(new FileInfo(fileInfo.FullName));
                    TimeSpan duration = record.DurationTimeSpan;
                    if (!isRemovingEnabled)
                    {
                        fullDuration += duration.TotalSeconds;
                        // The file whose duration pushes the total past the limit is deleted too.
                        // With a 3600 s limit and files of 1800, 1500 and 600 s, the totals are
                        // 1800, 3300 and 3900, so the third file and every one after it go.
                        isRemovingEnabled = limit < fullDuration;
                    }
                    #region Remove 
                    if (isRemovingEnabled)
                    {
                        try
                        {
                            // A permanent delete, unlike RemoveOldFiles, which uses the recycle
                            // bin.
                            fileInfo.Delete();
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception);
                        }
                    }
                    #endregion
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                }
            } 

        }
        #endregion
        #endregion

        #region Motion Detection
        private void MediaEngine_ImageReady(object sender, ImageReadyEventArgs e)
        {
            // Motion is checked only after the first frame was shown and while the stream is
            // active.
            if (IsFirstFrameShown)
            {
                CheckMotionDetection(e.Bitmap);
            }
        }

        /// <summary>
        /// Motion check: frames are turned to blurred grayscale, subtracted from a running average,
        /// thresholded at 25, dilated with a 13x13 cross (dilationSize 6 gives 2*6+1), and the
        /// outer contours become candidate motion boxes. The first frame only seeds the average and
        /// reports nothing.
        /// </summary>
        private async void CheckMotionDetection(System.Drawing.Bitmap currentBitmap)
        {
            // Runs on the UI thread through ImageReady. The awaits let it resume there, so later
            // frames can start their own checks before this one finishes.
            if (currentBitmap == null)
                return;

            try
            {
                // The work runs when motion recording is on or when contours are being shown.
                bool isMotionDetectionEnabled = _cameraProperties.RecordingMode == Const.RecordingMode.MotionDetection;
                bool isMotionDetected = false;
                if (isMotionDetectionEnabled || IsShowContours)
                {
                    try
                    {
                        // Throttled: with a 500 ms delay, a frame 300 ms after the last check is
                        // skipped. A skipped call still reaches the record-stop test below with no
                        // motion found.
                        if ((DateTime.Now - _lastTimeMotionCheck).TotalMilliseconds >= MotionDetectionCheckDelay)
                        {
                            _lastTimeMotionCheck = DateTime.Now;
                            if (_matAverageFrame == null)
                            {
                                // The first checked frame seeds the average in the same grayscale
                                // and blur as later frames; nothing is compared or reported for
                                // it.
                                _matAverageFrame = BitmapConverter.ToMat(currentBitmap);
                                Cv2.CvtColor(_matAverageFrame, _matAverageFrame, ColorConversionCodes.BGR2GRAY);
                                Cv2.GaussianBlur(_matAverageFrame, _matAverageFrame, new OpenCvSharp.Size(3, 3), 0, 0, BorderTypes.Default);
                            }
                            else
                            {
                                // The conversion runs on a pool thread, but .Result blocks the UI
                                // thread until it is done.
                                Mat mat = Task<Mat>.Factory.StartNew(() => BitmapConverter.ToMat(currentBitmap)).Result;
                                if (mat != null)
                                {
                                    try
                                    {
                                        // Left empty if the image work throws, so the loop below
                                        // sees no contours.
                                        Mat[] contours = new Mat[0];
                                        await Task.Run(() =>
                                        {
                                            Cv2.CvtColor(mat, mat, ColorConversionCodes.BGR2GRAY);
                                            Cv2.GaussianBlur(mat, mat, new OpenCvSharp.Size(3, 3), 0, 0, BorderTypes.Default);

                                            Mat dst = new Mat();
                                            // The absolute difference, so pixels that got
                                            // brighter count as well as those that got darker.
                                            Cv2.Absdiff(_matAverageFrame, mat, dst);

                                            Mat threshold = new Mat();
                                            Cv2.Threshold(dst, threshold, 25, 255, ThresholdTypes.Binary);

                                            Mat dilate = new Mat();
                                            var dilationType = MorphShapes.Cross;
                                            int dilationSize = 6;
                                            var element = Cv2.GetStructuringElement(dilationType,
                                                                                    new OpenCvSharp.Size(2 * dilationSize + 1, 2 * dilationSize + 1),
                                                                                    new OpenCvSharp.Point(dilationSize, dilationSize));
                                            Cv2.Dilate(threshold, dilate, element);

                                            Mat hierarchy = new Mat();
                                            Cv2.FindContours(dilate, out contours, hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                                            dst.Dispose(); threshold.Dispose(); dilate.Dispose(); element.Dispose(); hierarchy.Dispose();
                                        });
                                        // Sensitivity is a fraction of the frame's size: 0.1 on a
                                        // 640-wide frame needs a box at least 64 pixels wide or
                                        // 10% of the height tall, and 0 accepts every contour.
                                        float sensitivity = _cameraProperties.RecordingMotionSensitivity;
                                        if (IsTempSensitivity)
                                        {
                                            sensitivity = TempSensitivity;
                                        }
                                        IList<Polygon> motionAreasList = _cameraProperties.MotionAreasList;
                                        System.Windows.Size motionCanvasSize = _cameraProperties.MotionCanvasSize;
                                        if (IsTempMotionAreas)
                                        {
                                            motionAreasList = TempMotionAreasList;
                                            motionCanvasSize = TempMotionCanvasSize;
                                        }
                                        List<object[]> listContours = new List<object[]>();
                                        for (int i = 0; i < contours.Length; i++)
                                        {
                                            try
                                            {
                                                bool motionDetected = false;
                                                var rect = Cv2.BoundingRect(contours[i]);
                                                // A contour counts as motion when it is large enough
                                                // and, if areas are set, its box overlaps one of
                                                // them after scaling from bitmap pixels to the
                                                // canvas the areas were drawn on.
                                                if ((sensitivity == 0 ||
                                                     ((float)rect.Width / (float)_matAverageFrame.Width) >= sensitivity ||
                                                     ((float)rect.Height / (float)_matAverageFrame.Height) >= sensitivity) &&
                                                    (motionAreasList.Count == 0 || 
                                                     IsInMotionRegion(rect, motionAreasList, GetOriginalSizeMultiplier(new System.Windows.Size(currentBitmap.Width, currentBitmap.Height), motionCanvasSize))))
                                                {
                                                    isMotionDetected = true;
                                                    // Outside the recording schedule, a box still counts
                                                    // as motion for the record-stop test, but it is not
                                                    // flagged for the MotionDetected event.
                                                    bool scheduleAllowed = !_cameraProperties.IsRecordingScheduleSet || MediaUtils.IsDateTimeAllowed(_cameraProperties.RecordingSchedule, DateTime.Now);
                                                    bool remotelyNotifyAllowed = ParentWindow.IsRemoteAccessAllowed && _cameraProperties.IsNotifyRemotlyOnMotion && scheduleAllowed;
                                                    bool isSaveImageEvent = _cameraProperties.IsSaveImageOnMotion && scheduleAllowed;
                                                    motionDetected = scheduleAllowed;
                                                    // Motion contours with no consumer are dropped from
                                                    // the list: none are shown, no remote notice is
                                                    // allowed, and no image is saved.
                                                    if (!(IsShowContours || remotelyNotifyAllowed || isSaveImageEvent))
                                                    {
                                                        continue;
                                                    }
                                                }
                                                // Contours that did not count as motion are still
                                                // added, flagged false, so the contour display can
                                                // draw them.
                                                listContours.Add(new object[] { rect, motionDetected });
                                            }
                                            catch (Exception exception)
                                            {
                                                MediaUtils.DebugOut(exception);
                                            }
                                        }
                                        // The native contour mats are released once their boxes
                                        // are taken; only OpenCvSharp.Rect values stay in the
                                        // list.
                                        foreach (Mat contour in contours) contour.Dispose();
                                        // Nothing is raised for the first five seconds after the
                                        // first frame; while no frame is shown the stamp is
                                        // MaxValue and the difference is negative.
                                        if ((DateTime.Now - DateTimeFirstFrameShown).TotalSeconds >= 5)
                                        {
                                            if (isMotionDetected && MotionDetected != null)
                                            {
                                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(
                                                    () =>
                                                    {
                                                        // Only boxes flagged true become rectangles for the
                                                        // event, converted from OpenCvSharp.Rect to WPF
                                                        // Rect.
                                                        IList<System.Windows.Rect> rectList = new List<System.Windows.Rect>();
                                                        foreach (object[] arr in listContours)
                                                        {
                                                            bool motionDetected = (bool)arr[1];
                                                            if (motionDetected)
                                                            {
                                                                OpenCvSharp.Rect rect = (OpenCvSharp.Rect)arr[0];
                                                                rectList.Add(new System.Windows.Rect(rect.X, rect.Y, rect.Width, rect.Height));
                                                            }
                                                        }
                                                        MotionDetected.Invoke(this, new MotionDetectedEventArgs(currentBitmap, rectList));
                                                    }
                                                 ));
                                            }
                                            if (IsShowContours && ContoursAppeared != null)
                                            {
                                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(
                                                    () =>
                                                    {
                                                        // The whole list is sent, motion and non-motion
                                                        // boxes alike, with their flags.
                                                        ContoursAppeared.Invoke(this, new GeneralEventArgs(listContours));
                                                    }
                                                 ));
                                            }
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        Logger.Error(exception);
                                    }
                                    #region Calculate AverageFrame
                                    // An empty mask makes AccumulateWeighted update every pixel.
                                    using (Mat matEmpty = new Mat())
                                    {
                                        var task = Task.Run(() =>
                                        {
                                            // AccumulateWeighted needs a float destination, so the
                                            // average is widened, blended as 0.95 of itself plus
                                            // 0.05 of the frame, then narrowed back; a pixel at
                                            // 100 with a frame value of 200 becomes 105.
                                            _matAverageFrame.ConvertTo(_matAverageFrame, MatType.CV_32F);
                                            Cv2.AccumulateWeighted(mat, _matAverageFrame, 0.05, matEmpty);
                                            _matAverageFrame.ConvertTo(_matAverageFrame, MatType.CV_8UC1);
                                        });
                                        // Waited for synchronously, so the new frame is released
                                        // only after it has been blended into the average.
                                        task.Wait();
                                    }
                                    #endregion
                                    mat.Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception);
                    }
                    #region Stop record if movement is not detected
                    // Recording is stopped only when this call found no motion, the motion stop
                    // time has passed, and a record is running.
                    if (!isMotionDetected && System.DateTime.Now > _timeToStopMotionDetectedRecord && IsVideoRecordOn && RecordShouldBeStopped != null)
                    {
                        RecordShouldBeStopped.Invoke(this, EventArgs.Empty);
                    }
                    #endregion
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        public void SetTimeToStopMotionDetectedRecord(int recordDuration)
        {
            // The stop time only moves later: with it at 12:00:30, a call at 12:00:10 with 10
            // seconds gives 12:00:20 and changes nothing.
            DateTime newDate = DateTime.Now.AddSeconds(recordDuration);
            if (newDate > _timeToStopMotionDetectedRecord)
            {
                _timeToStopMotionDetectedRecord = newDate;
            }
        }

        private bool IsInMotionRegion(OpenCvSharp.Rect checkRect, IList<Polygon> motionAreasList, double multiplier)
        {
            // Each coordinate is scaled and rounded separately: with a 0.5 multiplier, (100, 60,
            // 40, 30) becomes (50, 30, 20, 15).
            OpenCvSharp.Rect rectResized = new OpenCvSharp.Rect((int)Math.Round(checkRect.X * multiplier), (int)Math.Round(checkRect.Y * multiplier), (int)Math.Round(checkRect.Width * multiplier), (int)Math.Round(checkRect.Height * multiplier));
            return IsInMotionRegion(rectResized, motionAreasList);
        }

        private bool IsInMotionRegion(OpenCvSharp.Rect checkRect, IList<Polygon> motionAreasList)
        {
            // No areas means the whole frame counts.
            if (motionAreasList == null || motionAreasList.Count == 0)
            {
                return true;
            }
            // Built on the calling thread from the cache, then only read inside the task.
            Region[] regionsMotionDetection = GetMotionAreas(motionAreasList);
            var task = Task<bool>.Factory.StartNew(() =>
            {
                try
                {
                    // The box becomes a four-corner polygon region, and each area's clone is
                    // intersected with it; the first non-empty overlap returns true.
                    System.Drawing.Point[] points = new System.Drawing.Point[]{
                        new System.Drawing.Point(checkRect.X, checkRect.Y),
                        new System.Drawing.Point(checkRect.X + checkRect.Width, checkRect.Y),
                        new System.Drawing.Point(checkRect.X + checkRect.Width, checkRect.Y + checkRect.Height),
                        new System.Drawing.Point(checkRect.X, checkRect.Y + checkRect.Height)
                    };
                    using GraphicsPath rectGraphicsPath = new GraphicsPath();
                    rectGraphicsPath.AddPolygon(points);
                    using Region rectMotionDetection = new Region(rectGraphicsPath); 
                    foreach (Region motionArea in regionsMotionDetection)
                    {
                        using System.Drawing.Region tempRegion = motionArea.Clone();
                        tempRegion.Intersect(rectMotionDetection);
                        if (!tempRegion.IsEmpty(_graphicContext))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                }
                // Also reached when drawing fails, so an error counts as outside every area.
                return false;
            });
            // The calling thread blocks until the pool task answers.
            return task.Result;
        }

        private Region[] GetMotionAreas(IList<Polygon> motionAreasList)
        {
            // The cache is rebuilt only when a different list instance arrives; a list changed in
            // place keeps its old regions.
            if (_regionsMotionDetectionCached == null || motionAreasList != _motionAreasListCached)
            {
                _regionsMotionDetectionCached = new Region[motionAreasList.Count];
                for (int i = 0; i < motionAreasList.Count; i++)
                {
                    Polygon polygon = motionAreasList[i];
                    System.Drawing.Point[] points = new System.Drawing.Point[polygon.Points.Count];
                    for (int j = 0; j < polygon.Points.Count; j++)
                    {
                        System.Windows.Point point = polygon.Points[j];
                        // Polygon points are truncated to whole pixels.
                        points[j] = new System.Drawing.Point((int)point.X, (int)point.Y);
                    }
                    GraphicsPath graphicsPath = new GraphicsPath();
                    graphicsPath.AddPolygon(points);
                    _regionsMotionDetectionCached[i] = new Region(graphicsPath);
                }
                _motionAreasListCached = motionAreasList;
            }
            return _regionsMotionDetectionCached;
        }
        #endregion

        public void UnbindMediaDecoder()
        {
            // Set first, so frames, errors and retries already queued return without work.
            _isStopping = true;

            try
            {
                if (_mediaStreamDecoder != null)
                {
                    // Detaches this engine's handlers from the decoder; this class never clears
                    // the stop flag again, so the engine does not restart.
                    _mediaStreamDecoder.ClearEventHandlers();
                }
                #region Stop tryout timer
                try
                {
                    if (_tryoutDispatcher != null)
                    {
                        _tryoutDispatcher.Stop();
                        _tryoutDispatcher.IsEnabled = false;
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                }
                #endregion

                #region Cleaning
                try
                {
                    // An open record is closed here. The RemoveOldRecords call that follows starts
                    // no clean, because the stop flag is already set.
                    FinishRecording();
                    RemoveOldRecords();
                }
                catch (Exception exception)
                {
                    Logger.Error(exception);
                }
                #endregion
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        /// <summary>
        /// This multiplier would help to bring currentCanvasSize to originalCanvasSize
        /// </summary>
        /// <param name="originalCanvasSize"></param>
        /// <param name="currentCanvasSize"></param>
        /// <returns></returns>
        private double GetOriginalSizeMultiplier(System.Windows.Size currentCanvasSize, System.Windows.Size originalCanvasSize)
        {
            // Returns the larger of the two canvas-to-frame ratios, rounded to four places, or 1
            // when any size is zero or negative. A 1920x1080 frame on a 640x360 canvas gives
            // 0.3333; on 640x400 the vertical 0.3704 wins over 0.3333.
            if (currentCanvasSize.Width > 0 && currentCanvasSize.Height > 0 && originalCanvasSize.Width > 0 && originalCanvasSize.Height > 0)
            {
                double multiplierVertical = originalCanvasSize.Height / currentCanvasSize.Height;
                double multiplierHorizontal = originalCanvasSize.Width / currentCanvasSize.Width;
                double multiplier = multiplierVertical > multiplierHorizontal ? multiplierVertical : multiplierHorizontal;
                return Math.Round(multiplier, 4);
            }
            return 1;
        }
    }
}
