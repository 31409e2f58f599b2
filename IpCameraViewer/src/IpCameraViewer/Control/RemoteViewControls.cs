using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Tools;
using IPCameraViewer.Tools;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// The steps of one way to view a camera remotely: a heading, the value to give (with its copy
    /// button), the button that opens the link, and the link's QR code.
    /// </summary>
    public class RemoteViewControl : UserControl
    {
        private readonly TextBox _value = new TextBox { IsReadOnly = true, MinWidth = 300, Margin = new Thickness(0, 5, 5, 5) };
        private readonly Image _qr = new Image { Width = 200, Height = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        private readonly TextBlock _message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private long _cameraId;

        protected RemoteViewControl(string heading, string setValueStep, string copyTooltip, string openStep)
        {
            var steps = new StackPanel { Margin = new Thickness(10) };
            steps.Children.Add(new TextBlock { Text = heading, FontSize = 18, TextWrapping = TextWrapping.Wrap });
            if (setValueStep != null)
            {
                steps.Children.Add(new TextBlock { Text = Properties.Resources.RemoteViewBrowser_Step + " 1. " + setValueStep, Margin = new Thickness(0, 10, 0, 0) });
                var copy = new Button { Content = copyTooltip, Margin = new Thickness(0, 5, 0, 5), Padding = new Thickness(10, 2, 10, 2) };
                copy.Click += (s, e) => Clipboard.SetText(_value.Text);
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(_value);
                row.Children.Add(copy);
                steps.Children.Add(row);
            }
            if (openStep != null)
            {
                var open = new Button { Content = openStep, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 2, 10, 2) };
                open.Click += (s, e) => { if (!string.IsNullOrEmpty(Link)) Process.Start(Link); };
                steps.Children.Add(new TextBlock { Text = Properties.Resources.RemoteViewBrowser_Step + " 2.", Margin = new Thickness(0, 10, 0, 5) });
                steps.Children.Add(open);
            }
            steps.Children.Add(_qr);
            steps.Children.Add(_message);
            Content = steps;
        }

        /// <summary>
        /// The link that the open button opens and the QR code carries.
        /// </summary>
        protected string Link { get; private set; }

        public long CameraId
        {
            get { return _cameraId; }
            set
            {
                _cameraId = value;
                try
                {
                    string link = GetRemoteViewLink(value);
                    Show(GetValue(link), link);
                }
                catch (Exception ex)
                {
                    _message.Text = ex.Message;
                    Monitoring.Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// What the user gives in the first step; the link itself unless a way needs another value.
        /// </summary>
        protected virtual string GetValue(string link)
        {
            return link;
        }

        protected void Show(string value, string link)
        {
            _value.Text = value;
            Link = link;
            _qr.Source = MediaUtils.QrToBitmapSource(MediaUtils.GenerateQr(link));
        }

        /// <summary>
        /// The camera's remote view link: its outputs are asked from the remote service and kept
        /// with the camera, then the link is the output that MediaUtils.GetRemoteViewLink picks.
        /// </summary>
        protected static string GetRemoteViewLink(long cameraId)
        {
            CameraProperties camera = CameraProperties.GetInstance(cameraId, true);
            RemoteAccessSettings settings = ApplicationProperties.RemoteAccessSettings;
            var links = RemoteConnector.GetInstance(settings.ApplicationId, settings.AuthPassword, new[] { cameraId }).RetrieveLinks();
            var root = links?.FirstOrDefault(r => r.cameraId == cameraId);
            if (root != null)
            {
                camera.RemoteInput = root.input;
                camera.RemoteOutputs = root.output.ToDictionary(o => o.key, o => o.value);
                camera.Save();
            }
            return MediaUtils.GetRemoteViewLink(camera);
        }
    }

    public class RemoteViewBrowserControl : RemoteViewControl
    {
        public RemoteViewBrowserControl()
            : base(Properties.Resources.RemoteViewBrowser_ViewRemotely, Properties.Resources.RemoteViewBrowser_SetLink,
                   Properties.Resources.RemoteViewBrowser_CopyTooltip, Properties.Resources.RemoteViewBrowser_OpenBrowser)
        {
        }
    }

    /// <summary>
    /// The bot is given the application's id (a GUID); the open button opens the camera's link.
    /// </summary>
    public class RemoteViewTelegramControl : RemoteViewControl
    {
        public RemoteViewTelegramControl()
            : base(Properties.Resources.RemoteViewTelegram_ViewRemotely, Properties.Resources.RemoteViewTelegram_SetAppId + " " + Properties.Resources.RemoteViewTelegram_AppId,
                   Properties.Resources.RemoteViewTelegram_CopyAppId, Properties.Resources.RemoteViewTelegram_OpenBot)
        {
        }

        protected override string GetValue(string link)
        {
            return ApplicationProperties.RemoteAccessSettings.ApplicationId;
        }
    }

    /// <summary>
    /// The applications for Android, by the QR code of the vendor's site.
    /// </summary>
    public class RemoteViewAndroidControl : RemoteViewControl
    {
        public RemoteViewAndroidControl()
            : base(Properties.Resources.RemoteViewAndroid_Download, null, null, null)
        {
            Show(null, "http://www.vendor.example");
        }
    }
}
