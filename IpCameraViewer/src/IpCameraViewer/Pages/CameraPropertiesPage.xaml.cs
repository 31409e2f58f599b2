using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Control;
using IpCameraViewer.Tools;
using Const = IpCameraViewer.Tools.Static.Const;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// A camera's properties frame: its recording mode, its weekly recording schedule, its motion
    /// areas and what motion does, its streaming to a cloud service and the way to its archive
    /// settings; Save writes the camera and goes back to its Cameras frame.
    /// </summary>
    public partial class CameraPropertiesPage : Page
    {
        /// <summary>
        /// This is the end of a whole-day range, used as the default for a day with no ranges and
        /// for each newly added range.
        /// </summary>
        private static readonly TimeSpan DayEnd = new TimeSpan(23, 59, 59);
        private readonly CameraProperties _cameraProperties;

        public CameraPropertiesPage(long cameraId)
        {
            InitializeComponent();
            _cameraProperties = CameraProperties.GetInstance(cameraId, true);
            if (_cameraProperties == null)
            {
                throw new Exception(Properties.Resources.LiveView_CameraProperties_Error);
            }
            _name.Text = _cameraProperties.Name;
            _checkSchedule.IsChecked = _cameraProperties.IsRecordingScheduleSet;
            // The combo's item order must match the enum values, since the index is cast back on
            // save.
            _comboRecordingMode.SelectedIndex = (int)_cameraProperties.RecordingMode;
            _checkRemoteNotification.IsChecked = _cameraProperties.IsNotifyRemotlyOnMotion;
            _checkSaveImageOnMotion.IsChecked = _cameraProperties.IsSaveImageOnMotion;
            _comboCloudType.ItemsSource = Enum.GetValues(typeof(Const.CloudType));
            _comboCloudType.SelectedItem = _cameraProperties.CloudType;
            _streamToUrl.Text = _cameraProperties.StreamToUrl;

            // One row a day, checked when the day has ranges, and a row more for each further range.
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                IList<TimeRangeInWeekDay> ranges = _cameraProperties.RecordingSchedule.GetRangesByDayOfWeek(day);
                // A day with no ranges still gets a row, unchecked and spanning the whole day, so
                // it can be switched on.
                AddRow(true, ranges.FirstOrDefault() ?? new TimeRangeInWeekDay(day, TimeSpan.Zero, DayEnd), ranges.Count > 0);
                foreach (var range in ranges.Skip(1))
                {
                    AddRow(false, range, true);
                }
            }
        }

        private MainWindow ParentWindow => (MainWindow)Application.Current.MainWindow;

        private IEnumerable<ScheduleWeekDay> Rows => _schedule.Children.OfType<ScheduleWeekDay>();

        private void AddRow(bool isParent, TimeRangeInWeekDay range, bool isChecked)
        {
            var row = new ScheduleWeekDay(isParent, range, isChecked);
            row.AddRangeClicked += (s, e) => AddRow(false, new TimeRangeInWeekDay(row.DayOfWeek, TimeSpan.Zero, DayEnd), true);
            row.RemoveRangeClicked += (s, e) => _schedule.Children.Remove(row);
            // A day's rows stay together: a new range goes after the day's last row.
            ScheduleWeekDay last = Rows.LastOrDefault(r => r.DayOfWeek == range.DayOfWeek);
            // A day with no rows yet gets its row at the end.
            _schedule.Children.Insert(last == null ? _schedule.Children.Count : _schedule.Children.IndexOf(last) + 1, row);
        }

        private void _buttonMotionAreas_Click(object sender, RoutedEventArgs e)
        {
            var window = new MotionAreaWindow(_cameraProperties.Name, string.Format(Const.ThumbNailFileMask, _cameraProperties.Id),
                _cameraProperties.RotateAngle, _cameraProperties.IsReflect, _cameraProperties.MotionAreasList, _cameraProperties.MotionCanvasSize)
            {
                Owner = ParentWindow
            };
            window.ShowDialog();
            // The areas and canvas size are read back however the dialog was closed.
            _cameraProperties.MotionAreasList = window.GetPolygons();
            _cameraProperties.MotionCanvasSize = window.GetCanvasSize();
        }

        private void _buttonArchive_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new EditArchive(_cameraProperties.Id));
        }

        private void _buttonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A day's ranges count only while its own row is checked.
                var days = Rows.Where(r => r.IsParentRecord && r.IsChecked == true).Select(r => r.DayOfWeek).ToList();
                // Every row of a checked day gives a range, including the day's own row. The other
                // rows' check boxes are not consulted.
                _cameraProperties.RecordingSchedule = Rows.Where(r => days.Contains(r.DayOfWeek))
                    .Select(r => new TimeRangeInWeekDay(r.DayOfWeek, r.TimeFrom, r.TimeTo)).ToList();
                // The ranges are saved even while this flag is off.
                _cameraProperties.IsRecordingScheduleSet = _checkSchedule.IsChecked == true;
                _cameraProperties.RecordingMode = (Const.RecordingMode)_comboRecordingMode.SelectedIndex;
                _cameraProperties.IsNotifyRemotlyOnMotion = _checkRemoteNotification.IsChecked == true;
                _cameraProperties.IsSaveImageOnMotion = _checkSaveImageOnMotion.IsChecked == true;
                // With no cloud type selected, the cast throws and the error path is taken.
                _cameraProperties.CloudType = (Const.CloudType)_comboCloudType.SelectedItem;
                _cameraProperties.StreamToUrl = _streamToUrl.Text.Trim();
                _cameraProperties.Save();
                CameraScheduler.GetInstance(_cameraProperties.Id);
                ParentWindow.UpdateCamerasPropertiesCache();
                ParentWindow.ChangeFrame(Const.Frames.Cameras, _cameraProperties.Id);
            }
            catch (Exception ex)
            {
                // Any failure while saving leaves this frame open with the edits intact.
                ParentWindow.ShowError(ex);
            }
        }

        private void _buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.ChangeFrame(Const.Frames.Cameras, _cameraProperties.Id);
        }
    }
}
