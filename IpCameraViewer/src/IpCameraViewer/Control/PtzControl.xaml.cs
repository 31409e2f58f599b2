/*
 * Drives a camera's pan, tilt and zoom over ONVIF from a row of WPF buttons, a velocity list, a
 * profile list and a preset list. Button presses and releases run on the UI thread and only record
 * a wanted direction and a PTZSpeed in shared fields under one lock. A background task polls those
 * fields every 50 ms and, when the direction changes, sends the matching ContinuousMove,
 * GotoHomePosition, GotoPreset or Stop request synchronously. The constructor has to build the
 * default speed spaces and the event subscriptions before the worker starts. Dispose sends a final
 * Stop, ends the polling loop and drops the button subscriptions.
 */
using Microsoft.FSharp.Control;
using Monitoring;
using OnvifProcessor;
using onvif.services;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using utils;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Logique d'interaction pour PtzControl.xaml
    /// </summary>
    public partial class PtzControl : UserControl, IDisposable
    {
        /// <summary>
        /// Speed returned by GetPanSpeed, GetTiltSpeed and GetZoomSpeed when working out a speed
        /// throws; it is static and public, so a change reaches every instance.
        /// </summary>
        public static float DEFAULT_VELOCITY = .5f;

        /// <summary>
        /// Commands passed from the UI thread to the worker; Initial means no pending command, and
        /// the worker starts from it and returns to it after Home or Preset.
        /// </summary>
        public enum Directions
        {
            Initial = 0,
            Home = 1,
            Stop = 2,
            Up = 3,
            Down = 4,
            Left = 5,
            Right = 6,
            ZoomIn = 7,
            ZoomOut = 8,
            Preset = 9
        }

        /// <summary>
        /// Fixed 0 to .5 ranges set in InitPTZ; they are used only as the fallback speed when no
        /// velocity is selected.
        /// </summary>
        private Space2DDescription _pantiltSpace;
        private Space1DDescription _zoomSpace;

        /// <summary>
        /// Written under sync by the UI handlers and the worker, but read without the lock in the
        /// worker's idle check; a new value is acted on at the next poll.
        /// </summary>
        private Directions direction = Directions.Initial;
        /// <summary>
        /// Replaced by a new object on every command, never changed in place, so the worker only
        /// needs the lock while it reads it.
        /// </summary>
        private PTZSpeed speed = new PTZSpeed();
        private CompositeDisposable disposables = new CompositeDisposable();
        private CompositeDisposable _ptzDisposables = new CompositeDisposable();
        private object sync = new object();

        /// <summary>
        /// Set to true by the disposable added in StartWorkingThread; the worker loop ends once it
        /// sees it.
        /// </summary>
        bool IsStopped = false;

        private bool _ptzEnabled;
        FSharpAsync<DeviceServiceCapabilities1> capabilities;
        private OnvifEngine _onvifEngine;
        private string _defaultProfileName;
        private PTZPreset _ptzPreset;

        /// <summary>
        /// The order matters: InitPTZ wires the buttons and sets the fallback ranges before the
        /// worker can read them, and the lists are bound before the loop starts.
        /// </summary>
        public PtzControl(OnvifEngine onvifEngine, bool ptzEnabled)
        {
            InitializeComponent();
            _onvifEngine = onvifEngine;
            _ptzEnabled = ptzEnabled;
            InitPTZ();
            InitProfiles();
            InitPresets();
            StartWorkingThread();
        }

        private void InitPTZ()
        {
            // Buttons stay disabled if setup throws, because the re-enable below is skipped and
            // the exception is only logged.
            EnablePTZButtons(false);
            try
            {
                _pantiltSpace = new Space2DDescription();
                _pantiltSpace.xRange = new FloatRange();
                _pantiltSpace.xRange.max = .5f;
                _pantiltSpace.xRange.min = 0f;
                _pantiltSpace.yRange = new FloatRange();
                _pantiltSpace.yRange.max = .5f;
                _pantiltSpace.yRange.min = 0f;

                _zoomSpace = new Space1DDescription();
                _zoomSpace.xRange = new FloatRange();
                _zoomSpace.xRange.max = .5f;
                _zoomSpace.xRange.min = 0f;

                InitDirectionMove();

                EnablePTZButtons(_ptzEnabled);
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        void InitProfiles()
        {
            if (_onvifEngine != null)
            {
                try
                {
                    // Binding failures are ignored, which leaves the list empty.
                    _listOnvifProfiles.ItemsSource = _onvifEngine.Profiles;
                }catch(Exception)
                {
                }
            }
        }

        void InitPresets()
        {
            if (_onvifEngine != null)
            {
                try
                {
                    _listOnvifPresets.ItemsSource = _onvifEngine.Presets;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Each press records a direction and speed, and each release records Stop; nothing here
        /// talks to the camera, since the worker picks up the change.
        /// </summary>
        void InitDirectionMove()
        {
            // Releasing any of these seven buttons, Home included, queues Stop; the preset button
            // is not part of this merge, so releasing it sends nothing.
            disposables.Add(Observable.Merge(
                Observable.FromEventPattern(_btnUp, "PreviewMouseUp"),
                Observable.FromEventPattern(_btnRight, "PreviewMouseUp"),
                Observable.FromEventPattern(_btnDown, "PreviewMouseUp"),
                Observable.FromEventPattern(_btnLeft, "PreviewMouseUp"),
                Observable.FromEventPattern(_btnHome, "PreviewMouseUp"),
                Observable.FromEventPattern(_btnZoomOut, "PreviewMouseUp"),
                Observable.FromEventPattern(_btnZoomIn, "PreviewMouseUp"))
                .Subscribe(d => StopMoving()));

            disposables.Add(Observable.FromEventPattern(_btnUp, "PreviewMouseDown")
                .Subscribe(d => MoveUp()));

            disposables.Add(Observable.FromEventPattern(_btnRight, "PreviewMouseDown")
                .Subscribe(d => MoveRight()));

            disposables.Add(Observable.FromEventPattern(_btnDown, "PreviewMouseDown")
                .Subscribe(d => MoveDown()));

            disposables.Add(Observable.FromEventPattern(_btnLeft, "PreviewMouseDown")
                .Subscribe(d => MoveLeft()));

            disposables.Add(Observable.FromEventPattern(_btnHome, "PreviewMouseDown")
                .Subscribe(d => GoHome()));

            disposables.Add(Observable.FromEventPattern(_btnZoomIn, "PreviewMouseDown")
                .Subscribe(d => ZoomIn()));

            disposables.Add(Observable.FromEventPattern(_btnZoomOut, "PreviewMouseDown")
                .Subscribe(d => ZoomOut()));

            disposables.Add(Observable.FromEventPattern(_btnGoPreset, "PreviewMouseDown")
                .Subscribe(d =>
                {
                    // A press with no preset selected, or with an item of another type, is
                    // ignored.
                    if (_listOnvifPresets.SelectedItem is OnvifPreset)
                    {
                        GoPreset(((OnvifPreset)_listOnvifPresets.SelectedItem).PTZPreset);
                    }
                }));
        }

        /// <summary>
        /// The loop runs on a task from the default task scheduler and calls the camera
        /// synchronously, so a slow request delays the next command but never the UI.
        /// </summary>
        private void StartWorkingThread()
        {
            Task.Factory.StartNew(() =>
            {
                // Last direction the worker acted on; comparing it with the shared field is what
                // turns a held button into a single request instead of one every 50 ms.
                Directions currentDirection = Directions.Initial;

                while (!IsStopped)
                {
                    bool trigStop = false;
                    bool trigMove = false;
                    bool trigHome = false;
                    bool trigPreset = false;
                    PTZSpeed currentSpeed = new PTZSpeed();

                    // Nothing changed since the last command, so the loop idles.
                    if (currentDirection == direction)
                    {
                        Thread.Sleep(50);
                        continue;
                    }

                    // Only flags and a speed are taken under the lock; the network calls run after
                    // it is released, so UI handlers never wait on the camera.
                    lock (sync)
                    {
                        if (direction == Directions.Stop)
                        {
                            trigStop = true;
                        }
                        else if (direction == Directions.Home)
                        {
                            trigHome = true;
                        }
                        else if(direction == Directions.Preset)
                        {
                            trigPreset = true;
                        }
                        else
                        {
                            // The components are copied into a new object, so Move uses the values
                            // of the moment; a velocity change while the same direction is still
                            // held is not sent until the direction changes.
                            if (speed.zoom != null)
                            {
                                currentSpeed.zoom = new Vector1D();
                                currentSpeed.zoom.x = speed.zoom.x;
                            }

                            if (speed.panTilt != null)
                            {
                                currentSpeed.panTilt = new Vector2D();
                                currentSpeed.panTilt.x = speed.panTilt.x;
                                currentSpeed.panTilt.y = speed.panTilt.y;
                            }

                            currentDirection = direction;
                            trigMove = true;
                        }

                        // Home and Preset are sent once, with the speed that GoHome or GoPreset
                        // set; the loop then idles as at its start until the next press.
                        if (trigHome || trigPreset)
                        {
                            // Resetting both values to Initial makes the next pass idle, so Home
                            // or GotoPreset is sent once per press; the request is given the
                            // shared speed object itself.
                            currentSpeed = speed;
                            direction = currentDirection = Directions.Initial;
                        }
                    }

                    if (trigStop)
                    {
                        Stop();
                        // Recording Stop as the current direction stops the loop from sending Stop
                        // again while the shared direction stays Stop.
                        currentDirection = Directions.Stop;
                    }

                    if (trigMove)
                    {
                        Move(currentSpeed);
                    }

                    if (trigHome)
                    {
                        Home(currentSpeed);
                    }

                    if (trigPreset)
                    {
                        PresetPosition(currentSpeed, _ptzPreset);
                    }
                }
            });

            // Disposing the composite sets the flag; the loop sees it at its next check, within
            // about 50 ms while idle, or after the request in flight returns.
            disposables.Add(Disposable.Create(()=> IsStopped = true));
        }

        /// <summary>
        /// The selected item's Tag is parsed as a float; with no selection, or a Tag that does not
        /// parse, it returns null.
        /// </summary>
        private float? GetUserVelocity()
        {
            try
            {
                float? ret = null;
                if (_listVelocity.SelectedItem != null)
                {
                    ret = float.Parse(((ComboBoxItem)_listVelocity.SelectedItem).Tag.ToString());
                }

                return ret;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// With a Tag of "50" this returns 50 / 100 = 0.5; with no selection it returns xRange.max,
        /// which is .5 after InitPTZ, or 0 when the range is empty.
        /// </summary>
        private float GetPanSpeed()
        {
            try
            {
                float? userVelocity = GetUserVelocity();

                if (userVelocity == null)
                {
                    if (_pantiltSpace.xRange.max - _pantiltSpace.xRange.min == 0)
                        return 0;
                    return _pantiltSpace.xRange.max;
                }

                return userVelocity.Value / 100 ;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return DEFAULT_VELOCITY;
            }
        }

        /// <summary>
        /// Same rules as GetPanSpeed, using yRange for the fallback.
        /// </summary>
        private float GetTiltSpeed()
        {
            try
            {
                float? userVelocity = GetUserVelocity();

                if (userVelocity == null)
                {
                    if (_pantiltSpace.yRange.max - _pantiltSpace.yRange.min == 0)
                        return 0;
                    return _pantiltSpace.yRange.max;
                }

                return userVelocity.Value / 100;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return DEFAULT_VELOCITY;
            }
        }

        /// <summary>
        /// Same rules as GetPanSpeed, using the zoom xRange for the fallback.
        /// </summary>
        private float GetZoomSpeed()
        {
            try
            {
                float? userVelocity = GetUserVelocity();

                if (userVelocity == null)
                {
                    if (_zoomSpace.xRange.max - _zoomSpace.xRange.min == 0)
                        return 0;
                    return _zoomSpace.xRange.max;
                }

                return userVelocity.Value / 100;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return DEFAULT_VELOCITY;
            }
        }

        /// <summary>
        /// Positive y tilts up and Down uses the same speed negated; zoom is null so the request
        /// carries only pan-tilt.
        /// </summary>
        private void MoveUp()
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = 0;
                speed.panTilt.y = GetTiltSpeed();
                direction = Directions.Up;
            }
        }

        private void MoveDown()
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = 0;
                speed.panTilt.y = -1 * GetTiltSpeed();
                direction = Directions.Down;
            }
        }

        /// <summary>
        /// Left and Right differ only in the sign of x, negative for Left; y stays 0 so the move is
        /// horizontal.
        /// </summary>
        private void MoveLeft()
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = -1 * GetPanSpeed();
                speed.panTilt.y = 0;
                direction = Directions.Left;
            }
        }

        private void MoveRight()
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = GetPanSpeed();
                speed.panTilt.y = 0;
                direction = Directions.Right;
            }
        }

        /// <summary>
        /// panTilt is null so only zoom moves; ZoomOut sends the same magnitude negated.
        /// </summary>
        private void ZoomIn()
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                speed.panTilt = null;
                speed.zoom = new Vector1D();
                speed.zoom.x = GetZoomSpeed();
                direction = Directions.ZoomIn;
            }
        }

        private void ZoomOut()
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                speed.panTilt = null;
                speed.zoom = new Vector1D();
                speed.zoom.x = -1 * GetZoomSpeed();
                direction = Directions.ZoomOut;
            }
        }

        /// <summary>
        /// Only the pan speed goes into panTilt.x, and y and zoom are left at 0 and null for the
        /// home request.
        /// </summary>
        private void GoHome()
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                speed.zoom = null;
                speed.panTilt = new Vector2D();
                speed.panTilt.x = GetPanSpeed();
                speed.panTilt.y = 0f;
                direction = Directions.Home;
            }
        }

        /// <summary>
        /// The preset is stored under the same lock as direction, so the worker sees both together;
        /// all three speed components are filled in.
        /// </summary>
        private void GoPreset(PTZPreset preset)
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                speed.zoom = new Vector1D();
                speed.panTilt = new Vector2D();
                speed.zoom.x = GetZoomSpeed();
                speed.panTilt.x = GetPanSpeed();
                speed.panTilt.y = GetTiltSpeed();
                direction = Directions.Preset;
                _ptzPreset = preset;
            }
        }

        private void Move(PTZSpeed speed)
        {
            try
            {
                // Runs the ONVIF call to completion on the worker thread; the target is whatever
                // profile is current, so choosing another profile changes which camera profile
                // moves, and errors are discarded.
                utils.Apm.RunSynchronously(_onvifEngine.Session.ContinuousMove(_onvifEngine.Profile.token, speed, null));
            }catch(Exception)
            {
            }
        }

        private void Home(PTZSpeed speed)
        {
            try
            {
                utils.Apm.RunSynchronously(_onvifEngine.Session.GotoHomePosition(_onvifEngine.Profile.token, speed));
            }catch(Exception)
            {
            }
        }

        /// <summary>
        /// Unlike Move, Home and Stop, a failure here prints the stack trace to the console.
        /// </summary>
        private void PresetPosition(PTZSpeed speed, PTZPreset preset)
        {
            try
            {
                utils.Apm.RunSynchronously(_onvifEngine.Session.GotoPreset(_onvifEngine.Profile.token, preset.token, speed));
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
            }
        }

        private void Stop()
        {
            try
            {
                // The two true arguments ask the camera to stop both pan-tilt and zoom.
                utils.Apm.RunSynchronously(_onvifEngine.Session.Stop(_onvifEngine.Profile.token, true, true));
            }catch(Exception)
            {
            }
        }

        /// <summary>
        /// Only records the request; the worker sends Stop at its next poll.
        /// </summary>
        private void StopMoving()
        {
            lock (sync)
            {
                speed = new PTZSpeed();
                direction = Directions.Stop;
            }
        }

        /// <summary>
        /// Returns 1 for pan, tilt and zoom.
        /// </summary>
        private PTZSpeed GetMaxSpeed()
        {
            PTZSpeed ret = new PTZSpeed();
            ret.panTilt = new Vector2D();
            ret.panTilt.x = 1;
            ret.panTilt.y = 1;
            ret.zoom = new Vector1D();
            ret.zoom.x = 1;

            return ret;
        }

        /// <summary>
        /// Stop is sent directly from the calling thread before the worker is told to exit, so the
        /// camera is halted even if the loop has not yet run again.
        /// </summary>
        public void Dispose()
        {
            Stop();
            disposables.Dispose();
        }

        /// <summary>
        /// Enabling also updates _ptzEnabled, so later code sees the new state.
        /// </summary>
        public void EnablePTZButtons(bool enable)
        {
            _ptzEnabled = enable;
            _listVelocity.IsEnabled = _listOnvifPresets.IsEnabled = _btnGoPreset.IsEnabled = _btnZoomOut.IsEnabled 
                = _btnZoomIn.IsEnabled = _btnUp.IsEnabled = _btnRight.IsEnabled = _btnLeft.IsEnabled 
                = _btnHome.IsEnabled = _btnDown.IsEnabled = _ptzEnabled;

            // Disabled controls are dimmed to 0.1 opacity rather than hidden; the preset panel and
            // velocity label only fade, since they are not in the enable list.
            _panelPresets.Opacity = _labelVelocity.Opacity = _listVelocity.Opacity = _listOnvifPresets.Opacity = 
                _btnGoPreset.Opacity = _btnZoomOut.Opacity = _btnZoomIn.Opacity = _btnUp.Opacity = 
                _btnRight.Opacity = _btnLeft.Opacity = _btnHome.Opacity = _btnDown.Opacity = _ptzEnabled ? 1 : 0.1;

        }

        #region - Events Handlers -
        /// <summary>
        /// Shows the engine's current profile once the list is ready.
        /// </summary>
        private void ProfileComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if(_onvifEngine != null)
                _listOnvifProfiles.SelectedItem = _onvifEngine.Profile;
        }

        private void PresetComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears the preset selection so Go does nothing until a preset is chosen.
            if(_onvifEngine != null)
                _listOnvifPresets.SelectedIndex = -1;
        }

        /// <summary>
        /// The engine's profile is only assigned when it differs, and every later move, home,
        /// preset or stop request uses that profile's token.
        /// </summary>
        private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Profile item = (sender as ComboBox).SelectedItem as Profile;
            if (item != null && _onvifEngine.Profile != item)
            {
                _onvifEngine.Profile = item;
            }
        }
        #endregion
    }
}
