using System.Windows;
using System.Windows.Controls;
using IpCameraViewer.Properties;
using Const = IpCameraViewer.Tools.Static.Const;

namespace IpCameraViewer.Pages
{
    /// <summary>
    /// The remote access frame: whether the cloud bridge may reach the program, the application id
    /// that it knows the program by, and the password its users give; Save keeps them and connects
    /// to the bridge, or closes the connection.
    /// </summary>
    public partial class RemoteAccessPage : Page
    {
        public RemoteAccessPage()
        {
            InitializeComponent();
            MainWindow.MakeRemoteAccessKeys();
            _checkRemoteAccess.IsChecked = Settings.Default.IsRemoteAccessAllowed;
            _applicationId.Text = Settings.Default.RemoteApplicationId;
            _checkPasswordRequired.IsChecked = Settings.Default.IsRemoteAuthRequired;
            _password.Password = Settings.Default.RemoteAuthPassword;
        }

        private MainWindow ParentWindow => (MainWindow)Application.Current.MainWindow;

        private void _buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_applicationId.Text);
        }

        private void _buttonSave_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.IsRemoteAccessAllowed = _checkRemoteAccess.IsChecked == true;
            Settings.Default.IsRemoteAuthRequired = _checkPasswordRequired.IsChecked == true;
            Settings.Default.RemoteAuthPassword = _password.Password;
            Settings.Default.Save();
            ParentWindow.ConnectCloud();
            ParentWindow.ChangeFrame(Const.Frames.List);
        }

        private void _buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.ChangeFrame(Const.Frames.List);
        }
    }
}
