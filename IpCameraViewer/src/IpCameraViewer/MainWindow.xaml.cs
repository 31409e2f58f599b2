using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using CloudGate;
using IpCameraViewer.Pages;
using IpCameraViewer.Properties;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using IPCameraSoftware;
using IPCameraSoftware.Commands;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Monitoring;
using SelleZa.Bridge.Domain;

namespace IpCameraViewer
{
    /// <summary>
    /// The program's window: its menu, the frame that shows the pages, the cameras of the config
    /// file, the devices found on the LAN, and the messages shown to the user.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private readonly StartupOptions _options;
        private CloudConnector _cloudConnector;
        private int _cloudConnectAttempt;
        /// <summary>
        /// As long as the bridge client's own reconnect timer.
        /// </summary>
        private static readonly TimeSpan CloudReconnectPause = TimeSpan.FromSeconds(10);
        private readonly object _tempVideoFilesLock = new object();

        public MainWindow(StartupOptions options)
        {
            InitializeComponent();
            _options = options;

            Topmost = options.IsTopmost;
            if (options.IsFullsize)
            {
                WindowState = WindowState.Maximized;
            }
            if (options.IsPositionSet)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = options.WindowPosition.X;
                Top = options.WindowPosition.Y;
                if (options.WindowPosition.Width > 0 && options.WindowPosition.Height > 0)
                {
                    Width = options.WindowPosition.Width;
                    Height = options.WindowPosition.Height;
                }
            }

            CommandsBinder.BindExitCommand(this);
            CommandsBinder.BindAboutCommand(this);
            CommandsBinder.BindRegisterCommand(this);
            CommandsBinder.BindHelpCommand(this);
            _menuExit.Command = CommandsBinder.Exit;
            _menuAbout.Command = CommandsBinder.About;
            _menuRegister.Command = CommandsBinder.Register;
            _menuHelp.Command = CommandsBinder.Help;

            SystemEvents.SessionSwitch += (sender, e) => SessionSwitchTime = DateTime.Now;
            UpdateCamerasPropertiesCache();
        }

        #region Properties

        /// <summary>
        /// When the Windows session was last switched (locked, unlocked, remote connect).
        /// </summary>
        public static DateTime SessionSwitchTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// The edition of the serial code kept in the settings.
        /// </summary>
        public static Const.LicenseEdition LicenseEdition => MediaUtils.GetLicenseEdition(Settings.Default.SerialCode);

        public DateTime IdleSinceDateTime { get; set; } = DateTime.Now;

        public AdvancedSettings DynamicAdvancedSettings { get; } = new AdvancedSettings();

        public bool IsRemoteAccessAllowed => ApplicationProperties.RemoteAccessSettings.IsRemoteAccessAllowed;

        /// <summary>
        /// The cameras of the config file, in their order.
        /// </summary>
        public IList<CameraProperties> Cameras { get; private set; } = new List<CameraProperties>();

        public IList<LocalIPInfo> LANDevices { get; private set; } = new List<LocalIPInfo>();

        public bool IsLanScanned { get; private set; }

        public event EventHandler ListDevicesChanged;

        public event EventHandler LanScanned;

        public bool CanGoBack => _frame.CanGoBack;

        /// <summary>
        /// The start option that starts recording on the cameras.
        /// </summary>
        public bool IsRecordStartedAtStart => _options.IsRecordStarted;

        #endregion

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LicenseManager.CheckLicense(this);
            ScanLan();
            ConnectCloud();
            ProcessTempVideoFiles();
            foreach (var camera in Cameras.Where(c => c.IsRecordingScheduleSet))
            {
                CameraScheduler.GetInstance(camera.Id);
            }

            if (_options.IsCameraSet || _options.IsArchiveSet)
            {
                ChangeFrame(Const.Frames.Cameras, _options.CameraId);
            }
            else
            {
                ChangeFrame(Const.Frames.List);
            }
        }

        /// <summary>
        /// Fills LANDevices from the ARP table in the background.
        /// </summary>
        private async void ScanLan()
        {
            try
            {
                LANDevices = await Task.Run(() => MediaUtils.GetARPCommandInfo());
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            IsLanScanned = true;
            ListDevicesChanged?.Invoke(this, EventArgs.Empty);
            LanScanned?.Invoke(this, EventArgs.Empty);
        }

        #region Frames

        public void ChangeFrame(Const.Frames frame)
        {
            ChangeFrame(frame, 0);
        }

        public void ChangeFrame(Const.Frames frame, long cameraId)
        {
            IdleSinceDateTime = DateTime.Now;
            try
            {
                switch (frame)
                {
                    case Const.Frames.List:
                    case Const.Frames.AllCameras:
                        _frame.Navigate(new CamerasPage(Cameras));
                        break;
                    case Const.Frames.Cameras:
                        _frame.Navigate(new CameraPage(cameraId));
                        break;
                    case Const.Frames.CameraProperties:
                        _frame.Navigate(new CameraPropertiesPage(cameraId));
                        break;
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        public void GoBack()
        {
            _frame.GoBack();
        }

        private void _menuAddCamera_Click(object sender, RoutedEventArgs e)
        {
            _frame.Navigate(new AddCamera());
        }

        private void _menuImportTestCameras_Click(object sender, RoutedEventArgs e)
        {
            _frame.Navigate(new ImportTestCameras());
        }

        private void _menuCameras_Click(object sender, RoutedEventArgs e)
        {
            ChangeFrame(Const.Frames.List);
        }

        private void _menuRemoteAccess_Click(object sender, RoutedEventArgs e)
        {
            _frame.Navigate(new RemoteAccessPage());
        }

        #endregion

        #region Cameras

        /// <summary>
        /// Reads the cameras from the config file again and shows the new list.
        /// </summary>
        public void UpdateCamerasList()
        {
            UpdateCamerasPropertiesCache();
            if (_frame.Content is CamerasPage)
            {
                ChangeFrame(Const.Frames.List);
            }
        }

        /// <summary>
        /// Reads the cameras' properties from the config file again.
        /// </summary>
        public void UpdateCamerasPropertiesCache()
        {
            try
            {
                var before = Cameras;
                Cameras = CameraProperties.GetAll();
                if (_cloudConnector != null)
                {
                    foreach (var gone in before.Where(c => Cameras.All(n => n.Id != c.Id)))
                    {
                        _cloudConnector.RemoveCamera(gone.Id.ToString());
                    }
                    foreach (var added in Cameras.Where(c => before.All(o => o.Id != c.Id)))
                    {
                        _cloudConnector.AddCamera(ToBridgeCamera(added));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        #endregion

        #region Recording and cloud

        /// <summary>
        /// A recorder closed its temporary file: the temporary recordings are finished again.
        /// </summary>
        public void Recorder_VideoClosed(object sender, EventArgs e)
        {
            ProcessTempVideoFiles();
        }

        /// <summary>
        /// In the background, one pass at a time, over the recorder's temporary files: a closed one
        /// is made into its archive file, and once that is made it goes with its marker and copy.
        /// A file a recorder still writes is left for a later pass.
        /// </summary>
        private void ProcessTempVideoFiles()
        {
            bool videoConversionEnabled = DynamicAdvancedSettings.IsVideoConversionEnabled;
            Task.Run(() =>
            {
                lock (_tempVideoFilesLock)
                {
                    int encoderProcessesCounter = 0;
                    foreach (string filePath in Directory.GetFiles(MediaUtils.GetTempVideoFolder(Const.RTSP_TEMP_FILE_EXTENSION), "*" + Const.RTSP_TEMP_FILE_EXTENSION))
                    {
                        try
                        {
                            // A recorder holds its file open for writing, so this open is refused.
                            File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read).Dispose();
                        }
                        catch (IOException)
                        {
                            continue;
                        }
                        encoderProcessesCounter = MediaEngine.ProcessVideoFile_InTempFolder(filePath, true, true, encoderProcessesCounter, videoConversionEnabled);
                    }
                }
            });
        }

        /// <summary>
        /// Closes the connection to the cloud bridge, if any, and with remote access allowed
        /// connects to it with the cameras, in the background. A bridge that can't be reached, or
        /// that drops the connection, is connected again after a pause.
        /// </summary>
        public async void ConnectCloud()
        {
            int attempt = ++_cloudConnectAttempt;
            _cloudConnector?.Close();
            _cloudConnector = null;
            if (!IsRemoteAccessAllowed)
            {
                return;
            }
            MakeRemoteAccessKeys();
            RemoteAccessSettings settings = ApplicationProperties.RemoteAccessSettings;
            var cameras = Cameras.Select(ToBridgeCamera).ToList();
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var cloudConnector = new CloudConnector();
            cloudConnector.Disconnected += (sender, e) => Dispatcher.BeginInvoke((Action)(() => ReconnectCloud(cloudConnector)));
            bool isConnected = await Task.Run(() => cloudConnector.Connect(settings.ApplicationId, settings.ApiUrl, settings.IsAuthRequired, settings.AuthPassword, settings.CloudToken, version, cameras));
            // Settings saved meanwhile have connected again, or closed the connection.
            if (attempt != _cloudConnectAttempt)
            {
                cloudConnector.Close();
                return;
            }
            _cloudConnector = cloudConnector;
            if (!isConnected)
            {
                ReconnectCloud(cloudConnector);
            }
        }

        private async void ReconnectCloud(CloudConnector cloudConnector)
        {
            await Task.Delay(CloudReconnectPause);
            if (_cloudConnector == cloudConnector)
            {
                ConnectCloud();
            }
        }

        /// <summary>
        /// The application id that the bridge knows the program by, and the token that its users
        /// get for the password, each made once and kept in the settings.
        /// </summary>
        public static void MakeRemoteAccessKeys()
        {
            if (!string.IsNullOrEmpty(Settings.Default.RemoteApplicationId) && !string.IsNullOrEmpty(Settings.Default.RemoteCloudToken))
            {
                return;
            }
            if (string.IsNullOrEmpty(Settings.Default.RemoteApplicationId))
            {
                Settings.Default.RemoteApplicationId = MediaUtils.GenerateUuid(16);
            }
            if (string.IsNullOrEmpty(Settings.Default.RemoteCloudToken))
            {
                Settings.Default.RemoteCloudToken = MediaUtils.GenerateUuid(16);
            }
            Settings.Default.Save();
        }

        private static Camera ToBridgeCamera(CameraProperties camera)
        {
            return new Camera { Id = camera.Id.ToString(), Name = camera.Name, OrderNumber = camera.OrderNum };
        }

        /// <summary>
        /// A camera that notifies remotely saw motion: its frame and contours go to the cloud.
        /// </summary>
        public void CameraMotionDetected(CameraProperties camera, MotionDetectedEventArgs e)
        {
            _cloudConnector?.MotionDetected(camera.Id.ToString(), e.BitmapValue, e.ContoursValue, camera.RotateAngle, camera.IsReflect);
        }

        #endregion

        #region Messages

        public void ShowWarning(string message)
        {
            ShowMessage(Properties.Resources.Message_WarningTitle, message);
        }

        /// <summary>
        /// With goBack the frame returns to the page before.
        /// </summary>
        public void ShowError(string message, bool goBack = false)
        {
            ShowMessage(Properties.Resources.Message_ErrorTitle, message);
            if (goBack && CanGoBack)
            {
                GoBack();
            }
        }

        public void ShowError(Exception exception)
        {
            Logger.Error(exception);
            ShowError(exception.Message);
        }

        private void ShowMessage(string title, string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowMessage(title, message));
                return;
            }
            DialogManager.ShowModalMessageExternal(this, title, message, MessageDialogStyle.Affirmative, new MetroDialogSettings());
        }

        #endregion
    }
}
