/*
 * Edits one camera's archive settings: the folder, the size limit and a recording-quality slider
 * that sets both bit rate and frame rate. The constructor loads the camera's CameraProperties and
 * preselects the archive size. Page_Loaded then fills the text fields and sets the slider from the
 * stored bit rate. Control handlers write into the same CameraProperties object, which Save
 * persists before the main window's camera cache is refreshed and the cameras frame is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IpCameraViewer.Tools;
using Monitoring;
using MediaStreamProcessor;
using System.ComponentModel;
using System.IO;
using IpCameraViewer.Tools.Static;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// Interaction logic for EditArchive.xaml
    /// </summary>
    public partial class EditArchive : Page, INotifyPropertyChanged
    {
        #region privateFields
        /// <summary>
        /// Shared by every handler; properties bound to the view read and write through it, so
        /// changes stay in memory until _buttonSave_Click calls Save.
        /// </summary>
        private CameraProperties _cameraProperties;
        private readonly long _cameraId;
        #endregion

        #region publicProperties
        private MainWindow ParentWindow => (MainWindow)Application.Current.MainWindow;

        public int RecordingFrameRate
        {
            get => _cameraProperties.RecordingFrameRate;
            // Values below RECORDING_FRAMERATE_LOW are raised to it before storing, and bindings
            // are told of the change.
            set { _cameraProperties.RecordingFrameRate = value < Constants.RECORDING_FRAMERATE_LOW ? Constants.RECORDING_FRAMERATE_LOW : value; NotifyPropertyChanged("RecordingFrameRate"); }
        }
        public int RecordingBitRate
        {
            get => _cameraProperties.RecordingBitRate;
            set { _cameraProperties.RecordingBitRate = value < Constants.RECORDING_BITRATE_LOW ? Constants.RECORDING_BITRATE_LOW : value; NotifyPropertyChanged("RecordingBitRate"); }
        }
        public double SliderValue => 100;
        #endregion
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        #region Constructors
        /// <summary>
        /// A zero id is rejected outright. If no properties are found, the error is shown and
        /// construction stops before the page's controls are built.
        /// </summary>
        public EditArchive(long cameraId)
        {
            _cameraId = cameraId;
            if (_cameraId == 0)
            {
                throw new Exception(Properties.Resources.Archive_CameraId_Error);
            }
            _cameraProperties = CameraProperties.GetInstance(_cameraId, true);
            if (_cameraProperties == null)
            {
                ParentWindow.ShowError(Properties.Resources.Archive_CameraProperties_Error);
                return;
            }
            InitializeComponent();
            SetDefaultArchiveSize();
            ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
        }
        #endregion
        #region Handlers
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Within RDP_EVENT_TIMEOUT milliseconds of a session switch the fields are not filled;
            // the call is only logged.
            if ((DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds < Const.RDP_EVENT_TIMEOUT)
            {
                Logger.DebugOut("RDP Page_Loaded delay: " + (DateTime.Now - MainWindow.SessionSwitchTime).TotalMilliseconds.ToString());
                return;
            }
            try
            {
                _name.Text = _cameraProperties.Name;
                _path.Text = _cameraProperties.ArchivePath;
                _login.Text = _cameraProperties.ArchiveLogin;
                _password.Password = _cameraProperties.ArchivePassword;
                // Inverse of the slider-to-bit-rate mapping below: a stored bit rate of half
                // RECORDING_BITRATE_HIGH puts the slider at half its Maximum.
                _slider.Value = _slider.Maximum / (float)Constants.RECORDING_BITRATE_HIGH * _cameraProperties.RecordingBitRate;
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex.Message, true);
                Logger.Error(ex);
            }
        }

        private void _comboArchiveSize_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Selects the first item whose numeric Tag equals the stored ArchiveSize; if none match,
        /// nothing is selected. A non-numeric Tag makes int.Parse throw out of the constructor.
        /// </summary>
        private void SetDefaultArchiveSize()
        {
            foreach (var item in _comboArchiveSize.Items)
            {
                var comboItem = item as ComboBoxItem;
                if (comboItem == null) continue;
                if (int.Parse(comboItem.Tag.ToString()) == _cameraProperties.ArchiveSize)
                {
                    comboItem.IsSelected = true;
                    break;
                }
            }
        }

        private void slider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch moves a tenth of Maximum; a zero Delta counts as downward. WPF
            // keeps the resulting value inside the slider's range.
            _slider.Value += (e.Delta > 0 ? 1 : -1) * (_slider.Maximum / 10.0);
            // Для нормальной работы необходимо дать фокус на слайдере, иначе результат будет некорректным (вкладка конфигурация)
            _slider.Focus();
        }

        private void _buttonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _path.Text = _path.Text.Trim();
                // An empty path leaves the stored ArchivePath unchanged; a missing folder only
                // produces a warning and is still saved.
                if (!string.IsNullOrEmpty(_path.Text))
                {
                    var dir = new DirectoryInfo(_path.Text);
                    if (!dir.Exists)
                    {
                        ParentWindow.ShowWarning(string.Format(Properties.Resources.EditArchive_PathNotExists_Message, _path.Text));
                    }
                    _cameraProperties.ArchivePath = _path.Text;
                }
                int archiveSize = Const.ARCHIVE_SIZE_UNLIMITED;
                try
                {
                    // If nothing is selected or the Tag is not a numeric string, the exception is
                    // logged and the size stays unlimited.
                    archiveSize = int.Parse((string)((ComboBoxItem)_comboArchiveSize.SelectedItem).Tag);
                }
                catch (Exception ex) { Logger.Error(ex); }
                _cameraProperties.ArchiveSize = archiveSize;
                _cameraProperties.Save();
                ParentWindow.UpdateCamerasPropertiesCache();
            }
            catch (Exception ex)
            {
                ParentWindow.ShowError(ex);
                Logger.Error(ex);
            }

            // Runs even after a failed save, so the page always moves on to the cameras frame.
            ParentWindow.ChangeFrame(Const.Frames.Cameras, _cameraId);
        }

        private void _buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow.CanGoBack) { // Возврат на предыдущую страницу
                ParentWindow.GoBack();
            } else // Переход к списку камер
                ParentWindow.ChangeFrame(Const.Frames.Cameras, _cameraId);
        }

        private void _buttonFolder_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.ShowNewFolderButton = false;
            // The dialog opens at the current text, and only an OK result replaces it.
            folderDialog.SelectedPath = _path.Text;
            var result = folderDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                _path.Text = folderDialog.SelectedPath;
            }
            folderDialog.Dispose();
        }

        private void ComboBoxItem_Loaded(object sender, RoutedEventArgs e)
        {
            ComboBoxItem item = (ComboBoxItem)sender;
            item.Opacity = 1.0d;
            item.IsEnabled = true;

            // An item selects itself when the combo has no selection or its selected item is
            // disabled, so the first item to load becomes the default.
            if (((item.Parent as ComboBox).SelectedIndex == -1) || ((((item.Parent as ComboBox).SelectedItem as ComboBoxItem).IsEnabled == false)))
            {
                item.IsSelected = true;
            }

        }

        private void RecordQualitySlider_OnValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Linear in the slider position: with Maximum 100 and NewValue 25, the bit rate is a
            // quarter of RECORDING_BITRATE_HIGH, then clamped to the low limit.
            RecordingBitRate = (int)(Constants.RECORDING_BITRATE_HIGH * e.NewValue / ((Slider)sender).Maximum);
            RecordingBitRate = RecordingBitRate < Constants.RECORDING_BITRATE_LOW ? Constants.RECORDING_BITRATE_LOW : RecordingBitRate;
            double a = 0.0762;
            double b = 1.0313;
            double c = -1.108;
            double y2 = e.NewValue;
            // Solves a·x² + b·x + c = NewValue for its positive root. For NewValue 100: disc ≈
            // 1.0636 + 0.3048·101.108 ≈ 31.88, sqrt ≈ 5.646, x1 ≈ (5.646 − 1.031)/0.1524 ≈ 30.3,
            // giving a frame rate of 30.
            double disc = Math.Pow(b, 2) - 4 * a * (c - y2);
            double x1 = (-b + Math.Sqrt(disc)) / (2 * a);
            RecordingFrameRate = (int)x1;
            RecordingFrameRate = RecordingFrameRate < Constants.RECORDING_FRAMERATE_LOW ? Constants.RECORDING_FRAMERATE_LOW : RecordingFrameRate;
        }

        #endregion

        private void NotifyPropertyChanged(string propertyName)
        {
            // The null check covers the case where no binding has subscribed yet.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
