/*
 * Drives the page for adding a camera, either a local capture device chosen by a webcam-prefixed
 * path or a network device found by a background URL search. A network search runs a PathFinder
 * inside a BackgroundWorker. It streams per-URL progress rows into a report panel through
 * ShowSearchingProgress, and hands the resulting CameraProperties to CheckSuccess. CheckSuccess
 * may prompt for credentials, then saves the camera and navigates to its properties, or shows a
 * failure. The _isLeaving flag, the cancellation token source and the worker are shared across
 * these steps, so every callback checks _isLeaving before touching the UI. The LAN device list and
 * webcam list are filled from the main window's scan results and a separate background query.
 */
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using IPCameraViewer.Tools;
using MahApps.Metro.Controls.Dialogs;
using MJPEGProcessor;
using Monitoring;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Const = IpCameraViewer.Tools.Static.Const;

namespace IpCameraViewer.Pages
{
	/// <summary>
	/// Interaction logic for AddCamera.xaml
	/// </summary>
	public partial class AddCamera : Page, System.ComponentModel.INotifyPropertyChanged
	{
		#region Fields
		//--------------------------------------------------------------------------------

		private BackgroundWorker _backgroundWorker;
		/// <summary>
		/// Created fresh for each network search and cancelled first when another search starts;
		/// ShowSearchingProgress also reads its IsCanceled flag to drop late progress reports.
		/// </summary>
		private PathFinder _pathFinder;
		/// <summary>
		/// Token handed to the worker as its argument; cancelled by Interrupt, by leaving the page,
		/// or by the start of a new search.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Set once the page starts leaving; background callbacks and loops test it so they stop
		/// updating controls of a page being torn down.
		/// </summary>
		private bool _isLeaving;
		/// <summary>
		/// Backing field for GeneralProgressMessage; null or whitespace makes the getter fall back
		/// to the default searching message.
		/// </summary>
		private string _progressMessage;
		/// <summary>
		/// Reset at the start of each search, set by ShowSearchingProgress when any URL reports
		/// NeedAuth. CheckSuccess reads it to add the credentials hint to the failure message.
		/// </summary>
		private bool _needCorrectLoginAndPassword;

		//--------------------------------------------------------------------------------
		#endregion

		#region Constructor
		//--------------------------------------------------------------------------------

		public AddCamera()
		{
			InitializeComponent();

			// ParentWindow is read from Application.Current.MainWindow, so the main window must
			// already exist when this page is constructed.
			MainWindow mainWindow = ParentWindow;

			mainWindow.ListDevicesChanged += DevicesList_Changed;

			// If the scan already finished, the icons are switched and the list is filled now.
			// Otherwise both happen when the event fires.
			if (ParentWindow.IsLanScanned == true)
				LanScanned(this, EventArgs.Empty);
			else
				mainWindow.LanScanned += LanScanned;

			// The webcam list is only queried when its expander is shown; otherwise its progress
			// indicator and icon keep their default visibility.
			if (_webCamerasList.Visibility == Visibility.Visible)
				LoadWebcamerasList();

			// Each user-facing action on this page refreshes the parent window's idle timestamp.
			ParentWindow.IdleSinceDateTime = DateTime.Now;

		//--------------------------------------------------------------------------------
		}

		#endregion

		#region Properties
		//--------------------------------------------------------------------------------

		public IList<CheckedPath> CheckedPaths
		{
			// Exposed for binding; the setter raises change notification so a replaced list
			// rebinds.
			get { return _checkedPaths; }
			set { _checkedPaths = value; NotifyPropertyChanged("CheckedPaths"); }
		}
		private IList<CheckedPath> _checkedPaths = new System.Collections.ObjectModel.ObservableCollection<CheckedPath>();


		private MainWindow ParentWindow
		{
			// Always casts the application's main window, so this throws if the main window is
			// another type.
			get { return (MainWindow)Application.Current.MainWindow; }
		}


		public string GeneralProgressMessage
		{
			// An empty or whitespace message shows the default searching text instead, so clearing
			// _progressMessage restores the default.
			get { return string.IsNullOrWhiteSpace(_progressMessage) ? Properties.Resources.AddCamera_TryingToFindSource_Message : _progressMessage; }
			// Setting a message also counts as activity and refreshes the parent window's idle
			// timestamp.
			set { _progressMessage = value; ParentWindow.IdleSinceDateTime = DateTime.Now; NotifyPropertyChanged("GeneralProgressMessage"); }
		}


		/// <summary>
		/// Обнаруженные устройства в локальной сети
		/// </summary>
		public IList<LocalIPInfo> LANDevices
		{
			get
			{
				// Forwards the main window's scanned device list, so this page never owns or
				// copies the devices it marks as seen.
				if (ParentWindow != null)
					return ParentWindow.LANDevices;
				else
					return null;
			}
		}
		/// <summary>
		/// Starts visible and is collapsed by LanScanned; UpdateDevicesList uses it to decide
		/// whether to append the scan-in-progress placeholder.
		/// </summary>
		private Visibility _lanScanProgressVisibility = Visibility.Visible;

		public Visibility LanScanProgressVisibility
		{
			get { return _lanScanProgressVisibility; }
			set { _lanScanProgressVisibility = value; NotifyPropertyChanged("LanScanProgressVisibility"); }
		}
		/// <summary>
		/// Backing field for AddFromLanIconVisibility; starts collapsed until the LAN scan
		/// finishes.
		/// </summary>
		private Visibility _addFromLanIconVisibility = Visibility.Collapsed;

		public Visibility WebcamScanProgressVisibility
		{
			get { return _webcamScanProgressVisibility; }
			set { _webcamScanProgressVisibility = value; NotifyPropertyChanged("WebcamScanProgressVisibility"); }
		}
		/// <summary>
		/// Stays visible until the webcam query returns a non-null result.
		/// </summary>
		private Visibility _webcamScanProgressVisibility = Visibility.Visible;

		public Visibility AddFromLanIconVisibility
		{
			get { return _addFromLanIconVisibility; }
			set { _addFromLanIconVisibility = value; NotifyPropertyChanged("AddFromLanIconVisibility"); }
		}

		public Visibility AddWebcamIconVisibility
		{
			get { return _addWebcamIconVisibility; }
			set { _addWebcamIconVisibility = value; NotifyPropertyChanged("AddWebcamIconVisibility"); }
		}
		/// <summary>
		/// Starts collapsed and becomes visible only when the webcam list loads.
		/// </summary>
		private Visibility _addWebcamIconVisibility = Visibility.Collapsed;


		/// <summary>
		/// Two shades of the same grey with different alpha, alternated as row backgrounds in the
		/// search report.
		/// </summary>
		readonly Brush _gridColor1 = new SolidColorBrush(Color.FromArgb(153, 91, 91, 91));
		readonly Brush _gridColor2 = new SolidColorBrush(Color.FromArgb(85, 91, 91, 91));

		//--------------------------------------------------------------------------------
		#endregion

		#region Handlers
		//--------------------------------------------------------------------------------

		private void LoadWebcamerasList()
		{
			// Queries webcams off the UI thread; an exception is logged and leaves Result null.
			var bw = new BackgroundWorker();
			bw.DoWork += (obj, args) =>
			{
				try
				{
					args.Result = MediaUtils.GetWebCameras();
				}
				catch (Exception exc)
				{
					Logger.Error(exc);
				}
			};
			bw.RunWorkerCompleted += (obj, args) =>
			{
				// Marshalled to the dispatcher before touching controls; BackgroundWorker raises
				// RunWorkerCompleted on the starting thread only when it has a synchronization
				// context.
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					// On a null result the progress indicator stays visible and the add icon stays
					// hidden.
					if (args.Result != null)
					{
						_webCamerasList.ItemsSource = (List<WebCameraInfo>)args.Result;
						WebcamScanProgressVisibility = Visibility.Collapsed;
						AddWebcamIconVisibility = Visibility.Visible;
					}

					// An empty or failed query greys out and disables the list, so there is
					// nothing to click.
					if (_webCamerasList.Items == null || _webCamerasList.Items.Count == 0)
					{
						_webCamerasList.IsEnabled = false;
						_webCamerasList.Opacity = 0.2;
					}
				}), System.Windows.Threading.DispatcherPriority.DataBind);
			};
			bw.RunWorkerAsync();
		}


		private void CancelAllWebRequests()
		{
			// Runs the cancel on a worker thread so the UI does not block; any exception is
			// swallowed.
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += (object d, DoWorkEventArgs e) =>
			{
				try
				{
					MediaUtils.CancelAllWebRequests();
				}
				catch (Exception)
				{
				}
			};
			bw.RunWorkerAsync();
		}


		/// <summary>
		/// Отмена добавления камеры
		/// </summary>
		private void _buttonCancel_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			ParentWindow.IdleSinceDateTime = DateTime.Now;
			// Clears the form before leaving so no URL or credentials remain in the controls.
			_cameraUrl.Clear();
			_login.Clear();
			_password.Clear();
			_checkedPaths.Clear();

			// Must run before switching frames so pending searches are cancelled and callbacks see
			// _isLeaving.
			PrepareToLeavePage();
			ParentWindow.ChangeFrame(Const.Frames.List);
		}


		/// <summary>
		/// Автоматическое добавление камеры
		/// </summary>
		private void _buttonSave_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Lowercased before the prefix check, so the webcam path prefix matches in any letter
			// case.
			if (_cameraUrl.Text.ToLower().StartsWith(Const.WEBCAMERA_PATH_PREFIX))
			{
				ConnectLocalSource();
			}
			else
			{
				ConnectNetworkDevice();
			}
		}


		/// <summary>
		/// Подключает локальное устройство.
		/// </summary>
		private void ConnectLocalSource()
		{
			string path = _cameraUrl.Text.Trim();
			// The device name is the path with the webcam prefix removed.
			string name = path.Replace(Const.WEBCAMERA_PATH_PREFIX, "");
			string soundSource = null;
			try
			{
				// Takes only the first sound capture device as the audio source; with none, or on
				// an exception, the camera has no sound source.
				IEnumerable<MediaUtils.DirectSoundDeviceInfo> soundDevices = MediaUtils.GetSoundCaptureDevices();
				if (soundDevices != null)
				{
					using (var iter = soundDevices.GetEnumerator())
					{
						if (iter.MoveNext() == true)
						{
							var device = iter.Current;
							soundSource = device.Description;
						}
					}
				}
			}
			catch (Exception exc)
			{
				Logger.Error(exc);
			}

			// Built with PathStatus Success and a non-Http stream mode, so CheckSuccess saves it
			// straight away without prompting or probing.
			var camera = new CameraProperties()
			{
				Path = path,
				Name = name,
				Type = "webcamera",
				OrderNum = -1,
				StreamMode = Const.StreamMode.LocalCaptureDevice,
				SoundSource = soundSource,
				TransportProtocol = Const.TransportProtocol.UDP,
				ArchiveSize = MediaUtils.GetDefaultArchiveSize(MainWindow.LicenseEdition),
				AudioTracksCounter = 0,
				IsEnabled = true,
				PathStatus = Const.PathStatus.Success
			};
			CheckSuccess(camera);
		}


		/// <summary>
		/// Подключает сетевое устройство.
		/// </summary>
		private void ConnectNetworkDevice()
		{
			try
			{
				bool isOnvifChecked = _checkOnvif.IsChecked == true;
				bool isRtspChecked = _checkRtsp.IsChecked == true;
				bool isMjpegChecked = _checkMjpeg.IsChecked == true;

				string cameraHost = null;
				int cameraPort = 0;
				string protocol = null;
				string login = null;
				string pwd = null;
				string url = null;
				string cameraOriginalUrl = null;
				string cameraOriginalLogin = null;
				string cameraOriginalPwd = null;

				// Clears results from any previous search before validating the new input.
				ParentWindow.IdleSinceDateTime = DateTime.Now;
				_checkedPaths.Clear();

				if (string.IsNullOrWhiteSpace(_cameraUrl.Text))
				{
					ParentWindow.ShowWarning(Properties.Resources.AddCamera_SetUrl_Message);
					return;
				}

				_cameraUrl.Text = _cameraUrl.Text.Trim().Replace("RTSP://", "rtsp://").Replace("HTTP://", "http://").Replace("WEBCAM://", "webcam://").Replace("Rtsp://", "rtsp://").Replace("Http://", "http://").Replace("Webcam://", "webcam://");

				//Обработка ссылки для Ubiquiti
				if (_cameraUrl.Text.ToLower().StartsWith("rtsps://"))
				{
					// Rewrites secure rtsp links to plain rtsp, swaps port 7441 for 7447 and drops
					// the "?enableSrtp" query.
					_cameraUrl.Text = _cameraUrl.Text.Replace("rtsps://", "rtsp://").Replace("RTSPS://", "rtsp://").Replace("Rtsps://", "rtsp://");
					_cameraUrl.Text = _cameraUrl.Text.Replace(":7441", ":7447");
					_cameraUrl.Text = _cameraUrl.Text.Replace("?enableSrtp", "");
				}

				// Обработка логина и пароля для камеры.
				if (_checkAuthenticationRequired.IsChecked == true)
				{
					// Попробовать заполнить логин для члена устройства.
					cameraOriginalLogin = _login.Text.Trim();

					// Если логин состоит только из пробелов, и логин содержит пробелы, то вставить весь логин.
					if (cameraOriginalLogin.Length == 0 && _login.Text.Length > 0)
						cameraOriginalLogin = _login.Text;

					// Попробовать заполнить пароль для члена устройства.
					cameraOriginalPwd = _password.Password;

					// With authentication checked, at least one of login or password must be
					// filled; both empty stops with a warning.
					if (string.IsNullOrEmpty(cameraOriginalLogin) == true && string.IsNullOrEmpty(cameraOriginalPwd) == true)
					{
						ParentWindow.ShowWarning(Properties.Resources.AddCamera_SetLoginAndPassword);
						return;
					}
				}

				// Parts come back positionally: protocol, login, password, host, port, path. The
				// port is cast to int, so a different type throws and lands in the outer catch.
				object[] parts = MediaUtils.GetPathParts(_cameraUrl.Text);
				protocol = (string)parts[0];
				login = (string)parts[1];
				pwd = (string)parts[2];
				cameraHost = (string)parts[3];
				cameraPort = (int)parts[4];
				url = (string)parts[5];

				// A URL with no recognisable host stops here with a warning, before any search
				// starts.
				if (cameraHost == null)
				{
					ParentWindow.ShowWarning(Properties.Resources.AddCamera_SetIncorrectIp_Message);
					return;
				}

				// Отметить камеры с таким же IP-адресом как уже проверенные.
				if (LANDevices != null)
				{
					// Flags every scanned LAN device with the same IP as the entered host, then
					// rebinds the list so the flag is shown.
					foreach (LocalIPInfo info in LANDevices)
					{
						if (_isLeaving == true)
							return;

						if (info.IPAddress == cameraHost)
							info.IsAlreadySeen = true;
					}

					UpdateDevicesList();
				}

				cameraOriginalUrl = _cameraUrl.Text.Trim();
				if (cameraOriginalUrl.Contains(":/") == false && cameraOriginalUrl.Contains(":\\") == false)
					cameraOriginalUrl = "http://" + cameraOriginalUrl;

				// Запустить процесс поиска.
				ShowInProgress(true);

				// Stops any earlier search, both its token and its PathFinder, before a new one is
				// created, so two searches never report into the same panel.
				if (_cancellationTokenSource != null && _cancellationTokenSource.Token.CanBeCanceled == true)
				{
					_cancellationTokenSource.Cancel();
				}
				if (_pathFinder != null)
				{
					_pathFinder.Cancel();
				}
				_cancellationTokenSource = new CancellationTokenSource();

				_backgroundWorker = new BackgroundWorker();
				_backgroundWorker.WorkerSupportsCancellation = true;
				_pathFinder = new PathFinder();

				_backgroundWorker.DoWork +=
					(obj, args) =>
					{
						// DoWork runs off the UI thread, so the Save button is disabled through
						// the dispatcher.
						Application.Current.Dispatcher.BeginInvoke(new Action(() => { _buttonSave.IsEnabled = false; }), System.Windows.Threading.DispatcherPriority.DataBind);
						_needCorrectLoginAndPassword = false;

						// Начать поиск.
						CameraProperties cam = _pathFinder.DefineCameraProperties(cameraHost, cameraPort, cameraOriginalUrl, cameraOriginalLogin, cameraOriginalPwd, new bool[] { isOnvifChecked, isRtspChecked, isMjpegChecked }, (CancellationToken)args.Argument, ShowSearchingProgress);

						// Interrupt calls CancelAsync, which sets CancellationPending; the result
						// is then dropped and RunWorkerCompleted skips CheckSuccess.
						if (((BackgroundWorker)obj).CancellationPending == true)
							args.Cancel = true;
						else
							args.Result = cam;
					};
				_backgroundWorker.RunWorkerCompleted +=
					(obj, args) =>
					{
						if (args.Cancelled == false)
						{
							CameraProperties cam = null;
							try
							{
								// Reading Result throws if DoWork threw; the exception is logged
								// and cam stays null, so CheckSuccess reports a failed search.
								cam = (CameraProperties)args.Result;
							}
							catch (Exception exc)
							{
								Logger.Error(exc);
							}
							CheckSuccess(cam);
						}

						// Runs whether or not the search was cancelled, so the Save button is
						// always re-enabled.
						Application.Current.Dispatcher.BeginInvoke(new Action(() => { _buttonSave.IsEnabled = true; ParentWindow.IdleSinceDateTime = DateTime.Now; }), System.Windows.Threading.DispatcherPriority.DataBind);
					};
				// The token is passed as the worker argument and cast back to CancellationToken
				// inside DoWork.
				_backgroundWorker.RunWorkerAsync(_cancellationTokenSource.Token);
			}
			catch (Exception exc)
			{
				// While the page is leaving, exceptions are only logged, not shown.
				if (_isLeaving == false)
				{
					ParentWindow.ShowError(exc);
				}
				ShowInProgress(false);
				Logger.Error(exc);
			}
		}


		/// <summary>
		/// Async void so it can await the login dialog. It is called from the worker's completion
		/// and from ConnectLocalSource, and does nothing once the page is leaving.
		/// </summary>
		private async void CheckSuccess(CameraProperties cam)
		{
			if (_isLeaving)
				return;

			if (cam != null)
			{
				bool userSetPassword = false;
				// Only a NeedAuth status triggers the credentials dialog; every other status goes
				// straight to the checks below.
				bool isAuthenticated = cam.PathStatus != Const.PathStatus.NeedAuth;
				if (!isAuthenticated)
				{
					EnableMainControls(false);
					// RetrieveCredentials returns false on cancel or connection failure, and then
					// nothing more happens here.
					isAuthenticated = await RetrieveCredentials(cam);
					userSetPassword = true;
				}

				if (isAuthenticated)
				{
					// Если логин и пароль указаны пользователем, и есть доступ по HTTP, но нет MJPEG, зачем добавлять это, как MJPEG камера.
					if (userSetPassword && cam.StreamMode == Const.StreamMode.Http && !MjpegDecoder.CheckStream(cam.Path, cam.AuthLogin, cam.AuthPassword, cam.AuthorizationScheme == Const.AuthorizationScheme.Explicit))
					{
						// The extra hint is added unless both the login field and the password
						// field hold non-blank text.
						ParentWindow.ShowError(Properties.Resources.AddCamera_Failed_Message_1 + (!(!string.IsNullOrWhiteSpace(_login.Text) && !string.IsNullOrWhiteSpace(_password.Password)) ? " " + Properties.Resources.AddCamera_Failed_Message_2 : ""));
						cam.PathStatus = Const.PathStatus.Failed;
						SearchFailed();
					}

					else if (cam.PathStatus == Const.PathStatus.Success)
					{
						// Only a Success status saves the camera; the page then prepares to leave
						// before the list refreshes and the frame switches to this camera's
						// properties.
						cam.Save();
						PrepareToLeavePage();
						ParentWindow.UpdateCamerasList();
						ParentWindow.ChangeFrame(Const.Frames.CameraProperties, cam.Id);
					}
					else
					{
						if (_isLeaving == false)
						{
							ParentWindow.ShowError(string.Format(Properties.Resources.AddCamera_FailedToConnect_Message, cam.Path));
							SearchFailed();
						}
					}
				}
			}
			else
			{
				// Message 2 is appended when some URL needed authentication and the checkbox is
				// off, message 3 when it is on; both conditions cannot hold at once.
				ParentWindow.ShowError(Properties.Resources.AddCamera_Failed_Message_1 + (_needCorrectLoginAndPassword == true && _checkAuthenticationRequired.IsChecked != true ? " " + Properties.Resources.AddCamera_Failed_Message_2 : "") + (_needCorrectLoginAndPassword == true && _checkAuthenticationRequired.IsChecked == true ? " " + Properties.Resources.AddCamera_Failed_Message_3 : ""));
				SearchFailed();
			}
		}


		private void SearchFailed()
		{
			// Fills the bar and renames the interrupt button to OK, so the user dismisses the
			// failed search with it; ShowInProgress(false) later restores the Cancel text.
			_progressBar.Value = _progressBar.Maximum;
			GeneralProgressMessage = Properties.Resources.AddCamera_Failed_Message_1;
			_buttonInterruptText.Text = Properties.Resources.General_OK;
		}


		/// <summary>
		/// Запрашивает данные авторизации.
		/// </summary>
		/// <returns>true - пользователь прописал корректные данные.
		/// false - отмена.</returns>
		private async Task<bool> RetrieveCredentials(CameraProperties cam)
		{
			// The negative button lets the user cancel, which makes ShowLoginAsync return null.
			LoginDialogSettings dialogSettings = new() { ColorScheme = MetroDialogColorScheme.Accented, NegativeButtonVisibility = Visibility.Visible };
			LoginDialogData result = await DialogManager.ShowLoginAsync(ParentWindow, Properties.Resources.AddCamera_AuthRequired_Title, Properties.Resources.AddCamera_AuthRequired_Message, dialogSettings);

			if (result == null)
			{
				// Отмена.
				ShowInProgress(false);
				EnableMainControls(true);
				return false;
			}

			cam.AuthLogin = result.Username;
			cam.AuthPassword = result.Password;
			// Starts as Forbidden, so an exception in RemoteUrlExists is treated like rejected
			// credentials and the dialog is shown again.
			System.Net.HttpStatusCode status = System.Net.HttpStatusCode.Forbidden;
			try
			{
				status = MediaUtils.RemoteUrlExists(cam);
			}
			catch (Exception exc)
			{
				Logger.Error(exc);
			}
			if (status == System.Net.HttpStatusCode.Forbidden || status == System.Net.HttpStatusCode.Unauthorized)
			{
				MetroDialogSettings dialogSettings2 = new() { ColorScheme = MetroDialogColorScheme.Accented };
				DialogManager.ShowModalMessageExternal(ParentWindow, Properties.Resources.AddCamera_AuthFailed_Title, Properties.Resources.AddCamera_AuthFailed_Message, MessageDialogStyle.Affirmative, dialogSettings2);
				// Rejected credentials re-prompt by recursion, which only ends on OK, another
				// status, or cancel.
				return await RetrieveCredentials(cam);
			}
			else if (status != System.Net.HttpStatusCode.OK)
			{
				MetroDialogSettings dialogSettings2 = new() { ColorScheme = MetroDialogColorScheme.Accented };
				DialogManager.ShowModalMessageExternal(ParentWindow, Properties.Resources.AddCamera_ConnectionFailed_Title, Properties.Resources.AddCamera_ConnectionFailed_Message, MessageDialogStyle.Affirmative, dialogSettings2);

				// Any other non-OK status ends the prompt as a failure without asking again.
				return false;
			}

			// Marks the camera as reachable so CheckSuccess proceeds to save it.
			cam.PathStatus = Const.PathStatus.Success;
			return true;
		}


		/// <summary>
		/// Включает/Выключает области, зависящие от состояния поиска.
		/// </summary>
		/// <param name="show">true = Состояние поиска; false = Обычное состояния.</param>
		public void ShowInProgress(bool show)
		{
			if (show)
			{
				// Starting a search clears the previous report rows and sets _progressMessage
				// directly, without change notification.
				_panelReport.Children.Clear();
				_buttonInterrupt.IsEnabled = true;
				EnableMainControls(false);
				_progressMessage = null;
				_panelProgressBar.Visibility = Visibility.Visible;
			}
			else
			{
				_buttonInterrupt.IsEnabled = false;
				EnableMainControls(true);
				_panelProgressBar.Visibility = Visibility.Collapsed;
				// Restores the Cancel caption that SearchFailed may have replaced with OK.
				_buttonInterruptText.Text = Properties.Resources.MainWindow_CancelButton;
			}
		}


		/// <summary>
		/// Прерывание поиска ссылок.
		/// </summary>
		private void _buttonInterrupt_Click(object sender, RoutedEventArgs e)
		{
			_buttonInterrupt.IsEnabled = false;
			ParentWindow.IdleSinceDateTime = DateTime.Now;

			// Resets the UI first, then cancels the token, the pending web requests and the
			// worker, so late completion skips CheckSuccess.
			ShowInProgress(false);

			if (_cancellationTokenSource != null)
			{
				_cancellationTokenSource.Cancel();
			}
			CancelAllWebRequests();
			if (_backgroundWorker != null)
			{
				_backgroundWorker.CancelAsync();
			}
		}


		/// <summary>
		/// Добавление ip-адреса в поле camera url из локальной сети.
		/// </summary>
		private void menuIPfromLAN_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Only a left click with the LAN list expanded copies the address; the idle timestamp
			// is refreshed for any click.
			if (e.ChangedButton == MouseButton.Left && _devicesList.IsExpanded)
			{
				// Looks up the row's IP TextBlock by name; when it is not found the URL field is
				// cleared.
				TextBlock ip = ((StackPanel)sender).FindName("_lanIp") as TextBlock;
				if (ip != null)
					_cameraUrl.Text = ip.Text.Trim();
				else
					_cameraUrl.Text = string.Empty;
			}

			ParentWindow.IdleSinceDateTime = DateTime.Now;
		}


		/// <summary>
		/// Добавление webcam - url в поле camera url.
		/// </summary>
		private void menuPathFromWebcamsList_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && _webCamerasList.IsExpanded)
			{
				// Builds a webcam path from the prefix and the trimmed device name, which routes
				// Save to ConnectLocalSource.
				TextBlock deviceName = ((StackPanel)sender).FindName("_webcamName") as TextBlock;
				if (deviceName != null)
					_cameraUrl.Text = $"{Const.WEBCAMERA_PATH_PREFIX}{deviceName.Text.Trim()}";
				else
					_cameraUrl.Text = string.Empty;
			}

			ParentWindow.IdleSinceDateTime = DateTime.Now;
		}


		//--------------------------------------------------------------------------------
		#endregion

		#region Functions
		//--------------------------------------------------------------------------------

		/// <summary>
		/// Подготовка перед уходом со страницы
		/// </summary>
		private void PrepareToLeavePage()
		{
			try
			{
				// Set first so callbacks already queued on the dispatcher see it and stop updating
				// the page.
				_isLeaving = true;
				EnableMainControls(false);

				try
				{
					// A failing cancel is logged on its own so the pending web requests are still
					// cancelled.
					if (_cancellationTokenSource != null)
					{
						_cancellationTokenSource.Cancel();
					}
				}
				catch (Exception exc)
				{
					Logger.Error(exc);
				}

				CancelAllWebRequests();
			}
			catch (Exception exc)
			{
				Logger.Error(exc);
			}
		}


		/// <summary>
		/// Управляет доступностью главных контролов.
		/// </summary>
		/// <param name="enable"></param>
		private void EnableMainControls(bool enable)
		{
			// Disables the whole form together with both buttons.
			_form.IsEnabled = enable;
			_buttonSave.IsEnabled = enable;
			_buttonCancel.IsEnabled = enable;
		}

		/// <summary>
		/// Show\Hide fields enter login &amp; password
		/// </summary>
		private void CheckAuthenticationRequired_Checked(object sender, RoutedEventArgs e)
		{
			ParentWindow.IdleSinceDateTime = DateTime.Now;
			// The panel can still be null while the page is initialising, so the handler does
			// nothing then.
			if (_panelAuthData != null)
			{
				if (_checkAuthenticationRequired.IsChecked == true)
					_panelAuthData.Visibility = Visibility.Visible;
				else
					_panelAuthData.Visibility = Visibility.Collapsed;
				// Toggling the checkbox clears any typed credentials, whether the panel is shown
				// or hidden.
				_login.Clear();
				_password.Clear();
			}
		}


		/// <summary>
		/// Progress callback passed to PathFinder and called from the search thread. The result
		/// tuple holds an id, the URL and its status; a null currentValue advances the bar by one.
		/// </summary>
		private void ShowSearchingProgress(int? currentValue, int? maxValue, Tuple<int, string, Const.PathStatus> result, string generalMessage)
		{
			// Checked before and again inside the dispatched action, because the page may start
			// leaving or the search be cancelled in between.
			if (_isLeaving || Application.Current == null || (_pathFinder != null && _pathFinder.IsCanceled))
				return;

			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				ParentWindow.IdleSinceDateTime = DateTime.Now;
				if (_isLeaving == false && (_pathFinder == null || _pathFinder.IsCanceled == false))
				{
					if (maxValue != null)
						_progressBar.Maximum = (int)maxValue;

					if (currentValue != null)
						_progressBar.Value = (int)currentValue;
					else
						_progressBar.Value++;

					if (generalMessage != null)
						GeneralProgressMessage = generalMessage;

					Label status = null;
					DockPanel panel = null;

					if (result != null)
					{
						// Each report row is a DockPanel whose children are a hidden TextBox with
						// the result id, the URL label and the status label; the id text finds an
						// existing row.
						foreach (var child in _panelReport.Children)
						{
							if (_isLeaving)
								return;

							if (child is DockPanel && ((DockPanel)child).Children[0] is TextBox && ((TextBox)((DockPanel)child).Children[0]).Text == result.Item1.ToString())
							{
								status = ((DockPanel)child).Children[2] as Label;
								panel = (DockPanel)child;
								break;
							}
						}

						if (status != null)
						{
							// An existing row whose status becomes PortClosed or Failed is hidden
							// rather than removed, so row indices and colours stay put.
							if (result.Item3 == Const.PathStatus.PortClosed || result.Item3 == Const.PathStatus.Failed)
							{
								panel.Visibility = Visibility.Collapsed;
							}
							else
							{
								status.Content = GetStatusContent(result.Item3);
							}
						}
						else
						{
							// Colour alternates on the current row count, hidden rows included;
							// the first row (count 0) gets _gridColor2 and the second gets
							// _gridColor1.
							DockPanel dockPanel = new() { Background = _panelReport.Children.Count % 2 > 0 ? _gridColor1 : _gridColor2 };

							TextBox tb = new() { Text = result.Item1.ToString(), Visibility = Visibility.Collapsed };
							dockPanel.Children.Add(tb);

							// The URL is shown with its credentials stripped by EscapePassword.
							Label label = new() { Foreground = Brushes.White, FontSize = 16, Content = EscapePassword(result.Item2) };
							dockPanel.Children.Add(label);

							Label statusLabel = new() { HorizontalContentAlignment = HorizontalAlignment.Right, Content = GetStatusContent(result.Item3) };
							dockPanel.Children.Add(statusLabel);

							_panelReport.Children.Add(dockPanel);
						}

						// Recorded so a failed search can tell the user credentials were needed.
						if (result.Item3 == Const.PathStatus.NeedAuth)
							_needCorrectLoginAndPassword = true;
					}
				}
			}), System.Windows.Threading.DispatcherPriority.DataBind);
		}


		/// <summary>
		/// Maps a status to an 18-pixel icon shaped by the OpacityMask of a resource rectangle; any
		/// status not listed gets an indeterminate progress bar.
		/// </summary>
		private Object GetStatusContent(Const.PathStatus status)
		{
			switch (status)
			{
				case Const.PathStatus.Failed:
					System.Windows.Shapes.Rectangle iconPageDelete = (System.Windows.Shapes.Rectangle)TryFindResource("_iconPageDelete");
					return new System.Windows.Shapes.Rectangle()
					{
						Margin = new Thickness(0, 0, 10, 0),
						Fill = Brushes.Silver,
						Width = 18,
						Height = 18,
						OpacityMask = iconPageDelete.OpacityMask,
						ToolTip = Properties.Resources.AddCamera_ScanResultIncorrect_Message
					};
				case Const.PathStatus.PortClosed:
					System.Windows.Shapes.Rectangle iconPortDelete = (System.Windows.Shapes.Rectangle)TryFindResource("_iconPageDelete");
					return new System.Windows.Shapes.Rectangle()
					{
						Margin = new Thickness(0, 0, 10, 0),
						Fill = Brushes.Silver,
						Width = 18,
						Height = 18,
						OpacityMask = iconPortDelete.OpacityMask,
						ToolTip = Properties.Resources.AddCamera_PortClosed_Tooltip
					};
				case Const.PathStatus.Success:
					System.Windows.Shapes.Rectangle iconPageFound = (System.Windows.Shapes.Rectangle)TryFindResource("_iconPageFound");
					return new System.Windows.Shapes.Rectangle()
					{
						Fill = Brushes.Silver,
						Width = 18,
						Height = 18,
						Margin = new Thickness(0, 0, 10, 0),
						OpacityMask = iconPageFound.OpacityMask,
						ToolTip = Properties.Resources.AddCamera_UrlCorrect_Tooltip
					};
				case Const.PathStatus.NeedAuth:
					System.Windows.Shapes.Rectangle iconPageNeedAuth = (System.Windows.Shapes.Rectangle)TryFindResource("_iconPageNeedAuth");
					return new System.Windows.Shapes.Rectangle()
					{
						Fill = new SolidColorBrush(Color.FromRgb(242, 120, 75)),
						Width = 18,
						Height = 18,
						Margin = new Thickness(0, 0, 10, 0),
						OpacityMask = iconPageNeedAuth.OpacityMask,
						ToolTip = Properties.Resources.AddCamera_UrlNeedAuth_Tooltip
					};
				case Const.PathStatus.Open:
					System.Windows.Shapes.Rectangle iconPortFound = (System.Windows.Shapes.Rectangle)TryFindResource("_iconPortFound");
					System.Windows.Shapes.Rectangle label = new()
					{
						Fill = TryFindResource("IconsBrush") is SolidColorBrush brush ? brush : Brushes.Silver,
						Width = 18,
						Height = 18,
						Margin = new Thickness(0, 0, 10, 0),
						OpacityMask = iconPortFound.OpacityMask,
						ToolTip = Properties.Resources.AddCamera_PortOpen_Tooltip
					};
					return label;
				default:
					ProgressBar progress = new() { Width = 140, Height = 18, IsIndeterminate = true, ToolTip = Properties.Resources.AddCamera_UrlChecking_Tooltip };
					return progress;
			}
		}


		private string EscapePassword(string url)
		{
			int protocolEndPos = url.IndexOf("://") + 3;
			int credentialsEndPos = url.IndexOf('@');
			// With no '@', or an '@' before the scheme end, the URL is returned unchanged.
			if (credentialsEndPos != -1 && credentialsEndPos - protocolEndPos > 0)
				url = url.Remove(protocolEndPos, credentialsEndPos - protocolEndPos + 1);
			return url;
		}


		public void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}


		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


		/// <summary>
		/// Main window device list changes are ignored once the page is leaving.
		/// </summary>
		private void DevicesList_Changed(object sender, EventArgs e)
		{
			if (_isLeaving == false)
				UpdateDevicesList();
		}


		private void UpdateDevicesList()
		{
			// During the scan a new list is built with a placeholder row at the end, so the bound
			// ItemsSource is replaced on each update.
			IList<LocalIPInfo> list = new List<LocalIPInfo>();
			if (LanScanProgressVisibility == Visibility.Visible && LANDevices != null)
			{
				foreach (var device in LANDevices)
				{
					if (_isLeaving)
						return;

					list.Add(device);
				}
				var fakeDevice = new LocalIPInfo(string.Empty, string.Empty) { IsFakeItem = true, Description = Properties.Resources.AddCamera_ScanInProgress_Message };
				list.Add(fakeDevice);
			}
			else
			{
				// After the scan the main window's own list is bound directly, without the
				// placeholder.
				list = LANDevices;
			}

			_devicesList.ItemsSource = list;
		}


		/// <summary>
		/// Event form used both as the LanScanned handler and as a direct call from the
		/// constructor; it switches the icons, then rebuilds the list without the placeholder.
		/// </summary>
		private void LanScanned(object sender, EventArgs eventArgs)
		{
			LanScanned();
			UpdateDevicesList();
		}


		/// <summary>
		/// Collapsing the scan progress is what makes UpdateDevicesList stop adding the
		/// placeholder.
		/// </summary>
		private void LanScanned()
		{
			LanScanProgressVisibility = Visibility.Collapsed;
			AddFromLanIconVisibility = Visibility.Visible;
		}


		private void ProtocolTrigger_OnClick(object sender, RoutedEventArgs e)
		{
			ParentWindow.IdleSinceDateTime = DateTime.Now;

			if (sender is ToggleButton)
			{
				ToggleButton btn = (ToggleButton)sender;
				TextBlock content = btn.Content as TextBlock;
				if (content != null)
				{
					if (btn.IsChecked == true)
					{
						// A checked protocol toggle shows plain text, an unchecked one is struck
						// through.
						content.TextDecorations = null;
					}
					else
					{
						content.TextDecorations = TextDecorations.Strikethrough;
					}
				}
			}
		}


		private void _cameraUrl_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Acts only on transitions, using _panelSearchFor.IsEnabled as the current mode, so
			// typing within one mode does not reset the controls.
			if (_cameraUrl.Text.ToLower().StartsWith(Const.WEBCAMERA_PATH_PREFIX) && _panelSearchFor.IsEnabled)
			{
				// Отключить настройки для локального ресурса.
				_checkAuthenticationRequired.IsChecked = false;
				// Local sources do not use authentication or protocol choices, so both are
				// switched off and dimmed.
				_checkAuthenticationRequired.IsEnabled = false;
				_checkAuthenticationRequired.Opacity = 0.5;
				_panelSearchFor.IsEnabled = false;
				_panelSearchFor.Opacity = 0.5;
			}
			else if (!_cameraUrl.Text.ToLower().StartsWith(Const.WEBCAMERA_PATH_PREFIX) && !_panelSearchFor.IsEnabled)
			{
				// Switching back to a network URL re-enables the controls but leaves the
				// authentication checkbox unchecked.
				_checkAuthenticationRequired.IsEnabled = true;
				_checkAuthenticationRequired.Opacity = 1;
				_panelSearchFor.IsEnabled = true;
				_panelSearchFor.Opacity = 1;
			}
		}


		//--------------------------------------------------------------------------------
		#endregion
	}



}
