using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Tools;
using Const = IpCameraViewer.Tools.Static.Const;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// The cameras frame: a tile for each enabled camera; choosing one opens its Cameras frame.
    /// </summary>
    public partial class CamerasPage : Page
    {
        public CamerasPage(IEnumerable<CameraProperties> cameras)
        {
            InitializeComponent();
            _cameras.ItemsSource = cameras.Where(c => c.IsEnabled).ToList();
        }

        private void Camera_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).ChangeFrame(Const.Frames.Cameras, (long)((Button)sender).Tag);
        }
    }
}
