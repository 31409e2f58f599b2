/*
 * Shows a settings window for one camera's remote view, with a hamburger menu whose invoked item
 * becomes the displayed content. The camera comes in through the constructor and is later handed
 * by id to two child controls once the window loads. Return, Escape, the Ok button and the menu's
 * options item each close the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;
using IpCameraViewer.Control;
using IpCameraViewer.Tools;

namespace IpCameraViewer
{
    /// <summary>
    /// Логика взаимодействия для RemoteDescriptionWindow.xaml
    /// </summary>
    public partial class RemoteDescriptionWindow : MahApps.Metro.Controls.MetroWindow, INotifyPropertyChanged
    {
        private CameraProperties _cameraProperties;

        public long CameraId
        {
            // Yields -1 when no camera properties are held, for example after constructing with
            // null.
            get => _cameraProperties?.Id ?? -1;
            set
            {
                // Replaces the held properties with the instance looked up for the new id, then
                // raises the change notification.
                _cameraProperties = CameraProperties.GetInstance(value, true);
                NotifyPropertyChanged("CameraId");
            }
        }

        public RemoteDescriptionWindow(CameraProperties cameraProperties)
        {
            InitializeComponent();

            _cameraProperties = cameraProperties;
            if (_cameraProperties != null)
            {
                // Only a non-null camera changes the title.
                Title = _cameraProperties.Name + ", " + Properties.Resources.RemoteView_Settings;
            }
        }

        private void Window_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key== Key.Escape)
            {
                Close();
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HamburgerMenuControl_OnItemInvoked(object sender, HamburgerMenuItemInvokedEventArgs e)
        {
            // The invoked menu item object itself becomes the displayed content.
            HamburgerMenuControl.Content = e.InvokedItem;
        }

        private void HamburgerMenuControl_OptionsItemClick(object sender, ItemClickEventArgs e)
        {
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs after construction, so both child controls receive the constructor's camera id,
            // or -1 if it was null.
            _remoteViewBrowserControl.CameraId = CameraId;
            _remoteViewTelegramControl.CameraId = CameraId;
        }
    }
}
