/*
 * Shows one camera: the constructor loads the camera's properties and embeds a CameraView, whose
 * engine exists only while that view is loaded. Page_Loaded reads the archive into the timeline in
 * the background and, for an ONVIF camera, adds a PTZ control that Page_Unloaded disposes. The
 * volume slider and the record button act on the view's engine, and the volume is also saved to
 * the settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Control;
using IpCameraViewer.Properties;
using IpCameraViewer.Tools;
using IPCameraViewer.Tools;
using OnvifProcessor;
using Const = IpCameraViewer.Tools.Static.Const;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// The Cameras frame of one camera: its live image with sound, the record button, PTZ for an
    /// ONVIF camera, and the ways to its archive settings and its properties.
    /// </summary>
    public partial class CameraPage : Page
    {
        private readonly CameraProperties _cameraProperties;
        private readonly CameraView _cameraView;
        /// <summary>
        /// Starts empty, so a double-click before LoadRecords finishes opens nothing.
        /// </summary>
        private IList<Record> _records = new List<Record>();

        public CameraPage(long cameraId)
        {
            InitializeComponent();
            _cameraProperties = CameraProperties.GetInstance(cameraId, true);
            if (_cameraProperties == null)
            {
                // ChangeFrame catches this exception and shows its message as an error.
                throw new Exception(Properties.Resources.LiveView_CameraProperties_Error);
            }
            _name.Text = _cameraProperties.Name;
            // false leaves the live view's sound unmuted.
            _cameraView = new CameraView(_cameraProperties, false);
            _view.Content = _cameraView;

            // A stored -1 means no volume was saved yet, so the default volume is used.
            int volume = Settings.Default.SoundVolume != -1 ? Settings.Default.SoundVolume : Const.SOUND_DEFAULT_VOLUME;
            // Maps the 0–100 percentage onto the slider's range, e.g. 50 on a 0–10 slider gives 5.
            _soundVolume.Value = _soundVolume.Minimum + volume / 100.0 * (_soundVolume.Maximum - _soundVolume.Minimum);
            _soundVolume.VolumeChanged += SoundVolume_VolumeChanged;
            _timeline.TimelineDoubleClick += Timeline_DoubleClick;
        }

        /// <summary>
        /// The recordings of the camera's archive folder, as ranges of the timeline; each file's
        /// length is read with ffprobe, so they are read in the background.
        /// </summary>
        private async void LoadRecords()
        {
            DirectoryInfo folder = MediaUtils.GetVideoRecordingPath(_cameraProperties);
            if (folder == null)
            {
                return;
            }
            // Keeps only files with an allowed extension and a positive duration, sorted by
            // Record's own ordering.
            _records = await Task.Run(() => folder.EnumerateFiles().Where(f => Const.ALLOWED_MEDIA_EXTENSIONS.Contains(f.Extension))
                .Select(f => new Record(f)).Where(r => r.DurationTimeSpan > TimeSpan.Zero).OrderBy(r => r).ToList());
            _timeline.Ranges = _records.Select(r => new DateRange(r.GetCreated(), r.GetFinished())).ToList();
            // The timeline opens at the end of the last recording, so that its window reaches back
            // through the recordings before it.
            DateTime lastRecordEnd = _records.Select(r => r.GetFinished()).DefaultIfEmpty(DateTime.Now).Max();
            // The timeline's limits are set before its current time, so that time falls inside
            // them.
            _timeline.FindMinMaxLimits(lastRecordEnd);
            _timeline.CurrentDayTime = lastRecordEnd;
        }

        /// <summary>
        /// Opens the recording that holds the time double-clicked.
        /// </summary>
        private void Timeline_DoubleClick(DateTime dateTime)
        {
            // Takes the first match in the sorted list, so overlapping recordings resolve to the
            // earliest.
            Record record = _records.FirstOrDefault(r => r.ContainsDateTime(dateTime));
            if (record != null)
            {
                Process.Start(record.FilePath);
            }
        }

        private void _buttonRemoteView_Click(object sender, RoutedEventArgs e)
        {
            new RemoteDescriptionWindow(_cameraProperties) { Owner = ParentWindow }.ShowDialog();
        }

        private MainWindow ParentWindow => (MainWindow)Application.Current.MainWindow;

        private void SoundVolume_VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Maps the slider position back to a 0–1 fraction, e.g. 5 on a 0–10 slider gives 0.5,
            // which is saved as 50.
            double volume = (e.NewValue - _soundVolume.Minimum) / (_soundVolume.Maximum - _soundVolume.Minimum);
            // The engine is null while the view is unloaded, but the volume is still saved.
            if (_cameraView.Engine != null)
            {
                _cameraView.Engine.SoundVolume = (float)volume;
            }
            Settings.Default.SoundVolume = (int)Math.Round(volume * 100);
            Settings.Default.Save();
        }

        private void _buttonRecord_Click(object sender, RoutedEventArgs e)
        {
            if (_cameraView.Engine == null)
            {
                return;
            }
            if (_buttonRecord.IsChecked == true)
            {
                // The button stays checked only if a recording actually started, so a click before
                // the first frame leaves it unchecked.
                _buttonRecord.IsChecked = _cameraView.Engine.IsFirstFrameShown && _cameraView.Engine.StartNewRecord();
            }
            else
            {
                // Unchecking the button finishes the running recording.
                _cameraView.Engine.FinishRecording();
            }
        }

        private void _buttonArchive_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new EditArchive(_cameraProperties.Id));
        }

        private void _buttonProperties_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.ChangeFrame(Const.Frames.CameraProperties, _cameraProperties.Id);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadRecords();
            // A new ONVIF engine is made on each load and disposed with its control on unload.
            if (_cameraProperties.StreamMode == Const.StreamMode.ONVIF)
            {
                _ptz.Content = new PtzControl(new OnvifEngine(_cameraProperties.Path, _cameraProperties.AuthLogin, _cameraProperties.AuthPassword, _cameraProperties.ProfileName), true);
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            (_ptz.Content as PtzControl)?.Dispose();
            // Clearing the content leaves no disposed control on the page if it is loaded again.
            _ptz.Content = null;
        }
    }
}
