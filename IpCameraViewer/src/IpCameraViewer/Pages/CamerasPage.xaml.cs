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
    /// The cameras frame: each enabled camera's live image with its order number, as many as the
    /// licence edition allows, in their order; choosing one opens its Cameras frame.
    /// </summary>
    public partial class CamerasPage : Page
    {
        public CamerasPage(IEnumerable<CameraProperties> cameras)
        {
            InitializeComponent();
            var enabledCameras = cameras.Where(c => c.IsEnabled).ToList();
            int allowedCameras = MediaUtils.GetAllowedNumberOfCameras(MainWindow.LicenseEdition);
            if (enabledCameras.Count > allowedCameras)
            {
                _freeVersionMessage.Visibility = Visibility.Visible;
            }
            foreach (var camera in enabledCameras.Take(allowedCameras))
            {
                var tile = new Button { Width = 320, Height = 240, Margin = new Thickness(5), Tag = camera.Id, ToolTip = camera.Name, Content = new CameraView(camera, true) };
                tile.Click += Camera_Click;
                _cameras.Children.Add(tile);
            }
        }

        private void Camera_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).ChangeFrame(Const.Frames.Cameras, (long)((Button)sender).Tag);
        }
    }
}
