/*
 * Fetches the demo camera configuration on a background worker and copies it over the
 * configuration file, then refreshes the window's camera list. The server copy is used when it
 * exists; otherwise the one bundled as an application resource is used. A one-shot timer started
 * at the same time moves to the all-cameras frame after IMPORT_DELAY seconds, whether or not the
 * import has finished. The interrupt button stops that timer, cancels the token the worker
 * receives as its argument, and leaves at once.
 */
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using System.Windows.Controls;
using System.ComponentModel;
using System;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using IpCameraViewer.Properties;
using System.IO;
using System.Net;
using System.Windows.Resources;

namespace IpCameraViewer.Pages
{ 
    public partial class ImportTestCameras : Page
    {
        private CancellationTokenSource _cancellationTokenSource;
        private bool _isConfigImported;
        private DispatcherTimer _dispatcherTimer;
        private BackgroundWorker _backgroundWorker;
        private bool _isLeaving;

        private MainWindow ParentWindow { get { return (MainWindow)System.Windows.Application.Current.MainWindow; } }

        public ImportTestCameras()
        {
            InitializeComponent();
            ImportCamerasList();

            ParentWindow.IdleSinceDateTime = DateTime.MaxValue;
        }
        
        private void ImportCamerasList()
        {
            // A fresh token source is made for each import; its token is the DoWork argument and
            // the interrupt button cancels it.
            _cancellationTokenSource = new CancellationTokenSource();

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.DoWork += (d, e) =>
            {
                // The folder is created first so that File.Create below has a directory to write
                // into.
                DirectoryInfo directory = new DirectoryInfo(Const.ApplicationPath);
                if (!directory.Exists)
                    directory.Create();

                Stream sourceFile;
                // The whole server file is held in memory before anything is written to disk.
                if (MediaUtils.RemoteFileExists(Const.DemoConfig_ServerPath))
                {
                    byte[] data = null;
                    using (WebClient webClient = new WebClient())
                        data = webClient.DownloadData(new Uri(Const.DemoConfig_ServerPath));

                    sourceFile = new MemoryStream(data);
                }
                else
                {
                    // This is the fallback when the server copy is not found.
                    StreamResourceInfo sr = Application.GetResourceStream(new Uri(Const.DemoConfig_LocalPath));
                    sourceFile = sr.Stream;
                }

                // An interrupt during the download leaves the configuration file as it was.
                if (((CancellationToken)e.Argument).IsCancellationRequested)
                    return;

                // Copies in 32768-byte chunks until Read returns 0; File.Create truncates any
                // existing configuration file.
                byte[] buffer = new byte[32768];

                using (BinaryReader readerStream = new BinaryReader(sourceFile))
                {
                    using (BinaryWriter writerStream = new BinaryWriter(System.IO.File.Create(Const.ConfigFilePath)))
                    {
                        int count;
                        while ((count = readerStream.Read(buffer, 0, buffer.Length)) > 0)
                            writerStream.Write(buffer, 0, count);

                        writerStream.Close();
                    }

                    readerStream.Close();
                }
        };
            _backgroundWorker.RunWorkerCompleted += (d, e) =>
            {
                // Runs on the UI thread even when DoWork threw, so the list is refreshed whether
                // or not the copy succeeded; a failure is shown.
                if (e.Error != null)
                {
                    ParentWindow.ShowError(e.Error);
                }
                _isConfigImported = true;
                ParentWindow.UpdateCamerasList();
            };

            // The worker and the timer start together, and neither waits for the other.
            _backgroundWorker.RunWorkerAsync(_cancellationTokenSource.Token);

            StartTryoutTimer();
        }

        private void StartTryoutTimer()
        {
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += DispatcherTimer_Tick;
            // The interval is built from whole seconds, so IMPORT_DELAY is a count of seconds.
            _dispatcherTimer.Interval = new TimeSpan(0, 0, Const.IMPORT_DELAY);
            _dispatcherTimer.Start();
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes the timer fire only once, so the frame changes a
            // single time.
            _dispatcherTimer.Stop();
            _dispatcherTimer.IsEnabled = false;

            ParentWindow.ChangeFrame(Const.Frames.AllCameras);
        }

        private void _buttonInterrupt_Click(object sender, RoutedEventArgs e)
        {
            _buttonInterrupt.IsEnabled = false;
            _panelProgressBar.Visibility = Visibility.Hidden;

            // The timer would leave this page again later.
            _dispatcherTimer?.Stop();

            // The worker checks the token before it overwrites the configuration file; the copy
            // itself, once begun, runs to completion.
            if (_backgroundWorker != null)
            {
                try
                {
                    // DoWork reads only the token passed as its argument, never the worker's own
                    // cancellation flag.
                    _backgroundWorker.CancelAsync();
                }
                catch { }
            }

            if (_cancellationTokenSource != null)
            {
                try
                {
                    _cancellationTokenSource.Cancel();
                }
                catch { }
            }

            // The page is left at once; RunWorkerCompleted can still fire afterwards and refresh
            // the camera list.
            ParentWindow.ChangeFrame(Const.Frames.AllCameras);
        }
    }
}
