/*
 * Links the camera viewer to a cloud hub through a HubClient: Connect builds the client, registers
 * the cameras and forwards its connect and disconnect events, and Close detaches and drops it.
 * Motion frames are throttled per camera, drawn as JPEG with their contours, zipped under the
 * cloud token and kept in a static per-camera map, after which SendImage is called for that
 * camera. The nested RemoteViewHelper is passed to the HubClient as its callback registry. It
 * hands out the stored motion zip, takes fresh snapshots from a cached decoder or else a one-frame
 * ffmpeg run, and describes live streams. Camera settings are read on the WPF dispatcher thread,
 * and the motion map is guarded by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;

using Ionic.Zip;

using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;

using Monitoring;

using OnvifProcessor;

using SelleZa.Bridge.Client;
using SelleZa.Bridge.Client.Authentication;
using SelleZa.Bridge.Client.EventArguments;
using SelleZa.Bridge.Domain;
using SelleZa.Bridge.Domain.Models;

namespace CloudGate
{
    public class CloudConnector
    {
        /// <summary>
        /// Null until Connect succeeds, and null again after Close or a failed Connect. The
        /// properties and the private MotionDetected check for null, while AddCamera and
        /// RemoveCamera rely on their catch blocks.
        /// </summary>
        private HubClient _hubClient;

        /// <summary>
        /// Both events are re-raised from the hub client's handlers with this connector as sender
        /// and empty arguments, so subscribers do not see the hub's disconnect details.
        /// </summary>
        public EventHandler Connected;
        public EventHandler Disconnected;

        /// <summary>
        /// Static, so it is shared by every connector and outlives Close: a camera's last
        /// notification time and last motion zip carry over to the next connection. Entries are
        /// added on first use, and RemoveCamera leaves them in place.
        /// </summary>
        private static IDictionary<string, MotionDetectedArguments> _motionDetectedObjects = new Dictionary<string, MotionDetectedArguments>();

        public CloudConnector() { }

        public bool Connect(string applicationId,
                            string apiUrl,
                            bool authRequired,
                            string authPassword,
                            string cloudToken,
                            string assemblyVersion,
                            IList<Camera> listCameras)
        {
            try
            {
                // A fresh client is built on each call. The helper passed here is the registry
                // whose methods supply snapshots, motion images and live stream details.
                _hubClient = new HubClient(applicationId,
                                           new RemoteViewHelper()
                                           {
                                               AssemblyVersion = assemblyVersion
                                           })
                                           {
                                               HubUrl = apiUrl,
                                               ReconnectEnabled = false
                                           };

                // Without authentication no provider is set, so MotionDetected later finds no
                // token and zips without a password.
                if (authRequired)
                {
                    _hubClient.SetAuthenticationProvider(new DefaultBotAuthentication(authPassword, cloudToken, applicationId));
                }

                foreach (var c in listCameras)
                {
                    _hubClient.AddCamera(c);
                }

                // Handlers are attached before Connect so that a connection reported during that
                // call is still forwarded.
                _hubClient.Connected += Client_Connected;
                _hubClient.Disconnected += Client_Disconnected;

                _hubClient.Connect();
            }
            catch (Exception ex)
            {
                // Dropping the half-built client makes IsConnected false, and that is what the
                // caller gets back.
                _hubClient = null;
                Logger.Error(ex);
            }

            // True only if the client exists and reports Online once Connect has returned.
            return IsConnected;
        }

        private void Client_Connected(object sender, EventArgs e)
        {
            if (Connected != null)
            {
                Connected(this, EventArgs.Empty);
            }

            Logger.DebugOut("Client_Connected");
        }

        private void Client_Disconnected(object sender, HubDisconnectedEventArgs e)
        {
            if (Disconnected != null)
            {
                Disconnected(this, EventArgs.Empty);
            }

            Logger.DebugOut("Client_Disconnected");
        }

        public void Close()
        {
            try
            {
                if (_hubClient != null)
                {
                    // Handlers are unhooked before Disconnect, so the disconnect this call causes
                    // is not forwarded to Disconnected subscribers.
                    _hubClient.Connected -= Client_Connected;
                    _hubClient.Disconnected -= Client_Disconnected;
                    _hubClient.Disconnect();
                    _hubClient = null;
                }
            }
            catch (Exception ex) 
            {
                Logger.Error(ex);
            }
        }

        public void AddCamera(Camera camera)
        {
            try
            {
                // Before Connect or after Close, _hubClient is null and the resulting exception is
                // only logged.
                _hubClient.AddCamera(camera);
            }
            catch (Exception ex) 
            {
                Logger.Error(ex);
            }
        }

        public void RemoveCamera(string id)
        {
            try
            {
                // As in AddCamera, a missing client only produces a logged exception.
                _hubClient.TryRemoveCamera(id);
            }
            catch (Exception ex) 
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Drops the event if this camera notified within
        /// Const.TIMEOUT_MOTION_DETECTED_NOTIFICATION milliseconds or if no contours were found.
        /// Otherwise it renders the frame with its contours and hands the JPEG to the private
        /// overload.
        /// </summary>
        public void MotionDetected(string cameraId, Bitmap bitmap, IList<Rect> contours, float rotateAngle, bool isReflect)
        {
            var motionDetectedObj = GetCameraMotionDetectedArguments(cameraId);

            // A new entry holds DateTime.MinValue, so a camera's first motion always passes. After
            // that, with a 60000 ms timeout for instance, motion 30 s after the last notice is
            // dropped and motion 61 s after it goes through.
            if ((DateTime.Now - motionDetectedObj.LastTimeUserNotified).TotalMilliseconds <= Const.TIMEOUT_MOTION_DETECTED_NOTIFICATION)
            {
                return;
            }

            // Checked after the throttle, so an empty frame neither notifies nor restarts the
            // cool-down.
            if (contours == null || contours.Count == 0)
            {
                return;
            }

            // The time is stamped before encoding, so a frame that fails to encode still starts
            // the cool-down.
            motionDetectedObj.LastTimeUserNotified = DateTime.Now;

            try
            {
                var image = MediaUtils.CreateEventJpegBytes(bitmap, contours, rotateAngle, isReflect, Const.SIZE_BOT_IMAGE);

                MotionDetected(cameraId, image);
            }
            catch (Exception ex) 
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Packs the JPEG into a zip whose single entry is named after the camera, as in "12.jpeg",
        /// and stores the zip bytes in the camera's shared entry. It then calls SendImage with the
        /// camera id and an empty string, while GetSnapshotByMotionDetected reads the stored bytes.
        /// </summary>
        private void MotionDetected(string cameraId, byte[] imageBytes)
        {
            try
            {
                if (_hubClient == null)
                {
                    return;
                }

                // Only a DefaultBotAuthentication provider yields a token, so any other provider,
                // or none, leaves the zip without a password.
                var auth = _hubClient.AuthenticationProvider as DefaultBotAuthentication;
                string cloudToken = null;

                if (auth != null)
                {
                    cloudToken = auth.GetToken();
                }

                using (ZipFile zip = new ZipFile())
                {
                    if (!string.IsNullOrEmpty(cloudToken))
                    {
                        // The password is set before AddEntry because DotNetZip applies a password
                        // to the entries added after it is set.
                        zip.Password = cloudToken;
                    }

                    zip.AddEntry(string.Format("{0}.jpeg", cameraId), imageBytes);
                    
                    using (MemoryStream stream = new MemoryStream())
                    {  
                        zip.Save(stream);
                        
                        // Replaces the previous motion zip, so only the latest image per camera is
                        // kept.
                        var motionArguments = GetCameraMotionDetectedArguments(cameraId);
                        motionArguments.BytesZippedImageWithMotion = stream.ToArray();
                    }
                }

                _hubClient.SendImage(cameraId, "");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Get-or-create, under the dictionary's lock, as motion of several cameras and the hub's
        /// requests come on their own threads.
        /// </summary>
        public static MotionDetectedArguments GetCameraMotionDetectedArguments(string cameraId)
        {
            MotionDetectedArguments res;

            lock (_motionDetectedObjects)
            {
                if (_motionDetectedObjects.ContainsKey(cameraId))
                {
                    res = _motionDetectedObjects[cameraId];
                }
                else
                {
                    // Callers modify the returned instance directly, so every caller for a camera
                    // shares this one object.
                    res = new MotionDetectedArguments
                        {
                            BytesZippedImageWithMotion = null,
                            LastTimeUserNotified = DateTime.MinValue
                        };

                    _motionDetectedObjects.Add(cameraId, res);
                }
            }

            return res;
        }

        public IEnumerable<Camera> Cameras
        {
            // Returns null rather than an empty sequence when there is no client, so callers must
            // check before enumerating.
            get { return _hubClient == null ? null : _hubClient.CameraCollection; }
        }

        public string ApplicationId
        {
            get { return _hubClient == null ? null : _hubClient.ClientId; }
        }

        public bool IsConnected
        {
            get { return _hubClient != null && _hubClient.State == ClientState.Online; }
        }

        /// <summary>
        /// Reaches camera settings only through the application dispatcher, in GetCameraProperties.
        /// </summary>
        private class RemoteViewHelper : ICallbackRegistry
        {
            public RemoteViewHelper() {}

            /// <summary>
            /// Runs GetImage on a BackgroundWorker and polls every 150 ms for up to
            /// Const.TIMEOUT_FFMPEG_GET_FRAME milliseconds, so a 3000 ms limit allows at most 20
            /// polls. A result that arrives after the wait is not returned, and the caller gets
            /// null.
            /// </summary>
            public byte[] GetSnapshot(string cameraId)
            {
                byte[] resultData = null;

                try
                {
                    var worker = new System.ComponentModel.BackgroundWorker();
                    
                    worker.DoWork += (obj, args) =>
                    {
                        args.Result = GetImage(cameraId);
                    };

                    worker.RunWorkerCompleted += (obj, args) =>
                    {
                        resultData = args.Result as byte[];
                        // Nulling the captured local is the mark the loop watches for, and it is
                        // set after resultData so the result is in place once the loop breaks.
                        worker = null;
                    };

                    worker.RunWorkerAsync();

                    int elapsed = 0;
                    int pollInterval = 150;

                    while (elapsed < Const.TIMEOUT_FFMPEG_GET_FRAME)
                    {
                        System.Threading.Thread.Sleep(pollInterval);

                        // IsBusy clears before the completed handler has stored the result, so only
                        // the handler's own mark ends the wait.
                        if (worker == null)
                        {
                            break;
                        }

                        elapsed += pollInterval;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return resultData;
            }

            /// <summary>
            /// Returns the last zip stored by MotionDetected, or null if this camera has had no
            /// notified motion yet.
            /// </summary>
            public byte[] GetSnapshotByMotionDetected(string cameraId, string token = "")
            {
                var motionArguments = GetCameraMotionDetectedArguments(cameraId);
                return motionArguments.BytesZippedImageWithMotion;
            }

            /// <summary>
            /// Tries the live view's cached decoder first and runs ffmpeg only when that yields
            /// nothing, then resizes the result to Const.SIZE_BOT_IMAGE. Any failure, including an
            /// id that does not parse, is logged and gives null.
            /// </summary>
            public byte[] GetImage(string cameraId)
            {
                try
                {
                    var cameraProperties = GetCameraProperties(cameraId);

                    if (cameraProperties == null)
                    {
                        return null;
                    }

                    // An ONVIF camera's Path is its service address: its stream is the RTSP URI that
                    // the device gives, under which the live view caches the camera's decoder.
                    if (cameraProperties.StreamMode == Const.StreamMode.ONVIF)
                    {
                        // If the device returns no URI, the service address stays as Path.
                        cameraProperties.Path = new OnvifEngine(cameraProperties.Path, cameraProperties.AuthLogin, cameraProperties.AuthPassword, cameraProperties.ProfileName).GetMediaUri().Result ?? cameraProperties.Path;
                    }

                    var image = GetImageFromStream(cameraProperties) ?? GetImageFromCamera(cameraProperties);

                    if (image != null)
                    {
                        return MediaUtils.ResizeImage(image as System.Windows.Media.Imaging.BitmapSource, Const.SIZE_BOT_IMAGE);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return null;
            }

            /// <summary>
            /// The id must parse as a long, or this throws; GetImage catches that, but
            /// GetLiveStream does not. Dispatcher.Invoke blocks until the UI thread has run
            /// GetInstance.
            /// </summary>
            private CameraProperties GetCameraProperties(string cameraId)
            {
                long nCameraId = 0;

                if (!long.TryParse(cameraId, out nCameraId))
                {
                    throw new Exception("Invalid camera ID: " + cameraId);
                }

                CameraProperties cameraProperties = null;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    cameraProperties = CameraProperties.GetInstance(nCameraId, true);
                });

                return cameraProperties;
            }

            /// <summary>
            /// Returns null when the live view has no decoder cached for this id and path, which
            /// makes GetImage fall back to ffmpeg.
            /// </summary>
            public static System.Windows.Media.ImageSource GetImageFromStream(CameraProperties cameraProperties)
            {
                try
                {
                    var mediaDecoder = MediaStreamProcessor.MediaStreamDecoder.GetCachedDecoder(cameraProperties.Id, cameraProperties.Path);
                    
                    if (mediaDecoder != null)
                    {
                        // Rotation or reflection goes through a bitmap copy; otherwise the frame is
                        // converted directly.
                        if (cameraProperties.RotateAngle != 0 || cameraProperties.IsReflect)
                        {
                            return MediaUtils.BytesToImageSource_MemoryStream(MediaUtils.RotateBitmap(mediaDecoder.CurrentFrame, (int)cameraProperties.RotateAngle, cameraProperties.IsReflect));
                        }

                        return MediaUtils.BitmapToBitmapSource(mediaDecoder.CurrentFrame);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return null;
            }

            /// <summary>
            /// Grabs one frame with an ffmpeg process into a temp file named from the camera id,
            /// the Shots folder and the current time, then loads that file as a BitmapImage. If
            /// that file already exists, ffmpeg is skipped and the existing file is loaded.
            /// </summary>
            public static System.Windows.Media.ImageSource GetImageFromCamera(CameraProperties cameraProperties)
            {
                string output = string.Empty;

                System.Diagnostics.Process process = null;

                try
                {
                    string fileNameDestination = MediaUtils.GetTempMediaFilePath_noExtension(cameraProperties.Id, "Shots", DateTime.Now) + Const.IMAGE_TEMP_FILE_EXTENSION;
                    
                    if (!new FileInfo(fileNameDestination).Exists)
                    {
                        string inUrl = null;

                        // Special case for the sub stream
                        if (cameraProperties.StreamMode == Const.StreamMode.Additional_Video_Source)
                        {
                            inUrl = cameraProperties.AuxValue_Auth;
                        }
                        else
                        {
                            inUrl = cameraProperties.PathWithAuth;
                        }

                        // TCP transport on a main or additional source gets prefer_tcp plus a
                        // timeout. Other addresses starting with http get only the timeout, and
                        // the rest get neither.
                        bool isMediaStreamProtocol = cameraProperties.TransportProtocol == Const.TransportProtocol.TCP && (cameraProperties.StreamMode == Const.StreamMode.Main_Video_Source || cameraProperties.StreamMode == Const.StreamMode.Additional_Video_Source);
                        bool isHttpProtocol = !isMediaStreamProtocol && inUrl.ToLower().StartsWith("http");
                        
                        string videoFilter = null;

                        // ffmpeg's transpose=1 turns the picture 90 degrees clockwise, so 180 and
                        // 270 chain it two and three times, and hflip mirrors after the rotation.
                        // Angles other than these four, such as 45, get no filter and also lose
                        // the reflection.
                        switch ((int)cameraProperties.RotateAngle)
                        {
                            case 0:
                                if (cameraProperties.IsReflect)
                                {
                                    videoFilter = "hflip";
                                }
                                break;

                            case 90:
                                videoFilter = "transpose=1";

                                if (cameraProperties.IsReflect)
                                {
                                    videoFilter += ", hflip";
                                }
                                break;

                            case 180:
                                videoFilter = "transpose=1,transpose=1";

                                if (cameraProperties.IsReflect)
                                {
                                    videoFilter += ", hflip";
                                }
                                break;

                            case 270:
                                videoFilter = "transpose=1,transpose=1,transpose=1";
                                if (cameraProperties.IsReflect)
                                {
                                    videoFilter += ", hflip";
                                }
                                break;

                            default:
                                break;
                        }

                        // The fisheye conversion is put first in the chain, so the frame is
                        // dewarped before it is rotated or mirrored.
                        if (cameraProperties.IsFisheye)
                        {
                            string fisheyeFilter = "v360=input=sg:ih_fov=180:iv_fov=180:pitch=0:out_frot='030210':out_forder='urfdlb'";

                            if (videoFilter == null)
                            {
                                videoFilter = fisheyeFilter;
                            }
                            else
                            {
                                videoFilter = fisheyeFilter + "," + videoFilter;
                            }
                        }

                        string arguments = " {0} {1} -i \"{2}\" -vframes 1 -q:v 2 {3} -y \"{4}\"";

                        // The same limit that GetSnapshot counts in milliseconds is scaled by 1000
                        // here, so 3000 becomes 3000000. Double quotes in the address become %22
                        // so they cannot end the quoted -i argument. -vframes 1 writes a single
                        // frame, and -y overwrites the target.
                        arguments = string.Format(arguments,
                                                  (isMediaStreamProtocol == false) ? string.Empty : "-rtsp_flags prefer_tcp -timeout " + Const.TIMEOUT_FFMPEG_GET_FRAME * 1000,
                                                  (isHttpProtocol == false) ? string.Empty : "-timeout " + Const.TIMEOUT_FFMPEG_GET_FRAME * 1000,
                                                  inUrl.Replace("\"", "%22"),
                                                  (videoFilter == null) ? string.Empty : "-vf \"" + videoFilter + "\"",
                                                  fileNameDestination);

                        process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(MediaStreamProcessor.Constants.FFMPEG_CONNECTOR_PATH, arguments)
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                            UserName = null,
                            Password = null,
                            Domain = null
                        });

                        try
                        {
                            // Setting the priority has its own try because it throws once ffmpeg
                            // has already exited, and the frame is still loaded in that case.
                            process.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
                        }
                        catch (Exception exc) 
                        {
                            Logger.Error(exc);
                        }

                        // Standard output is read to the end before WaitForExit, so a full output
                        // pipe cannot stall ffmpeg while this thread waits.
                        output = process.StandardOutput.ReadToEnd();

                        process.WaitForExit();
                        process.Close();
                    }

                    System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();

                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri(fileNameDestination, UriKind.Absolute);
                    bitmapImage.EndInit();

                    return bitmapImage;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.StackTrace + "\r\nFFmpeg output: " + output);
                }
                finally
                {
                    if (process != null)
                    {
                        process.Close();
                    }
                }

                return null;
            }

            /// <summary>
            /// Copies the camera's name, remote input and each remote output key and value into the
            /// hub's LiveStream model. An unknown camera gives null, and an id that does not parse
            /// throws to the caller.
            /// </summary>
            public LiveStream GetLiveStream(string cameraId)
            {
                var cameraProperties = GetCameraProperties(cameraId);
                
                if (cameraProperties == null)
                {
                    return null;
                }

                LiveStream res = new LiveStream 
                {
                    Name = cameraProperties.Name,
                    CameraId = cameraId,
                    Input = cameraProperties.RemoteInput
                };

                foreach (var item in cameraProperties.RemoteOutputs)
                {
                     var link = new LiveStreamLink
                     {
                         Key = item.Key,
                         Value = item.Value
                     };

                     res.Outputs.Add(link);
                }

                return res;
            }

            public string AssemblyVersion
            {
                get;
                set;
            }
        }
    }
}
