using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Tools;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// The Cameras frame of one camera.
    /// </summary>
    public partial class CameraPage : Page
    {
        private readonly CameraProperties _cameraProperties;

        public CameraPage(long cameraId)
        {
            InitializeComponent();
            _cameraProperties = CameraProperties.GetInstance(cameraId, true);
            if (_cameraProperties == null)
            {
                throw new System.Exception(Properties.Resources.LiveView_CameraProperties_Error);
            }
            _name.Text = _cameraProperties.Name;
        }

        private MainWindow ParentWindow => (MainWindow)Application.Current.MainWindow;

        private void _buttonArchive_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.ChangeFrame(Tools.Static.Const.Frames.CameraProperties, _cameraProperties.Id);
        }
    }
}
