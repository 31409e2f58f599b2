using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using IpCameraViewer.Tools;
using Const = IpCameraViewer.Tools.Static.Const;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// A camera's live image, from a MediaEngine made for the camera while the view is shown.
    /// </summary>
    public partial class CameraView : UserControl
    {
        private readonly CameraProperties _cameraProperties;
        private readonly bool _soundMute;
        private CameraScheduler _scheduler;
        private bool _isThumbnailSaved;

        public CameraView(CameraProperties cameraProperties, bool soundMute)
        {
            InitializeComponent();
            _cameraProperties = cameraProperties;
            _soundMute = soundMute;
            _number.Number = cameraProperties.OrderNum;
        }

        public MediaEngine Engine { get; private set; }

        private MainWindow ParentWindow => (MainWindow)Application.Current.MainWindow;

        private void CameraView_Loaded(object sender, RoutedEventArgs e)
        {
            Engine = new MediaEngine(_cameraProperties);
            Engine.ImageReady += Engine_ImageReady;
            Engine.ConnectionInProgress += (s, args) => _status.Text = Properties.Resources.CameraSettingsControl_ConnectionStringInvalid;
            Engine.VideoBroken += (s, args) => _status.Text = Properties.Resources.LiveView_Disconnected_Word;
            Engine.VideoStarted += Engine_VideoStarted;
            Engine.RecordPathUnaccessable += (s, args) => ParentWindow.ShowError(Properties.Resources.LiveView_RecordPathNotFound_Warning);
            Engine.MotionDetected += Engine_MotionDetected;
            // The engine's events may come after the view is unloaded (posted or awaited before
            // it): those of an engine that is no longer the view's do nothing.
            Engine.RecordShouldBeStopped += (s, args) => { if (s == Engine) Engine.FinishRecording(); };
            // Only a camera with a schedule has jobs: GetInstance rebuilds them, so it is not asked
            // for the others each time a view is shown.
            if (_cameraProperties.IsRecordingScheduleSet)
            {
                _scheduler = CameraScheduler.GetInstance(_cameraProperties.Id);
                _scheduler.TimeToStartRecord += Scheduler_TimeToStartRecord;
                _scheduler.TimeToEndRecord += Scheduler_TimeToEndRecord;
            }
            try
            {
                Engine.InitMediaStream(_soundMute, Const.QualityMode.Normal);
                Engine.StartMediaStream();
            }
            catch (Exception ex)
            {
                _status.Text = Properties.Resources.LiveView_ConnectionError_Message;
                Monitoring.Logger.Error(ex);
            }
        }

        private void CameraView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_scheduler != null)
            {
                _scheduler.TimeToStartRecord -= Scheduler_TimeToStartRecord;
                _scheduler.TimeToEndRecord -= Scheduler_TimeToEndRecord;
                _scheduler = null;
            }
            Engine?.UnbindMediaDecoder();
            Engine = null;
        }

        /// <summary>
        /// Shows the image; the first one of the view is kept as the camera's latest thumbnail.
        /// </summary>
        private void Engine_ImageReady(object sender, ImageReadyEventArgs e)
        {
            _image.Source = e.ImageSource;
            if (!_isThumbnailSaved)
            {
                _isThumbnailSaved = MediaUtils.SaveThumbImage((BitmapSource)e.ImageSource, _cameraProperties.Id);
            }
        }

        /// <summary>
        /// The schedule's jobs fire on Quartz's threads: the recording starts and ends on the UI
        /// thread, while the stream runs (from its first frame to VideoBroken); a start while it
        /// doesn't comes at the next VideoStarted.
        /// </summary>
        private void Scheduler_TimeToStartRecord(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (Engine?.IsFirstFrameShown == true)
                {
                    Engine.StartNewRecord();
                }
            }));
        }

        private void Scheduler_TimeToEndRecord(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() => Engine?.FinishRecording()));
        }

        private void Engine_VideoStarted(object sender, EventArgs e)
        {
            if (sender != Engine)
            {
                return;
            }
            _status.Text = string.Empty;
            // A continuous-mode camera whose stream starts inside its schedule records, as the
            // schedule's start would have made it.
            bool isScheduled = _scheduler != null && _cameraProperties.RecordingMode == Const.RecordingMode.Continuous &&
                CameraScheduler.IsDateTimeAllowed(_cameraProperties.Id, DateTime.Now);
            if ((ParentWindow.IsRecordStartedAtStart || isScheduled) && !Engine.IsVideoRecordOn)
            {
                Engine.StartNewRecord();
            }
        }

        /// <summary>
        /// In motion mode motion starts a recording (inside the schedule, when one is set), or keeps
        /// the running one going for the camera's pre-recording duration once more; the image is
        /// saved with the camera's events, and the remote notification goes to the cloud.
        /// </summary>
        private void Engine_MotionDetected(object sender, MotionDetectedEventArgs e)
        {
            if (sender != Engine)
            {
                return;
            }
            if (_cameraProperties.RecordingMode == Const.RecordingMode.MotionDetection)
            {
                if (!Engine.IsVideoRecordOn && (_scheduler == null || CameraScheduler.IsDateTimeAllowed(_cameraProperties.Id, DateTime.Now)))
                {
                    Engine.StartNewRecord();
                }
                Engine.SetTimeToStopMotionDetectedRecord(_cameraProperties.RecordingBeforeMotionDuration);
            }
            // The event carries motion boxes only for motion seen inside the schedule.
            if (_cameraProperties.IsSaveImageOnMotion && e.ContoursValue.Count > 0 && _image.Source is BitmapSource image)
            {
                MediaUtils.SaveScreenShot(image, _cameraProperties, DateTime.Now, true, MediaUtils.GetEventImagesPath(_cameraProperties));
            }
            if (_cameraProperties.IsNotifyRemotlyOnMotion)
            {
                ParentWindow.CameraMotionDetected(_cameraProperties, e);
            }
        }
    }
}
