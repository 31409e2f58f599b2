/*
 * A volume control whose slider bar is toggled by a button, moved by the mouse wheel in sixths of
 * its maximum, and hidden when the slider loses focus. Leaving the control's grid starts a 50 ms
 * timer that waits 500 ms and then fades the bar by 0.1 opacity per tick until it is hidden.
 * Re-entering, clicking, scrolling or losing focus stops a running fade and restores full opacity.
 * Slider changes are forwarded through VolumeChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Логика взаимодействия для SoundVolume.xaml
    /// </summary>
    public partial class SoundVolume
    {
        private readonly DispatcherTimer _hideTimer;

        public double Value
        {
            get => _slider.Value;
            set
            {
                // Assigns only when the value differs, so setting an equal value raises no slider
                // change.
                if (_slider.Value != value)
                {
                    _slider.Value = value;
                }
            }
        }

        public double Maximum => _slider.Maximum;

        public double Minimum => _slider.Minimum;

        public const int HIDE_DELAY = 500;
        public const int STEP_DELAY = 50;
        public const int SOLID_DELAY = 500;

        /// <summary>
        /// Time the slider last lost focus; MinValue means no recent loss, so a button click can
        /// open the bar.
        /// </summary>
        private DateTime _lostFocusHandled = DateTime.MinValue;
        private int _delayFromStart;

        public SoundVolume()
        {
            InitializeComponent();

            // Created disabled; ticks run on the creating dispatcher, so the handler can change
            // the bar directly.
            _hideTimer = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, STEP_DELAY), DispatcherPriority.Normal, hideTimer_Tick, Dispatcher.CurrentDispatcher) {IsEnabled = false};
        }

        private void ShowBar_Click(object sender, RoutedEventArgs e)
        {
            if (soundBar.Visibility == Visibility.Visible)
            {
                soundBar.Visibility = Visibility.Hidden;
            }
            else
            {
                var now = DateTime.Now;
                // A hide caused by lost focus less than a second ago blocks reopening, so a click
                // that hid the bar by taking focus does not reopen it at once.
                if ((now - _lostFocusHandled).TotalSeconds > 1)
                {
                    soundBar.Opacity = 1;
                    soundBar.Visibility = Visibility.Visible;
                    _slider.Focus();
                }
            }

            _lostFocusHandled = DateTime.MinValue;
            StopTimer();
        }

        private void slider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (soundBar.Visibility == Visibility.Visible)
            {
                // Each notch moves a sixth of Maximum; with Maximum 1, a forward notch from 0.5
                // gives about 0.667, and the slider keeps the result within its range.
                Value += (e.Delta > 0 ? 1 : -1) * (_slider.Maximum / 6);

                _slider.Focus();
                StopTimer();
            }
        }

        private void slider_OnLostFocus(object sender, RoutedEventArgs e)
        {
            soundBar.Visibility = Visibility.Hidden;
            _lostFocusHandled = DateTime.Now;
            StopTimer();
        }

        public event RoutedPropertyChangedEventHandler<double> VolumeChanged;

        private void Slider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (e.NewValue != e.OldValue)
                VolumeChanged?.Invoke(sender, e);
        }

        private void hideTimer_Tick( object sender, EventArgs args )
        {
            // With 50 ms steps the fade begins on the tenth tick (500 ms), then a full bar needs
            // about ten more ticks to reach zero.
            _delayFromStart += STEP_DELAY;
            if (_delayFromStart >= SOLID_DELAY)
            {
                soundBar.Opacity -= 0.1;
                if (soundBar.Opacity <= 0)
                {
                    soundBar.Visibility = Visibility.Hidden;

                    StopTimer();
                }
            }
        }

        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            StopTimer();
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            StartTimer();
        }

        private void StopTimer()
        {
            // Only a running timer is reset; when it is already stopped, opacity and the step
            // count stay as they are.
            if (_hideTimer.IsEnabled)
            {
                _hideTimer.Stop();
                _hideTimer.IsEnabled = false;
                _delayFromStart = 0;
                soundBar.Opacity = 1;
            }
        }

        private void StartTimer()
        {
            if (!_hideTimer.IsEnabled)
            {
                _delayFromStart = 0;
                _hideTimer.IsEnabled = true;
                _hideTimer.Start();
            }
        }
    }
}
