using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using IWshRuntimeLibrary;
using IPCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using Monitoring;
using RestSharp;
using SKGL;
using StringTables;
using File = System.IO.File;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
namespace IpCameraViewer.Tools
{
    /// <summary>
    /// Common APP static methods
    /// </summary>
    public static class MediaUtils
    {
        #region Windows styles
        /// <summary>
        /// WM_CLOSE and WM_ACTIVATEAPP are standard Win32 message ids; the methods in this class
        /// send only the two custom ids declared below.
        /// </summary>
        public const int WM_CLOSE = 0x0010;
        public const int WM_ACTIVATEAPP = 0x001C;

        /// <summary>
        /// Custom message id in the private range that begins at 0x0400 (WM_USER).
        /// ActivateExternalRentefen sends it with SendMessage to every window whose title matches
        /// the application, so the receiving window procedure must compare against this same value.
        /// </summary>
        public const int WM_RENTEFEN_ACTIVATE = 0x0400 + 10;

        /// <summary>
        /// Second custom id, one above the activation id, sent by StopOperationChecker through
        /// SendNotifyMessage; the receiving window must listen for this exact value.
        /// </summary>
        public const int WM_OPERATION_CHECKER_STOP = 0x0400 + 11;
        /// <summary>
        /// Special handle that addresses all top-level windows when passed to SendMessage or
        /// SendNotifyMessage. IntPtr cannot be a constant, so this is a static field and could be
        /// reassigned.
        /// </summary>
        public static IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        /// <summary>
        /// Typed UInt32 so they can be passed straight to the Msg parameter of the imports above
        /// without a cast.
        /// </summary>
        public const UInt32 WM_DISPLAYCHANGE = 0x007E;
        public const UInt32 WM_WININICHANGE = 0x001A;

        /// <summary>
        /// Send message to window
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="Msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Same
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="Msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendNotifyMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        #endregion Windows styles

        #region Managed LAN IP addresses

        /// <summary>
        /// Three address ranges, one per camera series, built from string constants when the class
        /// is first used; IsLocalNetworkIP tests an address against them in this order. If any
        /// constant fails IPAddress.Parse, type initialization throws and every member of
        /// MediaUtils becomes unusable.
        /// </summary>
        public static IPAddressRange[] LAN_IP_RANGES = new[] {
               new IPAddressRange(IPAddress.Parse(Const.CAMERA_A_SERIES_IP_MIN),IPAddress.Parse(Const.CAMERA_A_SERIES_IP_MAX)),
               new IPAddressRange(IPAddress.Parse(Const.CAMERA_B_SERIES_IP_MIN),IPAddress.Parse(Const.CAMERA_B_SERIES_IP_MAX)),
               new IPAddressRange(IPAddress.Parse(Const.CAMERA_C_SERIES_IP_MIN),IPAddress.Parse(Const.CAMERA_C_SERIES_IP_MAX))
           };
        #endregion Managed LAN IP addresses

        /// <summary>
        /// Frees a GDI object handle. QrToBitmapSource calls it in a finally block because
        /// Bitmap.GetHbitmap allocates a new HBITMAP that the caller owns and the garbage collector
        /// does not release.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        #region INTERNET CONNECTION By Windows API
        /// <summary>
        /// Calls unsafe API function to find if Internet connection is available
        /// </summary>
        /// <param name="Description"></param>
        /// <param name="ReservedValue"></param>
        /// <returns></returns>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);
        #endregion INTERNET CONNECTION By Windows API

        #region External window methods
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Callback for EnumWindows, run once per top-level window. Returning false would stop the
        /// enumeration early; GetAllWindows and GetHiddenWindows always return true so every window
        /// is visited.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);
        // delegate for EnumWindows API call -
        // see http://msdn.microsoft.com/library/default.asp?url=/library/
        // en-us/winui/winui/windowsuserinterface/windowing/windows/
        // windowreference/windowfunctions/enumwindows.asp

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc enumProc, int lParam);

        /// <summary>
        /// Copies at most nMaxCount - 1 characters plus a terminating null into the buffer, so
        /// callers pass the title length plus one.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowText(IntPtr hWnd,StringBuilder lpString,  int nMaxCount);

        /// <summary>
        /// Returns the title length in characters without the terminator; zero means no title or an
        /// error, and both enumerators skip such windows.
        /// </summary>
        [DllImport("user32.dll", SetLastError=true)]
        static extern int GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// GetHiddenWindows uses this to keep only windows that are not visible.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// Handle of the desktop shell window; GetAllWindows leaves it out of its result.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetShellWindow();
        #endregion External window methods

        /// <summary>
        /// Number of waveform output devices; GetSoundDevices sizes its result array with it.
        /// </summary>
        [DllImport("winmm.dll", SetLastError = true)]
        private static extern uint waveOutGetNumDevs();

        /// <summary>
        /// Fills a WAVEOUTCAPS for device index hwo. cbwoc must be the marshaled size of the
        /// structure, which GetSoundDevices takes from Marshal.SizeOf.
        /// </summary>
        [DllImport("winmm.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern uint waveOutGetDevCaps(uint hwo, ref WAVEOUTCAPS pwoc, uint cbwoc);

        /// <summary>
        /// Signature DirectSound calls for each capture device. The guid is marshaled as a pointer
        /// to a GUID, and returning true continues the enumeration. CDSEnumCallback is the
        /// implementation passed in this class.
        /// </summary>
        private delegate bool DirectSoundEnumCallback([MarshalAs(UnmanagedType.LPStruct)] Guid guid, string description, string module, IntPtr param);

        /// <summary>
        /// Enumerates audio capture devices through the callback. GetSoundCaptureDevices returns
        /// deviceList right after this call, so it depends on every callback having run before the
        /// call returns.
        /// </summary>
        [DllImport("dsound.dll", CharSet = CharSet.Ansi)]
        private static extern void DirectSoundCaptureEnumerate(MediaUtils.DirectSoundEnumCallback callback, IntPtr arg);

        /// <summary>
        /// Shell file operation. It returns zero on success, which Send and SilentDeleteFlags turn
        /// into true.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHFileOperation(ref MediaUtils.FileOperationInfo FileOp);

        /// <summary>
        /// Managed mirror of the native waveOut capabilities structure. Field order, sizes and the
        /// character set must match the native layout, since waveOutGetDevCaps writes into it by
        /// position. CharSet.Auto picks the Unicode form on current Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)] 
        public struct WAVEOUTCAPS
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            /// <summary>
            /// The device name is stored inline as a fixed buffer of 32 characters rather than as a
            /// pointer, which is why ByValTStr with SizeConst is needed.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
            public uint dwSupport;
        }

        /// <summary>
        /// Runs once, before any static member is used. The entropy bytes are the UTF-16 encoding
        /// of a string-table value. The same bytes must be available to both the protect and
        /// unprotect calls, or previously stored values cannot be read back. The single validator
        /// created here is shared by all license checks.
        /// </summary>
        static MediaUtils()
        {
            databaseSalt = Encoding.Unicode.GetBytes(StringTable.GetCachedString129());
            validate = new Validate(new SerialKeyConfiguration());
        }

        #region Sound beep
        /// <summary>
        /// Optional entropy for ProtectedData; a value protected with one set of bytes cannot be
        /// unprotected with another.
        /// </summary>
        private static byte[] databaseSalt;
        /// <summary>
        /// Shared license validator. IsTestValid writes the key into it, and GetLicenseEdition and
        /// IsTestExpired read its Features and expiry afterwards, so those reads reflect whichever
        /// key was loaded last.
        /// </summary>
        private static readonly Validate validate;
        /// <summary>
        /// Holds HttpWebRequest and TcpClient objects as plain objects so one list can serve both.
        /// Entries stay here after their request finishes and leave only when CancelAllWebRequests
        /// clears the list.
        /// </summary>
        private static IList<object> cancelableRequests = new List<object>();
        /// <summary>
        /// One converter decodes encoded image bytes for both BytesToImageSource and RotateBytes.
        /// </summary>
        private static readonly ImageSourceConverter myConverter = new ImageSourceConverter();

        /// <summary>
        /// Stays null until PlayBeepInit has built a player; PlayBeep checks this to decide whether
        /// to load or to play.
        /// </summary>
        private static SoundPlayer soundPlayer;
        /// <summary>
        /// Starts at MinValue so the elapsed time before the first play is huge and the 400 ms
        /// throttle never blocks it.
        /// </summary>
        private static DateTime _lastTimePlayBeepSound = DateTime.MinValue;
        /// <summary>
        /// Cached count of playback devices. Null means not yet counted, so IsAudioDeviceAvailable
        /// counts once and then reuses the number.
        /// </summary>
        private static int? deviceCounter;
        
        /// <summary>
        /// Load media resources
        /// </summary>
        private static void PlayBeepInit()
        {
            // Reads the beep resource into a SoundPlayer and loads it synchronously; PlayBeep runs
            // this on the thread pool. If the resource lookup throws, soundPlayer stays null and
            // the next PlayBeep tries again. If Load throws after the assignment, the player is
            // already set and later calls go straight to Play.
            try
            {
                soundPlayer =
                    new SoundPlayer(
                        Application.GetResourceStream(new Uri(Const.SoundBeepPath)).Stream);
                soundPlayer.Load();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Call sound beep by request
        /// </summary>
        public static async void PlayBeep()
        {
            // async void, so callers cannot await it or observe failures; all errors are caught
            // and logged here. When no player exists yet, this call only loads it and returns
            // without sound, and a later call plays. Plays are throttled to one per 400 ms: with
            // calls at 250 and 450 ms after a play, the first is dropped and the second plays. The
            // timestamp is set before playing, so a failing Play still starts a new 400 ms window.
            try
            {
                if (soundPlayer == null)
                {
                    await Task.Run(new Action(PlayBeepInit));
                    return;
                }
                if ((DateTime.Now - _lastTimePlayBeepSound).TotalMilliseconds >= 400)
                {
                    _lastTimePlayBeepSound = DateTime.Now;
                    await Task.Run(() => soundPlayer.Play());
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        #endregion Sound beep

        #region Resources

        #region Screenshots
        /// <summary>
        /// Save thumbnail from camera path
        /// </summary>
        /// <param name="bitmapSource"></param>
        /// <param name="cameraId"></param>
        /// <returns></returns>
        public static bool SaveThumbImage(BitmapSource bitmapSource, long cameraId)
        {
            // The thumbnail path is derived only from the camera id. WasCameraEverConnected checks
            // for this same file, so a successful save here makes that method return true
            // afterwards.
            string fileName = string.Format(Const.ThumbNailFileMask, cameraId);
            return SaveJpegFromBitmapSource(bitmapSource, fileName);
        }

        /// <summary>
        /// Render screenshot
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static BitmapSource CaptureScreen(Visual target)
        {
            // At 96 dpi one device-independent unit maps to one pixel, so the bitmap has the same
            // pixel size as the element's bounds.
            return MediaUtils.CaptureScreen(target, 96d, 96d);
        }

        /// <summary>
        /// Make screenshot from current image
        /// </summary>
        /// <param name="target"></param>
        /// <param name="dpiX"></param>
        /// <param name="dpiY"></param>
        /// <returns></returns>
        public static BitmapSource CaptureScreen(Visual target, double dpiX, double dpiY)
        {
            // A null target yields null instead of an exception.
            if (target == null)
            {
                return null;
            }

            // A rotation that is not a multiple of 180 degrees turns the element on its side, so
            // its width and height are swapped before rendering. For example, 90 % 180 = 90 sets
            // the flag, 180 % 180 = 0 does not, and 270 % 180 = 90 does. Inside a TransformGroup
            // the flag is set when any child RotateTransform has such an angle.
            bool isTransformed = false;

            if (target is FrameworkElement && ((FrameworkElement)target).LayoutTransform != null)
            {
                if (((FrameworkElement)target).LayoutTransform is RotateTransform
                    && ((RotateTransform)((FrameworkElement)target).LayoutTransform).Angle % 180.0 != 0.0)
                {
                    isTransformed = true;
                }
                else if (((FrameworkElement)target).LayoutTransform is TransformGroup)
                {
                    foreach (Transform transform in (((FrameworkElement)target).LayoutTransform as TransformGroup).Children)
                    {
                        if (transform is RotateTransform
                            && (transform as RotateTransform).Angle % 180 != 0)
                        {
                            isTransformed = true;
                        }
                    }
                }
            }

            double sourceWidth = 0;
            double sourceHeight = 0;
            // Bounds of the target's content; width and height are used swapped below when the
            // rotation flag is set.
            Rect bounds = VisualTreeHelper.GetDescendantBounds(target);

            if (!isTransformed)
            {
                sourceWidth = bounds.Width;
                sourceHeight = bounds.Height;
            }
            else
            {
                sourceWidth = bounds.Height;
                sourceHeight = bounds.Width;
            }

            //Performs a render operation on the given Visual object
            RenderTargetBitmap rtb = new RenderTargetBitmap(
                (int)(sourceWidth * dpiX / 96.0),
                (int)(sourceHeight * dpiY / 96.0),
                dpiX,
                dpiY,
                PixelFormats.Pbgra32);

            // The bitmap above is sized in pixels as DIPs times dpi over 96, truncated: 640 x 480
            // DIPs at 144 dpi gives 960 x 720 pixels. The target is painted through a VisualBrush
            // into a new DrawingVisual, so the picture starts at the bitmap's origin and fills a
            // rectangle of the chosen width and height.
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext ctx = dv.RenderOpen())
            {
                VisualBrush vb = new VisualBrush(target);
                ctx.DrawRectangle(vb, null, new Rect(new Point(), new Size(sourceWidth, sourceHeight)));
            }
            // Renders the drawing into the bitmap. The result is not frozen, so it stays tied to
            // the thread that created it unless a caller freezes it.
            rtb.Render(dv);

            return rtb;
        }

        /// <summary>
        /// Save screenshot of camera as jpeg file
        /// </summary>
        /// <param name="bitmapSource"></param>
        /// <param name="cameraProperties"></param>
        /// <param name="imageDate"></param>
        /// <param name="needRotateImage"></param>
        /// <param name="screenShotPath"></param>
        /// <returns>Saved file name</returns>
        public static string SaveScreenShot(BitmapSource bitmapSource, CameraProperties cameraProperties, DateTime imageDate, bool needRotateImage = true, DirectoryInfo screenShotPath = null)
        {
            // Without an explicit folder, the per-camera screenshot folder is resolved and created
            // through GetScreenShotPath.
            if (screenShotPath == null)
            {
                screenShotPath = GetScreenShotPath(cameraProperties);
            }

            // The name is the folder, a separator, the capture time formatted with
            // MEDIA_FILE_FORMAT, and a string-table suffix. An existing file with the same name is
            // deleted first, so two captures that format to the same timestamp leave only the
            // later image.
            string fileName = screenShotPath.FullName + Path.DirectorySeparatorChar + imageDate.ToString(Const.MEDIA_FILE_FORMAT) + StringTable.GetCachedString142();
            FileInfo fi = new FileInfo(fileName);
            if (fi.Exists)
            {
                fi.Delete();
            }

            // Rotation and mirroring come from the camera settings only when needRotateImage is
            // true; otherwise the image is saved as captured. The returned name is built before
            // saving and does not depend on the save result.
            SaveJpegFromBitmapSource(bitmapSource, fileName,
                needRotateImage ? (int)cameraProperties.RotateAngle : 0,
                needRotateImage && cameraProperties.IsReflect);
            return fileName;
        }

        /// <summary>
        /// Save jpeg ImageSource as file
        /// </summary>
        /// <param name="bitmapSource"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static bool SaveJpegFromBitmapSource(BitmapSource bitmapSource, string fileName, int rotateAngle = 0, bool isReflect = false)
        {
            // Creates the target folder if needed, encodes one JPEG frame and writes it. Only 90,
            // 180 and 270 set a rotation; any other angle, such as 45 or -90, leaves the encoder's
            // default. Returns true once the stream has been written, and false after any logged
            // exception.
            try
            {
                FileInfo fi = new FileInfo(fileName);
                if (!fi.Directory.Exists)
                {
                    fi.Directory.Create();
                }

                JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();
                if (rotateAngle == 90)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate90;
                }
                else if (rotateAngle == 180)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate180;
                }
                else if (rotateAngle == 270)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate270;
                }

                if (isReflect)
                {
                    jpegBitmapEncoder.FlipHorizontal = true;
                }

                // BitmapFrame.Create wraps the source as the single frame to encode; the encoder
                // applies Rotation and FlipHorizontal while writing.
                jpegBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                // FileMode.Create truncates an existing file or makes a new one.
                using (FileStream filestream = new FileStream(fileName, FileMode.Create))
                    if (filestream.CanWrite)
                    {
                        jpegBitmapEncoder.Save(filestream);
                        filestream.Flush();
                        filestream.Close();
                        filestream.Dispose();
                        return true;
                    }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }
        #endregion Screenshots

        #endregion Resources

        #region Remote address
        /// <summary>
        /// Check the URL existance (camera connection available or not)
        /// </summary>
        /// <returns>Bool</returns>
        public static HttpStatusCode RemoteUrlExists(CameraProperties cam)
        {
            // Probes the camera URL with a request that is registered first, so
            // CancelAllWebRequests can abort it. GetResponse throws WebException for error
            // statuses and on timeout, and that exception reaches the caller. The value returned
            // is therefore a status the framework treated as success.
            string videoFeed = cam.Path;
            HttpWebRequest req = WebRequest.Create(videoFeed) as HttpWebRequest;

            RegisterForCancelation(req);
            
            // Specify the HTTP authentication mode  
            if (!string.IsNullOrEmpty(cam.AuthLogin) || !string.IsNullOrEmpty(cam.AuthPassword))
            {
                req.Credentials = new NetworkCredential(cam.AuthLogin, cam.AuthPassword);

                if (cam.AuthorizationScheme == Const.AuthorizationScheme.Basic)
                {
                    // For Basic, the header is added up front rather than waiting for a challenge.
                    // The user and password are formatted with AVTECH_BASIC_AUTH_FORMAT and
                    // encoded as ASCII, where each non-ASCII character becomes '?'. The bytes are
                    // then Base64-encoded and placed after the prefix.
                    string authInfo = string.Format(Const.AVTECH_BASIC_AUTH_FORMAT, cam.AuthLogin, cam.AuthPassword);
                    authInfo = Convert.ToBase64String(Encoding.GetEncoding(Const.ENCODING_ASCII).GetBytes(authInfo));
                    req.Headers.Add(Const.AUTHORIZATION_HEADER_KEY, Const.BASIC_AUTHORIZATION_PREFIX + authInfo);
                    cam.AuthorizationScheme = Const.AuthorizationScheme.Basic;
                }
            }

            // The default proxy authenticates with the current Windows user's credentials.
            req.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            // Timeout in milliseconds from COMMON_HTTP_DELAY, covering the wait for the response.
            req.Timeout = Const.COMMON_HTTP_DELAY;
            HttpWebResponse response = req.GetResponse() as HttpWebResponse;
            
            try
            {
                // A 200 whose Content-Type lacks the CONTENT_TYPE_IMAGE text is reported as
                // NotFound, so a non-image answer counts as no camera. A 200 with no Content-Type
                // header keeps OK.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string contentType = response.Headers[Const.CONTENT_TYPE_HEADER_KEY];
                    if (!string.IsNullOrEmpty(contentType) && !contentType.Contains(Const.CONTENT_TYPE_IMAGE))
                    {
                        return HttpStatusCode.NotFound;
                    }
                }
                return response.StatusCode;
            }
            finally
            {
                // Closing in finally releases the connection on both return paths.
                response.Close();
            }
        }
        
        /// <summary>
        /// Register web requests to cancel later
        /// </summary>
        /// <param name="req"></param>
        private static void RegisterForCancelation(HttpWebRequest req)
        {
            // Any failure to record the request is ignored. The probe still runs but cannot be
            // aborted later.
            try
            {
                cancelableRequests.Add(req);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Register tcp connections to cancel later
        /// </summary>
        /// <param name="client"></param>
        public static void RegisterTCPConnection(TcpClient client)
        {
            // Unlike the HTTP variant, an exception from Add reaches the caller.
            cancelableRequests.Add(client);
        }

        /// <summary>
        /// Closing any HTTP connection BEFORE application or 
        /// some Thread call "Dispose" to video record , to capture screen e.t.c
        /// </summary>
        public static void CancelAllWebRequests()
        {
            // Aborts every registered HTTP request and closes every registered TCP client, then
            // empties the list. It walks a snapshot from ToArray, so changes to the list do not
            // break the loop. A failure on one entry is logged and the loop moves on to the next;
            // null entries and other types are skipped.
            try
            {
                foreach (object request in cancelableRequests.ToArray())
                {
                    try
                    {
                        if (request != null && request is HttpWebRequest)
                        {
                            DebugOut("HttpWebRequest: " + request);
                            ((HttpWebRequest)request).Abort();
                            DebugOut("...OK");
                        }
                        else if (request != null && request is TcpClient)
                        {
                            DebugOut("TcpClient: " + request);
                            TcpClient tcpClient = (TcpClient)request;
                            // GetStream throws when the client is not connected, so its own try
                            // keeps that from skipping the Close call on the next line.
                            try { tcpClient.GetStream().Close(); } catch (Exception ex1) { DebugOut("tcpClient.GetStream().Close(); " + ex1); }
                            tcpClient.Close();
                            DebugOut("...OK");
                        }
                    }
                    catch (Exception internalEx)
                    {
                        DebugOut("catch (Exception internalEx)"+ internalEx + "while requesting... continue with next cancelableRequests");
                        Logger.Error(internalEx);
                    }
                }
                // Cleared after the loop, whether or not each entry was aborted cleanly.
                cancelableRequests.Clear();
            }
            catch (Exception ex)
            {
                DebugOut("catch (Exception ex)" + ex + "while requesting... continue with next cancelableRequests");
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Parse arp command output
        /// </summary>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        public static LocalIPInfo GetIPInfo(string macAddress)
        {
            // Compares the MAC text case-insensitively with each ARP entry and returns the first
            // match or null. The separator style must match what arp prints, so a dash-separated
            // entry does not match a colon-separated argument. A null macAddress throws.
            return GetARPCommandInfo().Where(c => c.MacAddress.ToLowerInvariant() == macAddress.ToLowerInvariant())
                .FirstOrDefault();
        }

        /// <summary>
        /// Parse arp command output
        /// </summary>
        /// <returns></returns>
        public static List<LocalIPInfo> GetARPCommandInfo()
        {
            // Runs arp and splits its output on CR and LF, skipping the empty pieces between them.
            // Each row is split on spaces and tabs with empty tokens removed. Only rows of exactly
            // three tokens (an IP, a MAC and a type) whose first token parses as an IP address are
            // kept, so header and interface lines with more tokens are dropped. IsServiceIp then
            // filters broadcast and multicast entries. Any failure, including failing to start
            // arp, is rethrown wrapped in one message.
            try
            {
                List<LocalIPInfo> result = new List<LocalIPInfo>();

                string arpResult = GetAllDevicesOnLAN();

                arpResult.Split(new char[2] { '\n', '\r' })
                    .ToList().ForEach(
                        row =>
                        {
                            if (!string.IsNullOrEmpty(row))
                            {
                                //parse arp command output table
                                var columns = row.Split(new[] { ' ', '\t' })
                                    .Where(r => !string.IsNullOrEmpty(r)).ToArray();

                                if (columns.Length == 3)
                                {
                                    IPAddress address = null;
                                    bool ipIsParsed = IPAddress.TryParse(columns[0], out address);

                                    if (ipIsParsed)
                                    {
                                        // Column 1 is the MAC and column 0 the IP, in the
                                        // constructor's argument order.
                                        var ipInfo = new LocalIPInfo(columns[1], columns[0]);
                                        //multicast address 
                                        if (!ipInfo.IsServiceIp())
                                        {
                                            result.Add(ipInfo);
                                        }
                                    }
                                }
                            }
                        });

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("Error occurred while retrieving IP address from system.", ex);
            }
        }

        /// <summary>
        /// True as soon as one range contains the address; false when none does.
        /// </summary>
        public static bool IsLocalNetworkIP(this IPAddress ip)
        {
            foreach (var range in MediaUtils.LAN_IP_RANGES)
            {
                if (range.IsInRange(ip))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check for service ip
        /// </summary>
        /// <param name="lip"></param>
        /// <returns></returns>
        public static bool IsServiceIp(this LocalIPInfo lip)
        {
            // A null entry is not treated as a service address.
            if (lip == null)
            {
                return false;
            }

            // object.ArpCommandInfo cannot be relied entirely since on multihomed machines 
            // the arp result also includes ALL IP broadcast addresses on all network cards.

            // weed out incorrect IPs
            if (lip.MacAddress.Equals("ff-ff-ff-ff-ff-ff", StringComparison.InvariantCultureIgnoreCase))
                return true;

            // weed out multicasts
            IPAddress ip;
            // An IP that does not parse falls through to false.
            if (IPAddress.TryParse(lip.IPAddress, out ip))
            {
                byte[] ipbytes = ip.GetAddressBytes();

                // A byte never exceeds 255, so this is true for every first byte from 224 up: 224
                // and 239 (multicast) and 255 (broadcast) give true, and 192 gives false. For an
                // IPv6 address the first of its 16 bytes is tested the same way.
                return ipbytes[0] >= 224 && ipbytes[0] <= 255;
            }

            return false;
        }
        #endregion Remote address

        #region Wpf helpers
        /// <summary>
        /// Get MediaElement.MediaState (incorrect realization in wpf , here it's fixed)
        /// </summary>
        /// <param name="myMedia"></param>
        /// <returns></returns>
        public static MediaState GetMediaState(this MediaElement myMedia)
        {
            // Reads the private _helper field of MediaElement and that object's _currentState
            // field by reflection, since MediaElement has no public property for this state. If
            // either field name is absent in the running framework, GetField returns null and the
            // call throws NullReferenceException.
            object helper = typeof(MediaElement).GetField("_helper", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(myMedia);
            MediaState state = (MediaState)helper.GetType().GetField("_currentState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helper);
            return state;
        }

        /// <summary>
        /// Counts non-null cameras with IsEnabled set; a null list counts as zero.
        /// </summary>
        public static int ActiveCount(this IList<CameraProperties> cameras)
        {
            if (cameras == null)
            {
                return 0;
            }
            var counter = 0;
            foreach (var c in cameras)
            {
                if (c != null && c.IsEnabled)
                {
                    counter++;
                }
            }
            return counter;
        }
        #endregion Wpf helpers

        /// <summary>
        /// Get current machine IPv4-ip *first ip
        /// </summary>
        /// <returns></returns>
        public static IPAddress GetLocalIPAddress()
        {
            // Resolves this machine's host name and returns the first IPv4 address in DNS order.
            // On a machine with several adapters, that address is not necessarily on the network
            // the cameras use. Throws with INTERNET_CONNECTION_REQUIRED when no IPv4 address
            // exists.
            var host = Dns.GetHostEntry(Dns.GetHostName());


            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip;
                }
            }

            throw new Exception(Const.INTERNET_CONNECTION_REQUIRED);
        }

        #region CommonHelpers

        /// <summary>
        /// Get all devices on LAN by share folder command for scanning all IPs range
        /// </summary>
        /// <returns></returns>
        private static string GetAllDevicesOnLAN()
        {
            // Runs arp without a window and returns its whole standard output. UseShellExecute
            // must be false for RedirectStandardOutput to be allowed. Lowering the priority may
            // fail, for example if the process has already exited, so that error is only logged.
            Process process = null;
            String pingStdOut = string.Empty;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Const.WINDOWS_ARP_COMMAND, Const.WINDOWS_ARP_COMMAND_PARAMETER);

                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                process = Process.Start(info);

                try
                {
                    process.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                // Reading to the end before WaitForExit matters. If this thread waited for exit
                // while the output filled the pipe buffer, arp would block on writing and neither
                // side would finish.
                pingStdOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();


            }
            catch (Exception ex)
            {
                // Any failure to start or read is rethrown wrapped with CANT_START_APP.
                throw new Exception(Const.CANT_START_APP, ex);
            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                }
            }

            return pingStdOut;
        }

        public static XElement GetElementById(this XDocument xDoc, long cameraId)
        {
            // Looks under the root element for camera nodes whose trimmed id attribute equals
            // cameraId.ToString(). An attribute of " 12 " matches 12, but "012" does not, and
            // nodes without the attribute are skipped. The query is lazy, so it runs again for
            // each Count and for Single. If the root element is missing, Element returns null and
            // the chain throws.
            var data = xDoc.Element(Const.CONFIG_ROOT_NODE).Elements(Const.CAMERA_NODE)
                    .Where(p => p.Attribute(Const.NODE_ID_ATTRIBUTE) != null
                        && p.Attribute(Const.NODE_ID_ATTRIBUTE).Value.Trim() == cameraId.ToString());

            // No match returns null.
            if (data.Count() == 0)
            {
                return null;
            }

            // Duplicate ids throw rather than picking one, with the count in the message.
            if (data.Count() > 1)
            {
                throw new Exception("More then one camera id= " + data.Count().ToString() + " cameraId=" + cameraId + " exists in config file. Admin input only is allowed.");
            }

            return data.Single();
        }

        /// <summary>
        /// Encode text , only by DataProtectionScope.CurrentUser
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="dataProtectionScope"></param>
        /// <returns></returns>
        public static string Obfuscate(string plainText, DataProtectionScope dataProtectionScope = DataProtectionScope.CurrentUser)
        {
            // Null or empty input returns an empty string. Otherwise the UTF-16 bytes are
            // protected by the Windows Data Protection API with databaseSalt as entropy and the
            // given scope, and the cipher bytes are Base64-encoded. With CurrentUser scope, only
            // the same Windows user can unprotect them, and Decrypt must be given the same scope.
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(plainText), databaseSalt, dataProtectionScope));
        }

        /// <summary>
        /// Reverses the protection above: Base64-decode, unprotect with the same entropy and scope,
        /// then decode as UTF-16. Null or empty input is returned as is, so null stays null. Bad
        /// Base64, another user's data or different entropy are logged and give an empty string
        /// instead of throwing.
        /// </summary>
        public static string Decrypt(string cipher, DataProtectionScope dataProtectionScope = DataProtectionScope.CurrentUser)
        {
            if (string.IsNullOrEmpty(cipher))
            {
                return cipher;
            }
            try
            {
                byte[] conv = Convert.FromBase64String(cipher);
                byte[] decodeBytes = ProtectedData.Unprotect(conv, databaseSalt, dataProtectionScope);
                return Encoding.Unicode.GetString(decodeBytes);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return string.Empty;
        }

        public static string GetImageResourcePath(string fileName)
        {
            // Fills IMAGE_RESOURCE_PATH_FORMAT with the file name to form a resource URI.
            return string.Format(Const.IMAGE_RESOURCE_PATH_FORMAT, fileName);
        }

        public static BitmapImage GetImageFromResources(string fileName)
        {
            // The format must produce an absolute URI, or the Uri constructor throws.
            return new BitmapImage(new Uri(GetImageResourcePath(fileName), UriKind.Absolute));
        }

        private static Image GetImageFromResource(string fileName)
        {
            return new Image() { Source = GetImageFromResources(fileName), Width = 24, Height = 24, Margin=new Thickness(3,2,0,0)};
        }
        #endregion CommonHelpers

        #region UI Animation
        /// <summary>
        /// Draw small animation on screenshot notify
        /// </summary>
        /// <param name="page"></param>
        /// <param name="container"></param>
        /// <param name="image"></param>
        /// <param name="rectDestination"></param>
        /// <param name="rotateAngle"></param>
        /// <param name="isReflect"></param>
        public static void AnimateScreenShot(Page page, Panel container, Image image, Rect rectDestination, float rotateAngle, bool isReflect)
        {
            // Flies a copy of the image toward rectDestination while it fades, shrinks and tilts
            // over one second. Before adding a new overlay, it removes one finished overlay: a
            // Grid whose name is the prefix plus its own hash code and whose opacity is 0.
            // DependencyObject seals GetHashCode to the identity hash, so the name built from
            // g.GetHashCode() below matches this check later.
            string gridName = Const.PREFIX_GRID_SCREENSHOT_ANIMATION;

            foreach (var c in container.Children)
            {
                if (c is Grid)
                {
                    if (((Grid)c).Name == gridName + c.GetHashCode().ToString() && ((Grid)c).Opacity == 0)
                    {
                        container.Children.Remove(c as Grid);
                        // Stops after one removal, because removing from Children while
                        // enumerating it would make the next loop step throw.
                        break;
                    }
                }
            }

            Grid g = new Grid();
            g.Name = gridName + g.GetHashCode().ToString();
            g.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            g.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            g.Visibility = System.Windows.Visibility.Visible;
            // Before layout, ActualWidth and ActualHeight are 0, so the size falls back to the
            // image source's own size.
            g.Width = image.ActualWidth == 0 ? image.Source.Width : image.ActualWidth;
            g.Height = image.ActualHeight == 0 ? image.Source.Height : image.ActualHeight;
            // Canvas.ZIndexProperty is the same property as Panel.ZIndex, so this raises the
            // overlay above lower-indexed children in any Panel.
            g.SetValue(Canvas.ZIndexProperty, 2);

            if (rotateAngle != 0)
            {
                g.LayoutTransform = new RotateTransform(rotateAngle);
            }

            container.Children.Add(g);

            // SetTargetName below resolves names in the namescope that Begin(page) uses, so the
            // grid must be registered on the page under the same name.
            page.RegisterName(g.Name, g);

            Image cloneImage = new Image();
            // The overlay shows its own copy of the source, separate from the original image
            // element.
            cloneImage.Source = image.Source.Clone();

            g.Children.Add(cloneImage);

            if (isReflect)
            {
                // A ScaleX of -1 mirrors the copy horizontally to match the reflected camera view.
                cloneImage.LayoutTransform = new ScaleTransform() { ScaleY = 1, ScaleX = -1 };
            }

            // All animations share this one-second duration so they end together. Opacity goes
            // from 1 to 0, width and height go from the overlay's size to the destination's, the
            // margin goes from 0 to the destination's X and Y, and a tilt goes from 0 to -10
            // degrees.
            Duration duration = new Duration(new TimeSpan(0, 0, 0, 1));

            DoubleAnimation doubleanimation = new DoubleAnimation();
            doubleanimation.From = 1.0;
            doubleanimation.To = 0.0;

            doubleanimation.Duration = duration;

            DoubleAnimation doubleanimationWidth = new DoubleAnimation();
            doubleanimationWidth.From = g.Width;
            doubleanimationWidth.To = rectDestination.Width;
            doubleanimationWidth.Duration = duration;

            DoubleAnimation doubleanimationHeight = new DoubleAnimation();
            doubleanimationHeight.From = g.Height;
            doubleanimationHeight.To = rectDestination.Height;
            doubleanimationHeight.Duration = duration;

            ThicknessAnimation thicknessAnimation = new ThicknessAnimation();
            thicknessAnimation.From = new Thickness(0, 0, 0, 0);
            // Only the left and top margins change, so the overlay moves by rectDestination.X and
            // Y from its centered start.
            thicknessAnimation.To = new Thickness(rectDestination.X, rectDestination.Y, 0, 0);
            thicknessAnimation.Duration = duration;

            DoubleAnimation rotateAnimation = new DoubleAnimation();
            rotateAnimation.From = 0;
            rotateAnimation.To = -10;
            rotateAnimation.Duration = duration;

            // Create a storyboard to contain the animations.

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(doubleanimation);
            Storyboard.SetTargetName(doubleanimation, g.Name);
            Storyboard.SetTargetProperty(doubleanimation, new PropertyPath(UIElement.OpacityProperty));

            storyboard.Children.Add(doubleanimationWidth);
            Storyboard.SetTargetName(doubleanimationWidth, g.Name);
            Storyboard.SetTargetProperty(doubleanimationWidth, new PropertyPath(Grid.WidthProperty));

            storyboard.Children.Add(doubleanimationHeight);
            Storyboard.SetTargetName(doubleanimationHeight, g.Name);
            Storyboard.SetTargetProperty(doubleanimationHeight, new PropertyPath(Grid.HeightProperty));

            storyboard.Children.Add(thicknessAnimation);
            Storyboard.SetTargetName(thicknessAnimation, g.Name);
            Storyboard.SetTargetProperty(thicknessAnimation, new PropertyPath(Grid.MarginProperty));

            // The tilt is animated directly on a RenderTransform, outside the storyboard, so it
            // does not affect layout and starts at the same moment.
            RotateTransform transform = new RotateTransform();
            g.RenderTransform = transform;

            transform.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);

            // Beginning with the page as the containing object resolves the registered name. The
            // default hold-end fill keeps opacity at 0 after the run, which is the state the
            // cleanup loop at the start of the next call looks for.
            storyboard.Begin(page, true);
        }

        /// <summary>
        /// For tile fill color
        /// http://stackoverflow.com/questions/2661372/how-to-animate-the-background-color-in-wpf
        /// </summary>
        /// <param name="element"></param>
        /// <param name="to"></param>
        /// <param name="delay"></param>
        public static void AnimateFill(System.Windows.Shapes.Shape element, Color to, TimeSpan delay)
        {
            // Get the current background brush.
            var origBrush = element.Fill as SolidColorBrush;

            // Only a SolidColorBrush fill is animated; any other brush or a null fill is left as
            // is. Animating a frozen brush, such as one shared from resources, throws
            // InvalidOperationException.
            if (origBrush != null)
            {
                // Create and run a ColorAnimation to animate the brush to the new color.
                var clrAnim = new ColorAnimation { To = to, Duration = new Duration(delay) };

                origBrush.BeginAnimation(SolidColorBrush.ColorProperty, clrAnim);
            }
        }

        public static void AnimateTileOpacity(Tile _tile)
        {
            // A fully opaque tile needs no animation. Otherwise opacity rises from its current
            // value to 1 over 300 ms.
            if (_tile.Opacity == 1)
            {
                return;
            }

            Duration duration = new Duration(new TimeSpan(0, 0, 0, 0, 300));

            DoubleAnimation doubleanimation = new DoubleAnimation();
            doubleanimation.From = _tile.Opacity;
            doubleanimation.To = 1.0;

            doubleanimation.Duration = duration;

            // Create a storyboard to contain the animations.

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(doubleanimation);
            Storyboard.SetTarget(doubleanimation, _tile);
            Storyboard.SetTargetProperty(doubleanimation, new PropertyPath(UIElement.OpacityProperty));

            storyboard.Begin();
        }

        /// <summary>
        /// Fades from opacityFrom to opacityTo over the given time. The storyboard holds the end
        /// value, and any error is logged instead of thrown.
        /// </summary>
        public static void AnimateUIElementOpacity(UIElement element, double opacityFrom, double opacityTo, TimeSpan duration)
        {
            try
            {
                Duration durationHolder = new Duration(duration);

                DoubleAnimation doubleanimation = new DoubleAnimation();
                doubleanimation.From = opacityFrom;
                doubleanimation.To = opacityTo;

                doubleanimation.Duration = durationHolder;

                Storyboard storyboard = new Storyboard();
                storyboard.Children.Add(doubleanimation);
                Storyboard.SetTarget(doubleanimation, element);
                Storyboard.SetTargetProperty(doubleanimation, new PropertyPath(UIElement.OpacityProperty));

                storyboard.Begin();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Size and opacity change animation for context menu and panels
        /// </summary>
        /// <param name="targetElement"></param>
        /// <param name="targetProperty"></param>
        /// <param name="isShow"></param>
        /// <param name="startWith"></param>
        /// <param name="endWith"></param>
        /// <param name="milliseconds"></param>
        /// <param name="postAction"></param>
        /// <returns></returns>
        public static void PanelSizeChangeAnimation(FrameworkElement targetElement,
            object targetProperty, bool isShow = false,
            double startWith = 0, double endWith = 0, double milliseconds = 800, Action postAction = null)
        {

            // Runs two animations on the element with the same duration. targetProperty goes from
            // startWith to endWith, while opacity goes 0 to 1 when isShow is true and 1 to 0
            // otherwise. Example: isShow true with Height from 0 to 200 over 800 ms grows the
            // panel while it fades in. Both animations hold their end values, and postAction runs
            // when the storyboard completes.
            var storyboard = new Storyboard();

            //create animation for size change
            var animation = new DoubleAnimation(startWith, endWith
                , new Duration(TimeSpan.FromMilliseconds(milliseconds)), FillBehavior.HoldEnd);

            Storyboard.SetTarget(animation, targetElement);
            // targetProperty is handed to PropertyPath, so a DependencyProperty such as a height
            // or width property is the expected argument.
            Storyboard.SetTargetProperty(animation, new PropertyPath(targetProperty));
            storyboard.Children.Add(animation);

            //create animation for opacity
            var animation2 = new DoubleAnimation(isShow ? 0 : 1.0, isShow ? 1.0 : 0.0
                , new Duration(TimeSpan.FromMilliseconds(milliseconds)), FillBehavior.HoldEnd);

            Storyboard.SetTarget(animation2, targetElement);
            Storyboard.SetTargetProperty(animation2, new PropertyPath(UIElement.OpacityProperty));
            storyboard.Children.Add(animation2);

            if (postAction != null)
            {
                storyboard.Completed += (o, e) => postAction();
            }

            storyboard.Begin(targetElement, true);
        }

        #endregion UI Animation

        #region Custom app wide rules
        /// <summary>
        /// Number of device have limit for count cameras in application
        /// </summary>
        /// <param name="license"></param>
        /// <returns></returns>
        public static int GetAllowedNumberOfCameras(Const.LicenseEdition license)
        {
            // Maps the edition to its camera limit constant; None and any value not listed fall
            // through to the free limit.
            switch (license)
            {
                case Const.LicenseEdition.Home:
                    {
                        return Const.CAMERAS_COUNTER_HOME;
                    }
                case Const.LicenseEdition.Standard:
                    {
                        return Const.CAMERAS_COUNTER_STANDARD;
                    }
                case Const.LicenseEdition.Pro:
                    {
                        return Const.CAMERAS_COUNTER_PRO;
                    }
                case Const.LicenseEdition.Extended:
                    {
                        return Const.CAMERAS_COUNTER_EXTENDED;
                    }
                case Const.LicenseEdition.None:
                default:
                    {
                        return Const.CAMERAS_COUNTER_FREE;
                    }
            }
        }

        /// <summary>
        /// Number in MBytes for max recording archive size
        /// </summary>
        /// <param name="license"></param>
        /// <returns></returns>
        public static int GetDefaultArchiveSize(Const.LicenseEdition license)
        {
            // Any edition other than None gets the unlimited archive size.
            return license == Const.LicenseEdition.None ? Const.ARCHIVE_FREE_SIZE : Const.ARCHIVE_SIZE_UNLIMITED;
        }

        #endregion Custom app wide rules

        #region License and demo
        /// <summary>
        /// Validate key and resolve its edition
        /// </summary>
        /// <param name="code">input key code</param>
        /// <returns>Home, Pro, Standard, Extended, None</returns>
        public static Const.LicenseEdition GetLicenseEdition(string code)
        {
            // IsTestValid loads the key into the shared validator, and the feature checks then
            // read that same state in a fixed order. Feature 0 gives Home, 1 gives Standard, 3
            // gives Extended, and a valid key with none of these is Pro; feature 2 is not read. A
            // key with features 1 and 3 both set resolves to Standard, because 1 is checked first.
            // An invalid key yields None.
            if (IsTestValid(code))
            {
                if (validate.Features[0])
                {
                    return Const.LicenseEdition.Home;
                }
                if (validate.Features[1])
                {
                    return Const.LicenseEdition.Standard;
                }
                if (validate.Features[3])
                {
                    return Const.LicenseEdition.Extended;
                }
                return Const.LicenseEdition.Pro;
            }
            return Const.LicenseEdition.None;
        }

        /// <summary>
        /// LoadInternal validation code
        /// </summary>
        /// <param name="code">LoadInternal regcode input string</param>
        /// <returns></returns>
        public static bool IsTestValid(string code)
        {
            // Keys on the retired list fail before the validator sees them.
            if (IsOldCode(code))
            {
                return false;
            }

            // The phrase and key are written into the shared validator before IsValid is read,
            // since its IsValid, Features and dates describe whichever key it currently holds.
            validate.secretPhase = Const.TEST_PHRASE;
            validate.Key = code;

            // Among valid keys, feature 7 defers to the validator's own expiry flag and takes
            // precedence over feature 6. Feature 6 compares dates only, so a key expiring today
            // passes for all of that day. A valid key with neither feature does not expire.
            if (validate.IsValid)
            {
                if (validate.Features[7])
                {
                    return !validate.IsExpired;
                }

                if (validate.Features[6])
                {
                    return DateTime.Now.Date <= validate.ExpireDate.Date;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Identify invalid and expired license key
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsTestExpired(string code)
        {
            // True only for a key that fails IsTestValid while the validator reports it expired; a
            // key that fails for another reason returns false.
            return !IsTestValid(code) && validate.IsExpired;
        }

        /// <summary>
        /// Check number
        /// </summary>
        /// <param name="k"></param>
        /// <returns></returns>
        private static bool IsOldCode(string k)
        {
            // Dashes are removed and letters upper-cased before the lookup, so "ab-cd" is compared
            // as "ABCD". A null key throws.
            return Enumerable.Contains(Const.OLD_TESTS, k.Replace("-", "").ToUpper());
        }

        #endregion License and demo

        #region Shapes to Images

        /// <summary>
        /// Convert to picture
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        public static BitmapSource QrToBitmapSource(Bitmap bitmap)
        {
            // Gets an HBITMAP on a thread-pool thread and blocks on Result until it is ready. It
            // then copies the handle into a WPF BitmapSource and frees it in finally, even if the
            // copy fails. HandleProcessCorruptedStateExceptions lets the AccessViolationException
            // handler run on .NET Framework. An exception inside the task arrives wrapped in
            // AggregateException and reaches the general handler. Every failure is logged and
            // returns null.
            try
            {
                IntPtr hBitmap = Task<IntPtr>.Factory.StartNew(() => bitmap.GetHbitmap(), CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).Result;

                BitmapSource result = null;

                try
                {
                    result = Imaging.CreateBitmapSourceFromHBitmap(
                                                 hBitmap,
                                                 IntPtr.Zero,
                                                 Int32Rect.Empty,
                                                 BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    MediaUtils.DeleteObject(hBitmap);
                }

                return result;
            }
            catch (AccessViolationException ex)
            {
                Logger.Error(ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Convert bitmap to BitmapSource
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static BitmapSource BitmapToBitmapSource(Bitmap bitmap)
        {
            // Null input returns null.
            if (bitmap == null)
            {
                return null;
            }
            try
            {
                // Locking with Format24bppRgb makes GDI+ provide a 24-bit copy whatever the source
                // format is. Its byte order in memory is blue, green, red, which is what Bgr24
                // expects.
                var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                // The buffer size is stride times height, where stride is the row length rounded
                // up to four bytes: a 101-pixel row takes 303 bytes and has a stride of 304.
                // BitmapSource.Create copies the pixels, so unlocking afterward is allowed.
                var bitmapSource = BitmapSource.Create(
                    bitmapData.Width,
                    bitmapData.Height,
                    bitmap.HorizontalResolution,
                    bitmap.VerticalResolution,
                    PixelFormats.Bgr24,
                    null,
                    bitmapData.Scan0,
                    bitmapData.Stride * bitmapData.Height,
                    bitmapData.Stride);

                bitmap.UnlockBits(bitmapData);

                // Freezing lets the bitmap be used from threads other than the one that made it,
                // which BitmapToBitmapSourceAsync relies on.
                bitmapSource.Freeze();

                return bitmapSource;
            }
            catch (AccessViolationException ex)
            {
                // Access violations and out-of-memory errors are rethrown with one message; other
                // errors are logged and return null.
                throw new Exception("Error creating bitmap from frame in memory", ex);
            }
            catch (OutOfMemoryException ex)
            {
                throw new Exception("Error creating bitmap from frame in memory", ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Convert bitmap to image source in background
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static async Task<ImageSource> BitmapToBitmapSourceAsync(Bitmap bitmap)
        {
            // Runs the conversion on the thread pool; the frozen result can then be used on the UI
            // thread.
            return await Task.Run<ImageSource>(() => BitmapToBitmapSource(bitmap));
        }

        #endregion Shapes to Images

        #region Files system paths
            /// <summary>
            /// Process login password in URL
            /// </summary>
            /// <param name="path"></param>
            /// <param name="login"></param>
            /// <param name="password"></param>
            /// <returns></returns>
            public static string ApplyUrlPassword(string path, string login, string password)
            {
                // First swaps APP_LOGIN_PASSWORD_PARAM for its JPG variant. Then, if the path
                // lacks the string-table marker and a login is given, the login and password are
                // URL-encoded, with a null password becoming empty. Every APP_PROTOCOL occurrence
                // is then replaced by APP_LOGIN_PASSWORD_FORMAT filled with them. UrlEncode turns
                // a space into '+' and '@' into %40.
                path = path.Replace(Const.APP_LOGIN_PASSWORD_PARAM, Const.APP_LOGIN_PASSWORD_PARAM_JPG);
                if (!path.Contains(StringTable.GetCachedString110()) && !string.IsNullOrEmpty(login))
                {
                    login = System.Web.HttpUtility.UrlEncode(login);
                    password = System.Web.HttpUtility.UrlEncode(password ?? string.Empty);

                    path = path.Replace(Const.APP_PROTOCOL, string.Format(Const.APP_LOGIN_PASSWORD_FORMAT, login, password));
                }

                return path;
            }

        /// <summary>
        /// Exception
        /// </summary>
        /// <param name="x"></param>
        public static void DebugOut(Exception x)
        {
            // Null is ignored. Only the stack trace, not the message, is forwarded to the string
            // overload.
            if (x != null)
            {
                DebugOut(x.StackTrace);
            }
        }

        /// <summary>
        /// Trace
        /// </summary>
        /// <param name="message"></param>
        public static void DebugOut(string message)
        {
        }

        /// <summary>
        /// Create or return existing directory for Camera events
        /// </summary>
        /// <param name="cameraProperties"></param>
        /// <returns></returns>
        public static DirectoryInfo GetEventImagesPath(CameraProperties cameraProperties)
        {
            try
            {
                // Builds an events subfolder inside the camera's screenshot folder, creating it if
                // missing. Returns null when the screenshot folder does not exist, including a
                // custom ScreenshotsPath that was never created, and when any step throws. A null
                // from GetScreenShotPath makes FullName throw, which is logged and also yields
                // null.
                DirectoryInfo directoryPath = GetScreenShotPath(cameraProperties);
                if (Directory.Exists(directoryPath.FullName))
                {
                    DirectoryInfo di = new DirectoryInfo(directoryPath.FullName + Path.DirectorySeparatorChar + Const.FOLDER_EVENTS);
                    if (!Directory.Exists(di.FullName)) { di.Create(); };

                    if (Directory.Exists(di.FullName))
                    {
                        return di;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Create or return existing directory for Screenshoots
        /// </summary>
        /// <param name="cameraProperties"></param>
        /// <returns></returns>
        public static DirectoryInfo GetScreenShotPath(CameraProperties cameraProperties)
        {
            try
            {
                // A custom ScreenshotsPath is returned as given, without creating or checking it.
                // Otherwise ScreenShotRoot, a subfolder named after the trimmed and sanitized
                // camera name, and FOLDER_SCREEN beneath it are created in turn. Each Exists check
                // after Create turns a silent failure into a null result. A null camera, a null
                // name or any thrown error also gives null. Example: a name of " Front:Door "
                // becomes the folder Front_Door.
                if (cameraProperties != null)
                {
                    if (!string.IsNullOrEmpty(cameraProperties.ScreenshotsPath))
                    {
                        return new DirectoryInfo(cameraProperties.ScreenshotsPath);
                    }

                    DirectoryInfo appScreenShotsPath = new DirectoryInfo(Const.ScreenShotRoot);
                    if (!Directory.Exists(appScreenShotsPath.FullName)) { appScreenShotsPath.Create(); };

                    if (Directory.Exists(appScreenShotsPath.FullName))
                    {
                        DirectoryInfo cameraDirectory = new DirectoryInfo(appScreenShotsPath.FullName + Path.DirectorySeparatorChar + cameraProperties.Name.Trim().MakeValidFileName());
                        if (!Directory.Exists(cameraDirectory.FullName)) { cameraDirectory.Create(); };

                        if (Directory.Exists(cameraDirectory.FullName))
                        {
                            DirectoryInfo di = new DirectoryInfo(cameraDirectory.FullName + Path.DirectorySeparatorChar + Const.FOLDER_SCREEN);
                            if (!Directory.Exists(di.FullName)) { di.Create(); };

                            if (Directory.Exists(di.FullName))
                            {
                                return di;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Create or return existing directory for Video
        /// </summary>
        /// <param name="cameraProperties"></param>
        /// <returns></returns>
        public static DirectoryInfo GetVideoRecordingPath(CameraProperties cameraProperties)
        {
            // Uses the same scheme as GetScreenShotPath, with ArchivePath, VideoRecordingRoot and
            // FOLDER_VIDEO. Because names are sanitized, cameras named "A/B" and "A:B" both map to
            // A_B and share one folder.
            try
            {
                if (cameraProperties != null)
                {
                    if (!string.IsNullOrEmpty(cameraProperties.ArchivePath))
                    {
                        return new DirectoryInfo(cameraProperties.ArchivePath);
                    }

                    DirectoryInfo appRecordingPath = new DirectoryInfo(Const.VideoRecordingRoot);
                    if (!Directory.Exists(appRecordingPath.FullName)) { appRecordingPath.Create(); };

                    if (Directory.Exists(appRecordingPath.FullName))
                    {
                        DirectoryInfo cameraDirectory = new DirectoryInfo(appRecordingPath.FullName + Path.DirectorySeparatorChar + cameraProperties.Name.Trim().MakeValidFileName());
                        if (!Directory.Exists(cameraDirectory.FullName)) { cameraDirectory.Create(); };

                        if (Directory.Exists(cameraDirectory.FullName))
                        {
                            DirectoryInfo di = new DirectoryInfo(cameraDirectory.FullName + Path.DirectorySeparatorChar + Const.FOLDER_VIDEO);
                            if (!Directory.Exists(di.FullName)) { di.Create(); };

                            if (Directory.Exists(di.FullName))
                            {
                                return di;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Replace invalid chars from Name property of camera
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string MakeValidFileName(this string s)
        {
            // Splitting on every invalid file-name character and joining with '_' turns each such
            // character into one underscore: "a<>b" becomes "a__b".
            return string.Join("_", s.Split(Path.GetInvalidFileNameChars()));
        }
        #endregion Files system paths

        #region Bitmap Converters
        /// <summary>
        /// Convert original taken bitmapsource to bitmap
        /// </summary>
        /// <param name="bitmapSource"></param>
        /// <returns></returns>
        public static Bitmap ConvertToBitmap(BitmapSource bitmapSource)
        {
            try
            {
                // Allocates a 32-bit premultiplied ARGB bitmap of the same pixel size and copies
                // the source's raw bytes into it. CopyPixels converts nothing, so the source must
                // already use 4 bytes per pixel in the same layout, as the Pbgra32 output of
                // CaptureScreen does. Int32Rect.Empty copies the whole image. Errors are logged
                // and return null.
                var mapToBitmap = new Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, PixelFormat.Format32bppPArgb);
                var bitmapData = mapToBitmap.LockBits(new Rectangle(System.Drawing.Point.Empty, mapToBitmap.Size), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                bitmapSource.CopyPixels(Int32Rect.Empty, bitmapData.Scan0, bitmapData.Height * bitmapData.Stride, bitmapData.Stride);
                mapToBitmap.UnlockBits(bitmapData);

                return mapToBitmap;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }
        #endregion Bitmap Converters

        #region Ip manage
        /// <summary>
        /// Get different ip address from all available
        /// </summary>
        /// <param name="currentIp"></param>
        /// <returns></returns>
        public static IList<IPAddress> GetNearestIps(IPAddress currentIp)
        {
            // Returns the other addresses in the same /24 block by replacing only the last of the
            // four bytes. A byte counter can never exceed 255, so the condition i < 255 is what
            // lets the loop end, at 254. For a.b.c.7 the list holds a.b.c.0 through a.b.c.254
            // minus a.b.c.7, which is 254 addresses. When the current last byte is 255, nothing is
            // excluded and 255 addresses result.
            byte[] addressBytes = currentIp.GetAddressBytes();
            IList<IPAddress> ret = new List<IPAddress>();
            for (byte i = 0; i < 255; i++)
            {
                if (i != addressBytes[3])
                {
                    byte[] newBytes = { addressBytes[0], addressBytes[1], addressBytes[2], i };
                    ret.Add(new IPAddress(newBytes));
                }
            }
            return ret;
        }
        #endregion Ip manage

        #region SSDP Discovery protocol
        /// <summary>
        /// Discover network cameras which support SSDP protocol like fo example, Foscam 
        /// </summary>
        /// <returns></returns>
        public static IDictionary<string, string> DiscoverSSDP()
        {
            // Discovers SSDP responders. It joins the standard multicast group on port 1900 from
            // the first local IPv4 address and sends an M-SEARCH 30 times at 250 ms intervals,
            // about 7.5 seconds in all. The result maps each responder's host, taken from its
            // LOCATION URL, to its SERVER header. Errors are logged and whatever was collected is
            // returned.
            IDictionary<string, string> cameras = new Dictionary<string, string>();
            try
            {
                IPEndPoint multiCast_ipep = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

                IPEndPoint localEp = new IPEndPoint(MediaUtils.GetLocalIPAddress(), 0);

                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                    socket.Bind(localEp);

                    //Send multicast packets to the listener.
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                        new MulticastOption(multiCast_ipep.Address, IPAddress.Any));

                    // A TTL of 2 lets requests cross at most one router, and loopback also
                    // delivers them to listeners on this machine.
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);

                    // ST ssdp:all asks every device and service to answer. MX 10 allows responders
                    // to wait up to 10 seconds, so late replies are picked up in later rounds.
                    String strSSDPRequest =
                         "M-SEARCH * HTTP/1.1\r\n" +
                         "Host: " + "239.255.255.250:1900" + "\r\n" +
                         "ST: ssdp:all\r\n" +
                         "MAN: \"ssdp:discover\"\r\n" +
                         "MX: 10\r\n" +
                         "\r\n";

                    for (int i = 30; i > 0; i--)
                    {
                        byte[] sendData = Encoding.UTF8.GetBytes(strSSDPRequest);
                        socket.SendTo(sendData, sendData.Length, SocketFlags.None, multiCast_ipep);

                        byte[] receivedData = new byte[64000];
                        int receivedDataLength = 0;

                        // Checking Available avoids blocking in Receive when nothing has arrived;
                        // the loop then just sleeps and sends again. At most one datagram is read
                        // per round, so extra replies stay queued for later rounds, and any still
                        // queued after the last round are never read.
                        if (socket.Available > 0)
                        {
                            receivedDataLength = socket.Receive(receivedData, SocketFlags.None);

                            if (receivedDataLength > 0)
                            {
                                // Header lines are split on '\n', and each line is split at its
                                // first colon only, so a value such as a URL with a port keeps its
                                // own colons. Names are compared case-sensitively with LOCATION
                                // and SERVER. Values keep their leading space and trailing
                                // carriage return: GetPathParts trims the location, and the server
                                // value is trimmed when stored.
                                string[] readBuffer= Encoding.UTF8.GetString(receivedData, 0, receivedDataLength).Split('\n');
                                string location = null;
                                string server = null;

                                foreach(string s in readBuffer)
                                {
                                    var keyValue = s.Split(new string[]{":"}, 2, StringSplitOptions.None);
                                    if (keyValue != null && keyValue.Length > 1)
                                    {
                                        if (keyValue[0] == "LOCATION")
                                        {
                                            location = keyValue[1];
                                        }
                                        else if (keyValue[0] == "SERVER")
                                        {
                                            server = keyValue[1];
                                        }
                                    }
                                }
                                if (location != null && server != null)
                                {
                                    object[] urlParts = GetPathParts(location);
                                    string parsedKey = null;

                                    if (urlParts != null)
                                    {
                                        parsedKey = urlParts[3].ToString();
                                    }

                                    // The first reply from a host wins; later replies from the
                                    // same host are ignored.
                                    if (parsedKey != null && !cameras.ContainsKey(parsedKey))
                                    {
                                        cameras.Add(parsedKey, server.Trim());
                                    }
                                }
                            }
                        }
                        Thread.Sleep(250);
                    }
                    socket.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return cameras;
        }
        #endregion SSDP Discovery protocol

        /// <summary>
        /// Calculate sizes of result tiles after splitting screen on count of tiles by source aspect
        /// </summary>
        /// <param name="screenWidth">desktop screen with in pixels</param>
        /// <param name="screenHeight">desktop screen height in pixels</param>
        /// <param name="aspectW">camera aspect w</param>
        /// <param name="aspectH">camera aspect h</param>
        /// <param name="tilesCounter">number of result tiles</param>
        /// <returns></returns>
        public static Size CountTileSize(double screenWidth, double screenHeight,
            double aspectW, double aspectH, int tilesCounter)
        {
            // Finds a grid of n_Horizontal x n_Vertical cells that holds at least tilesCounter
            // tiles of the given aspect. It starts from the ideal tile area of screen area divided
            // by tiles, rounds the counts, and adds columns or rows until they suffice. Trace for
            // 1920 x 1080, 16:9 and 5 tiles: area 414720, ideal tile 858.6 x 483.0, counts 2 x 2.
            // Since 4 < 5 and neither wider-than-aspect test passes, rows grow to 3.
            try
            {
                Size result = new Size();
                double myArea = (screenWidth * screenHeight) / tilesCounter;
                double myWidth = Math.Sqrt(aspectW * myArea / aspectH);
                double myHeight = aspectH * myWidth / aspectW;

                int n_Horizontal = (int)Math.Round(screenWidth / myWidth);
                int n_Vertical = (int)Math.Round(screenHeight / myHeight);

                while (n_Horizontal > 0 && n_Vertical > 0 && n_Horizontal * n_Vertical < tilesCounter)
                {
                    if ((screenWidth / screenHeight) > (aspectW / aspectH)
                        || ((screenWidth / ((float)(aspectW / aspectH) * screenHeight)) > ((float)n_Horizontal / (float)n_Vertical)))
                    {
                        n_Horizontal++;
                    }
                    else
                    {
                        n_Vertical++;
                    }
                }

                // A cell wider than the tile aspect is limited by its height; otherwise by its
                // width. In the 5-tile trace, cells of 960 x 360 are wider than 16:9, giving 640 x
                // 360. With 4 tiles the cells are exactly 960 x 540, the test is not strictly
                // greater, and width gives 960 x 540.
                if (((screenWidth / n_Horizontal) / (screenHeight / n_Vertical)) > (aspectW / aspectH))
                {
                    result.Height = screenHeight / (float)n_Vertical;
                    result.Width = aspectW * result.Height / aspectH;
                }
                else
                {
                    result.Width = screenWidth / (float)n_Horizontal;
                    result.Height = aspectH * result.Width / aspectW;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Errors are logged and Size.Empty is returned.
                Logger.Error(ex);
            }
            return Size.Empty;
        }

        /// <summary>
        /// Create link to application with application id parameter from Desktop
        /// </summary>
        /// <param name="cameraProperties"></param>
        /// <returns></returns>
        public static bool CreateShortCut(CameraProperties cameraProperties)
        {
            // Creates a desktop shortcut named after the camera plus the RENTEFEN_DESKTOP_LINK
            // suffix. The shortcut targets APPLICATION_LAUNCHER with the camera parameter and id
            // as arguments. COM and file errors propagate, so true is returned only after Save
            // succeeds.
            object shDesktop = "Desktop";
            WshShell shell = new WshShell();
            string shortcutAddress = (string)shell.SpecialFolders.Item(ref shDesktop) + @"\" + cameraProperties.Name + Const.RENTEFEN_DESKTOP_LINK;
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutAddress);
            shortcut.Description = cameraProperties.Name;
            shortcut.Arguments = Const.ApplicationLauncherParameters_cam + cameraProperties.Id.ToString();
            shortcut.TargetPath = Const.APPLICATION_LAUNCHER;
            shortcut.Save();

            return true;
        }

        /// <summary>
        /// Returns string.EMPTY if parameter is NULL
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string NullToString(object obj)
        {
            // Null becomes an empty string; anything else uses its ToString.
            if (obj == null)
            {
                return string.Empty;
            }
            return obj.ToString();
        }

        #region Autorun
        /// <summary>
        /// Add location to user-based startup
        /// </summary>
        public static void InstallRunOnStartUp()
        {
            // Writes the quoted launcher path under the current user's autorun key, so a path with
            // spaces is read as one command. A missing key or an access error is logged.
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(Const.REGISTRY_AUTORUN_PATH, true);
                rk.SetValue(Const.APPLICATION_SHORT_NAME, Const.APP_PARAM_QUOTE + Const.APPLICATION_LAUNCHER + Const.APP_PARAM_QUOTE);
                rk.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Remove location from current user-based startup
        /// </summary>
        public static void UnInstallRunOnStartUp()
        {
            try
            {
                // Removes each autorun value this application may have used: the short name, the
                // launcher's file name and the executing assembly's name. Each is deleted only
                // when present, because DeleteValue throws for a missing value. Errors, including
                // those from RemoveAssemblyAutoRun, are logged here.
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(Const.REGISTRY_AUTORUN_PATH, true);
                string nameOfRegistryKey = Const.APPLICATION_SHORT_NAME;
                if (rk.GetValue(nameOfRegistryKey) != null)
                {
                    rk.DeleteValue(nameOfRegistryKey);
                }

                FileInfo fi = new FileInfo(Const.APPLICATION_LAUNCHER);
                if (rk.GetValue(fi.Name) != null)
                {
                    rk.DeleteValue(fi.Name);
                }
                rk.Close();

                RemoveAssemblyAutoRun();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Remove current assembly name form registry key
        /// </summary>
        private static void RemoveAssemblyAutoRun()
        {
            // Has no handler of its own; its exceptions reach the catch in UnInstallRunOnStartUp.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(Const.REGISTRY_AUTORUN_PATH, true);

            var exe = System.Reflection.Assembly.GetExecutingAssembly();
            if (rk.GetValue(exe.GetName().Name) != null)
            {
                rk.DeleteValue(exe.GetName().Name);
            }
            rk.Close();
        }
        #endregion Autorun

        #region Temporary files helpers
        /// <summary>
        /// Create stable name for camera temporary video file
        /// </summary>
        /// <param name="cameraId"></param>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string GetTempMediaFilePath_FFmpeg(long cameraId, DateTime dateTime)
        {
            // The extension serves both as the temp subfolder and as the file suffix. The result
            // is the temp root, the app folder and the extension folder, followed by the id, the
            // divider, the formatted time and the extension. GetTempMediaFilePathParts splits such
            // a file name back into its parts.
            return GetTempMediaFilePath_noExtension(cameraId, Const.RTSP_TEMP_FILE_EXTENSION, dateTime) + Const.RTSP_TEMP_FILE_EXTENSION;
        }

        /// <summary>
        /// Create stable name for camera temporary mjpeg file
        /// </summary>
        /// <param name="cameraId"></param>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string GetTempMediaFilePath_MJPEG(long cameraId, DateTime dateTime)
        {
            // Same layout as the FFmpeg variant, with the MJPEG extension.
            return GetTempMediaFilePath_noExtension(cameraId, Const.MJPEG_TEMP_FILE_EXTENSION, dateTime) + Const.MJPEG_TEMP_FILE_EXTENSION;
        }

        /// <summary>
        /// Create stable name for camera temporary mjpeg file
        /// </summary>
        /// <param name="cameraId"></param>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string GetTempMediaFilePath_noExtension(long cameraId, string subfolder, DateTime dateTime)
        {
            // Produces the path without an extension: the folder from GetTempVideoFolder, then the
            // camera id, FOLDER_DIRECTORY_DIVIDER and the time in MEDIA_FILE_FORMAT.
            return GetTempVideoFolder(subfolder) + Path.DirectorySeparatorChar + cameraId + Const.FOLDER_DIRECTORY_DIVIDER + dateTime.ToString(Const.MEDIA_FILE_FORMAT);
        }

        /// <summary>
        /// Check if directory for media files still exists
        /// </summary>
        /// <param name="subfolder"></param>
        /// <returns></returns>
        public static string GetTempVideoFolder(string subfolder = null)
        {
            // GetTempPath already ends with a separator, so the joined path contains a doubled
            // one, which Windows path parsing accepts. The subfolder is added only when one is
            // given.
            string result = Path.GetTempPath() + Path.DirectorySeparatorChar + Const.APPLICATION_SHORT_NAME;

            if (!string.IsNullOrEmpty(subfolder))
            {
                result = result + Path.DirectorySeparatorChar + subfolder;
            }

            if (!new DirectoryInfo(result).Exists)
            {
                try
                {
                    new DirectoryInfo(result).Create();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            // If creation failed, the system temp folder is returned instead of a path that does
            // not exist.
            if (!new DirectoryInfo(result).Exists)
            {
                return Path.GetTempPath();
            }
            return result;
        }

        /// <summary>
        /// Split filename of video file to camaraId and Timestamp
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>[0] = cameraId</returns>
        public static object[] GetTempMediaFilePathParts(string fileName)
        {
            // Expects a bare file name, not a full path, that splits into exactly two parts on
            // FOLDER_DIRECTORY_DIVIDER; null or any other count returns null. It returns the
            // camera id as a long, the part after the divider with its extension, the parsed time
            // and the time text. Both temp extensions are stripped before parsing. A non-numeric
            // id makes Int64.Parse throw.
            if (fileName == null)
            {
                return null;
            }

            string[] resultStrings = fileName.Split(Const.FOLDER_DIRECTORY_DIVIDER);
            if (resultStrings == null || resultStrings.Length != 2)
            {
                return null;
            }

            DateTime date = DateTime.Now;

            var dateString = resultStrings[1]
              .Replace(Const.MJPEG_TEMP_FILE_EXTENSION, string.Empty)
              .Replace(Const.RTSP_TEMP_FILE_EXTENSION, string.Empty);

            // On failure, TryParseExact sets date to DateTime.MinValue, overwriting the
            // DateTime.Now assigned above, so an unparsable name yields MinValue in slot 2.
            DateTime.TryParseExact(dateString,
                Const.MEDIA_DATETIME_FORMAT,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date);

            return new object[] { Int64.Parse(resultStrings[0]), resultStrings[1], date, dateString };
        }

        /// <summary>
        /// Check timestamp from video files directory for clearing purpose
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static DateTime GetDateTimeFromFileName(string fileName)
        {
            // Takes the time part without the id prefix, strips both temp extensions and parses
            // the rest with MEDIA_DATETIME_FORMAT. An unparsable name yields DateTime.MaxValue,
            // which is later than any real date, so it never compares as older than a cutoff. A
            // null name throws, is logged, and also yields MaxValue.
            try
            {
                DateTime dateTime;
                if (!DateTime.TryParseExact(
                    fileName.Replace(Const.MJPEG_TEMP_FILE_EXTENSION, string.Empty)
                    .Replace(Const.RTSP_TEMP_FILE_EXTENSION, string.Empty)
                    , Const.MEDIA_DATETIME_FORMAT,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out dateTime))
                {
                    dateTime = DateTime.MaxValue;
                }

                return dateTime;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return DateTime.MaxValue;
        }
        #endregion Temporary files helpers

        /// <summary>
        /// Get auto picked free local port
        /// </summary>
        /// <returns></returns>
        public static int GetFreeLocalPort()
        {
            // Binding a loopback listener to port 0 makes the system pick a free port. The
            // listener is stopped before returning, so the port is free only at that moment and is
            // not reserved. Returns 0 if the listener could not start.
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
            catch (Exception ex)
            {
                DebugOut(ex);
            }
            return 0;
        }

        /// <summary>
        /// Determines whether a file is locked (or inaccessible because its in use.) This is used to prevent System.IO.IOException.
        /// </summary>
        /// <param name="file">The file to check lock status.</param>
        /// <returns>
        ///   <c>true</c> if the specified file is locked; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFileLocked(FileInfo file)
        {
            // Opening for read while allowing other readers fails with IOException if another
            // handle holds the file for writing or with exclusive access. A missing file raises
            // FileNotFoundException, which is also an IOException, so it reports true.
            // Access-denied raises UnauthorizedAccessException, which is not caught here.
            FileStream stream = null;
            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Run executable without window and wait for its exit
        /// </summary>
        /// <param name="executablePath"></param>
        public static void SilentProcessStart(string executablePath)
        {
            // Blocks until the program exits. Standard output is read to the end and discarded
            // before waiting, so a program that writes a lot cannot stall on a full pipe.
            Process process = Process.Start(new ProcessStartInfo(executablePath)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Close();
        }

        /// <summary>
        /// http://stackoverflow.com/questions/3973663/memory-leak-when-creating-lots-of-wpf-bitmapsource-objects
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static ImageSource BytesToImageSource(byte[] array)
        {
            try
            {
                // The shared converter decodes encoded image bytes; undecodable input is logged
                // and returns null.
                return (ImageSource)myConverter.ConvertFrom(array);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Release memory safety conversion
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static ImageSource BytesToImageSource_MemoryStream(byte[] array)
        {
            // Decodes on a thread-pool thread and blocks on Result, so the caller waits for it.
            // Freezing makes the image usable from any thread, including the UI thread, even
            // though it was built on the pool. Decode errors are logged inside the task and return
            // null.
            return Task<ImageSource>.Factory.StartNew(
            () =>
            {
                try
                {
                    // Create a BitmapImage  
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = new MemoryStream(array);
                    image.EndInit();

                    image.Freeze();

                    // Return the image  
                    return image;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return null;
            }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default).Result;
        }

        public static byte[] ResizeImage(BitmapSource bitmapSource, Size newSize)
        {
            try
            {
                // Scales both sides by the larger factor, so the result covers newSize in both
                // directions while keeping the aspect. For 1920 x 1080 to 320 x 240, the width
                // factor is 0.1667 and the height factor 0.2222, so 0.2222 gives about 427 x 240.
                // The JPEG is encoded at quality 70; errors are logged and return null.
                var widthFactor = newSize.Width / bitmapSource.PixelWidth;
                var heightFactor = newSize.Height / bitmapSource.PixelHeight;
                var factor = heightFactor > widthFactor ? heightFactor : widthFactor;

                var transformedBitmap = new TransformedBitmap(bitmapSource, new ScaleTransform(factor, factor));

                JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();
                jpegBitmapEncoder.QualityLevel = 70;

                jpegBitmapEncoder.Frames.Add(BitmapFrame.Create(transformedBitmap));

                using (var stream = new System.IO.MemoryStream())
                {
                    jpegBitmapEncoder.Save(stream);
                    return stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Check simple internet connection
        ///       Test Internet Connection Availability
        ///        [In] Obligatory (IntPtr) lpdwFlags: 
        ///        VALUE     MEANING 
        ///        INTERNET_CONNECTION_MODEM  Local system uses a modem to connect to the Internet. 
        ///        INTERNET_CONNECTION_LAN    Local system uses a local area network to connect to the Internet. 
        ///        INTERNET_CONNECTION_PROXY  Local system uses a proxy server to connect to the Internet.
        ///        INTERNET_CONNECTION_OFFLINE  Local system is in offline mode. 
        ///        INTERNET_RAS_INSTALLED     Local system has RAS installed. 
        /// </summary>
        /// <returns></returns>
        public static bool IsConnectedToInternet()
        {
            // Asks WinINet for the local connection state. Any exception, such as a missing DLL,
            // counts as offline. Whether a specific host is reachable is checked separately by
            // IsMediaReceiverAvailable.
            bool result = false;
            try
            {
                int desc;
                result = InternetGetConnectedState(out desc, 0);
            }
            catch
            {
                //Some exception 
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Check internet connection and ping of the link host
        /// </summary>
        /// <returns></returns>
        public static bool IsMediaReceiverAvailable(string link)
        {
            // Returns false without any network call when the link is empty or the machine reports
            // no connection. Otherwise the link's host is pinged with a 5-second timeout. A bad
            // URI, a failed ping or a host that drops ICMP all give false.
            bool result = false;
            try
            {
                if(string.IsNullOrEmpty(link) || !IsConnectedToInternet())
                {
                    result = false;
                }
                else
                {
                    Ping ping = new Ping();
                    var uri = new Uri(link);
                    result = ping.Send(uri.Host, 5000).Status == IPStatus.Success;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        #region HTTP and HTML
        /// <summary>
        /// Tries each pattern in ValidCameraAddressRegex in order and reads named groups from the
        /// first that matches the trimmed address. Groups[name] never returns null, even for a name
        /// the pattern lacks; it returns a failed group whose Value is empty. Missing parts
        /// therefore come back as empty strings and port as 0. With no match, every string is null
        /// and port is 0. Result order: protocol, user, password, host, port, path. A null address
        /// throws.
        /// </summary>
        public static object[] GetPathParts(string cameraAddress)
        {
            string proto = null;
            string username = null;
            string password = null;
            string host = null;
            string path = null;
            int port = 0;

            foreach (var regex in Const.ValidCameraAddressRegex)
            {
                var myCameraAddressRegex = new Regex(regex);

                Match match = myCameraAddressRegex.Match(cameraAddress.Trim());

                if (match.Success)
                {
                    host = match.Groups[Const.CAMERA_REGEX_HOST_KEY].Value;

                    if (match.Groups[Const.CAMERA_REGEX_PROTOCOL_KEY] != null)
                    {
                        proto = match.Groups[Const.CAMERA_REGEX_PROTOCOL_KEY].Value;
                    }

                    if (match.Groups[Const.CAMERA_REGEX_LOGIN_KEY] != null)
                    {
                        username = match.Groups[Const.CAMERA_REGEX_LOGIN_KEY].Value;
                    }

                    if (match.Groups[Const.CAMERA_REGEX_PASSWORD_KEY] != null)
                    {
                        password = match.Groups[Const.CAMERA_REGEX_PASSWORD_KEY].Value;
                    }

                    if (match.Groups[Const.CAMERA_PATH_KEY] != null)
                    {
                        path = match.Groups[Const.CAMERA_PATH_KEY].Value;
                    }

                    if (match.Groups[Const.CAMERA_REGEX_PORT_KEY] != null)
                    {
                        // An empty or non-numeric port group leaves port at 0.
                        Int32.TryParse(match.Groups[Const.CAMERA_REGEX_PORT_KEY].Value, out port);
                    }
                    break;
                }
            }

            return new object[] { proto, username, password, host, port, path };
        }

        /// <summary>
        /// Check url for validity
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool IsValidUrlAddress(string url)
        {
            // Delegates to the camera address patterns, so a URL that fits none of them is
            // invalid.
            return IsValidCameraAddress(url);
        }

        /// <summary>
        /// Validate address
        /// </summary>
        /// <param name="cameraAddress"></param>
        /// <returns></returns>
        public static bool IsValidCameraAddress(string cameraAddress)
        {
            // True when any pattern in ValidCameraAddressRegex matches the trimmed address; a null
            // address throws.
            foreach (var regex in Const.ValidCameraAddressRegex)
            {
                var myCameraAddressRegex = new Regex(regex);

                Match match = myCameraAddressRegex.Match(cameraAddress.Trim());

                if (match.Success)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// true false
        /// </summary>
        /// <param name="streamKey"></param>
        /// <returns></returns>
        public static bool IsYoutubeKeyValid(string streamKey)
        {
            // Validates with the YouTube key pattern through IsCloudKeyValid.
            return IsCloudKeyValid(streamKey, Const.ValidYoutubeKeyRegex);
        }

        /// <summary>
        /// Check facebook
        /// </summary>
        /// <param name="streamKey"></param>
        /// <returns></returns>
        public static bool IsFacebookKeyValid(string streamKey)
        {
            // Validates with the Facebook key pattern through IsCloudKeyValid.
            return IsCloudKeyValid(streamKey, Const.ValidFacebookKeyRegex);
        }

        /// <summary>
        /// Generic validator
        /// </summary>
        /// <param name="streamKey"></param>
        /// <param name="cloudKeyRegex"></param>
        /// <returns></returns>
        public static bool IsCloudKeyValid(string streamKey, string cloudKeyRegex)
        {
            // Null or empty keys are invalid. The trimmed key must match the pattern somewhere, so
            // unless the pattern is anchored, a match inside a longer key is enough. An invalid
            // pattern is logged and treated as no match.
            if (string.IsNullOrEmpty(streamKey))
            {
                return false;
            }

            try
            {
                var myStreamKeyRegex = new Regex(cloudKeyRegex);

                Match match = myStreamKeyRegex.Match(streamKey.Trim());

                if (match.Success)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Check file exists
        /// </summary>
        /// <param name="cameraId"></param>
        /// <returns></returns>
        public static bool WasCameraEverConnected(long cameraId)
        {
            try
            {
                // True once SaveThumbImage has written the thumbnail for this id; path errors are
                // logged and give false.
                return new FileInfo(string.Format(Const.ThumbNailFileMask, cameraId)).Exists;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }
        #endregion HTTP and HTML
        
        #region RANGES

        /// <summary>
        /// A null list counts as not containing the day.
        /// </summary>
        public static bool ContainsDayOfWeek(this IList<TimeRangeInWeekDay> list, DayOfWeek day)
        {
            if (list != null)
            {
                foreach (var i in list)
                {
                    if (i.DayOfWeek == day)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null list gives null, while an empty list gives an empty list, so callers must handle
        /// both.
        /// </summary>
        public static IList<TimeRangeInWeekDay> GetRangesByDayOfWeek(this IList<TimeRangeInWeekDay> list, DayOfWeek day)
        {
            IList<TimeRangeInWeekDay> result = null;
            if (list != null)
            {
                result = new List<TimeRangeInWeekDay>();
                foreach (var i in list)
                {
                    if (i.DayOfWeek == day)
                    {
                        result.Add(i);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Conveert obkect full info to string pair
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static string ToCustomString(this IList<TimeRangeInWeekDay> list)
        {
            // Each range's ToString is followed by ';', including after the last one: two ranges
            // give "r1;r2;". Null gives an empty string.
            if (list == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (var i in list)
            {
                sb.Append(i.ToString());
                sb.Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Convert list of ranges to string
        /// </summary>
        /// <param name="listAreas"></param>
        /// <returns></returns>
        public static string ToCustomString(this IList<System.Windows.Shapes.Polygon> listAreas)
        {
            // Writes each point as X, the point separator, Y and a space, rounded to one decimal
            // in invariant culture, and ends each polygon with ';'. Math.Round rounds halves to
            // even, so 10.25 becomes 10.2 and 10.26 becomes 10.3. Finally, every old area
            // separator in the whole text is replaced with the current one.
            if (listAreas == null || listAreas.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (var area in listAreas)
            {
                foreach (System.Windows.Point p in area.Points)
                {
                    sb.Append(Math.Round(p.X, 1).ToString(CultureInfo.InvariantCulture));
                    sb.Append(Const.DETECTION_AREAS_POINTS_SEPARATOR);
                    sb.Append(Math.Round(p.Y, 1).ToString(CultureInfo.InvariantCulture));
                    sb.Append(' ');
                }


                // The check is on the whole builder, so a polygon with no points still gets a ';'
                // once earlier polygons have written text.
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
            }

            sb = sb.Replace(Const.DETECTION_AREAS_SEPARATOR_OLD, Const.DETECTION_AREAS_SEPARATOR);
            return sb.ToString();

        }

        /// <summary>
        /// Zero width or height means no minimum size and gives an empty string. Otherwise width
        /// and height are rounded to one decimal, formatted with DETECTION_MIN_OBJECT_SIZE_FORMAT
        /// in invariant culture, and joined by the point separator.
        /// </summary>
        public static string ToCustomString(this Size size)
        {
            if (size.Width == 0 || size.Height == 0)
            {
                return string.Empty;
            }
            return Math.Round(size.Width, 1).ToString(Const.DETECTION_MIN_OBJECT_SIZE_FORMAT, CultureInfo.InvariantCulture) + Const.DETECTION_AREAS_POINTS_SEPARATOR + Math.Round(size.Height, 1).ToString(Const.DETECTION_MIN_OBJECT_SIZE_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null list allows every time, but an empty list allows none, because no range can
        /// match. Otherwise any range that contains the time allows it.
        /// </summary>
        public static bool IsDateTimeAllowed(this IList<TimeRangeInWeekDay> list, DateTime dateTime)
        {
            if (list == null)
            {
                return true;
            }

            foreach (var i in list)
            {
                if (i.IsDateTimeInRange(dateTime))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion RANGES

        #region COLORS
        /// <summary>
        /// Wraps the image in a FormatConvertedBitmap that outputs 32-bit float grayscale. Null
        /// input gives null; if the conversion setup throws, the original image is returned
        /// unchanged.
        /// </summary>
        public static ImageSource ToGrayscale(this BitmapImage image)
        {
            try
            {
                if (image != null)
                {
                    FormatConvertedBitmap greyBitMap = new FormatConvertedBitmap();
                    greyBitMap.BeginInit();
                    greyBitMap.Source = image;
                    greyBitMap.DestinationFormat = PixelFormats.Gray32Float;
                    greyBitMap.EndInit();
                    return greyBitMap;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return image;
        }
        #endregion COLORS

        /// <summary>
        /// Return count of running app instances
        /// </summary>
        /// <returns></returns>
        public static int GetInstancesCounter()
        {
            // Counts top-level windows whose title starts with APPLICATION_TITLE and does not
            // contain TITLE_ON_CLOSE. The calling process's own window counts if it already has
            // such a title. A non-zero count is written to the error log.
            int myCounter = 0;
            try
            {
                foreach (var win in GetAllWindows())
                {
                    if (win.Value != null)
                    {
                        if (win.Value.StartsWith(Const.APPLICATION_TITLE)
                            && !win.Value.Contains(Const.TITLE_ON_CLOSE))
                        {
                            myCounter = myCounter + 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            if (myCounter > 0)
            {
                Logger.Error(StringTable.GetCachedString195() + myCounter.ToString());
            }

            return myCounter;
        }

        /// <summary>
        /// Send activation message to all host instances
        /// </summary>
        public static void ActivateExternalRentefen()
        {
            // SendMessage waits for each target window to process the message, so a hung instance
            // holds up this call. Errors are logged.
            try
            {
                foreach (var win in GetAllWindows())
                {
                    if (win.Value != null)
                    {
                        if (win.Value.StartsWith(Const.APPLICATION_TITLE)
                            && !win.Value.Contains(Const.TITLE_ON_CLOSE))
                        {
                            SendMessage(win.Key, WM_RENTEFEN_ACTIVATE, IntPtr.Zero, IntPtr.Zero);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Stop activity checker
        /// </summary>
        public static void StopOperationChecker()
        {
            // Logs every window title it sees, then sends the stop message to windows whose title
            // starts with APPLICATION_CHECKER_NAME. SendNotifyMessage returns at once for windows
            // owned by other threads, so a busy receiver does not block this loop.
            try
            {
                foreach (var win in GetAllWindows())
                {
                    Logger.Error(StringTable.GetCachedString196() + win.Value);
                    if (win.Value != null)
                    {
                        if (win.Value.StartsWith(Const.APPLICATION_CHECKER_NAME))
                        {
                            SendNotifyMessage(win.Key, WM_OPERATION_CHECKER_STOP, IntPtr.Zero, IntPtr.Zero);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Get duration of media file
        /// https://social.msdn.microsoft.com/Forums/vstudio/en-US/84b9eb53-0080-497c-907d-b8bccd45975e/get-video-file-duration-net-3?forum=csharpgeneral
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static TimeSpan? GetMediaDuration(string filePath)
        {
            try
            {
                // Reads the shell's System.Media.Duration property, stored in 100-nanosecond
                // units, and divides by 10000 to get milliseconds: 600000000 units is 60000 ms,
                // one minute. A file without the property gives a null value, so the cast throws
                // and the method logs and returns null.
                using (var shell = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(filePath))
                {
                    return TimeSpan.FromMilliseconds((ulong)shell.Properties.System.Media.Duration.ValueAsObject / 10000);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// http://stackoverflow.com/questions/2312521/drawing-an-arrow-between-two-points-in-wpf-with-c-sharp
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="headBrush"></param>
        /// <returns></returns>
        public static System.Windows.Shapes.Shape DrawLinkArrow(System.Windows.Point p1, System.Windows.Point p2, Brush headBrush)
        {
            // Create Geometry and Path objects.
            GeometryGroup myGeometry = new GeometryGroup();
            // Builds one Path holding a line from p1 to p2 and a triangular head at p2. The head
            // is first drawn pointing toward negative Y, with its base 15 units behind the tip and
            // 12 wide. It is then rotated about the tip by the line angle plus 90 degrees. Trace
            // for p1 (0,0) and p2 (100,0): the angle is 0, and a 90-degree rotation moves the base
            // corners to (85, 6) and (85, -6), so the head points right.
            System.Windows.Shapes.Path myPath = new System.Windows.Shapes.Path();

            // Math.Atan2 returns radians in -pi..pi; converted to degrees, this is the line
            // direction with Y pointing down.
            double angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) * 180 / Math.PI;

            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathFigure = new PathFigure();

            // Dividing by 1 keeps the full offset, so the tip lands exactly on p2.
            System.Windows.Point Point1 = new System.Windows.Point(p1.X + (p2.X - p1.X) / 1, p1.Y + (p2.Y - p1.Y) / 1);
            pathFigure.StartPoint = Point1;
            System.Windows.Point Point2 = new System.Windows.Point(Point1.X + 6, Point1.Y + 15);
            System.Windows.Point Point3 = new System.Windows.Point(Point1.X - 6, Point1.Y + 15);

            LineSegment pathSegment1 = new LineSegment();
            pathSegment1.Point = Point2;
            pathFigure.Segments.Add(pathSegment1);

            LineSegment pathSegment2 = new LineSegment();
            pathSegment2.Point = Point3;
            pathFigure.Segments.Add(pathSegment2);

            LineSegment pathSegment3 = new LineSegment();
            pathSegment3.Point = Point1;
            pathFigure.Segments.Add(pathSegment3);

            pathGeometry.Figures.Add(pathFigure);

            RotateTransform transform = new RotateTransform();
            transform.Angle = angle + 90;
            transform.CenterX = Point1.X;
            transform.CenterY = Point1.Y;

            pathGeometry.Transform = transform;

            myGeometry.Children.Add(pathGeometry);

            // Create a LineGeometry object.
            LineGeometry lineGeometry = new LineGeometry();
            lineGeometry.StartPoint = p1;
            lineGeometry.EndPoint = p2;

            myGeometry.Children.Add(lineGeometry);

            // Assign the Path data.
            myPath.Data = myGeometry;

            // Set the stroke thickness.
            myPath.StrokeThickness = 2.0;
            // Stroke and fill share the brush, so the head is drawn solid.
            myPath.Stroke = myPath.Fill = headBrush;

            return myPath;
        }

        /// <summary>
        /// One generator for every identifier: generators made within the same clock tick give the
        /// same characters.
        /// </summary>
        private static readonly Random uuidRandom = new Random();

        /// <summary>
        /// Create persistnet disk identifier 
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string GenerateUuid(int length)
        {
            // Appends characters drawn uniformly from UUID_CHARS with the shared generator; a
            // length of 0 or less gives an empty string.
            try
            {
                string result =  "" ;

                for(int i=0;i<length;i++)
                {
                    result = result + Const.UUID_CHARS[uuidRandom.Next(0, Const.UUID_CHARS.Length)];
                }

                return result;
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Rotate image object with angle
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="rotateAngle"></param>
        /// <returns></returns>
        public static byte[] RotateBytes(byte[] bytes, int rotateAngle, bool isReflect)
        {
            // Decodes the bytes with the shared converter, then re-encodes them as JPEG with the
            // requested rotation and mirroring; only 90, 180 and 270 rotate. Every call
            // re-encodes, and JPEG encoding is lossy, so each pass loses some quality. Undecodable
            // input and encoder errors are logged and return null.
            try
            {
                JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();
                if (rotateAngle == 90)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate90;
                }
                else if (rotateAngle == 180)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate180;
                }
                else if (rotateAngle == 270)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate270;
                }

                if (isReflect)
                {
                    jpegBitmapEncoder.FlipHorizontal = true;
                }

                jpegBitmapEncoder.Frames.Add(BitmapFrame.Create((BitmapSource)myConverter.ConvertFrom(bytes)));

                using (var stream = new System.IO.MemoryStream())
                {
                    jpegBitmapEncoder.Save(stream);
                    return stream.ToArray();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Create rotated image source from bitmap
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="rotateAngle"></param>
        /// <returns></returns>
        public static byte[] RotateBitmap(Bitmap bitmap, int rotateAngle, bool isReflect)
        {
            // Same encoding as RotateBytes, but starting from a GDI+ bitmap converted through
            // BitmapToBitmapSource. If that conversion returns null, BitmapFrame.Create throws and
            // the method logs and returns null.
            try
            {
                JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();
                if (rotateAngle == 90)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate90;
                }
                else if (rotateAngle == 180)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate180;
                }
                else if (rotateAngle == 270)
                {
                    jpegBitmapEncoder.Rotation = Rotation.Rotate270;
                }

                if (isReflect)
                {
                    jpegBitmapEncoder.FlipHorizontal = true;
                }

                jpegBitmapEncoder.Frames.Add(BitmapFrame.Create(BitmapToBitmapSource(bitmap)));

                using (var stream = new System.IO.MemoryStream())
                {
                    jpegBitmapEncoder.Save(stream);
                    return stream.ToArray();
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Save image to bytes for case of animation pictures . 
        /// Different bitmaps are displayed in different times while formatting.
        /// Workaround for animate one opacity sourceselesly
        /// </summary>
        /// <param name="bitmapSource"></param>
        /// <returns></returns>
        public static byte[] BitmapSourceToJpegBytes(BitmapSource bitmapSource)
        {
            // Encodes the source as one JPEG frame at the encoder's default quality; errors are
            // logged and return null.
            try
            {
                JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();

                jpegBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                using (var stream = new System.IO.MemoryStream())
                {
                    jpegBitmapEncoder.Save(stream);
                    return stream.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Create bitmap from string input
        /// </summary>
        /// <param name="textToEncode"></param>
        /// <returns></returns>
        public static Bitmap GenerateQr(string textToEncode)
        {
            // Encodes the text at error-correction level Q, which can recover about a quarter of
            // damaged codewords, and renders 20 pixels per module. The caller owns the returned
            // Bitmap and should dispose it. Errors are logged and give null.
            Bitmap result = null;
            try
            {
                QRCoder.QRCodeGenerator.ECCLevel errorCorrectionLevel =
                    QRCoder.QRCodeGenerator.ECCLevel.Q;
                QRCoder.QRCodeGenerator qrCodeGenerator = new QRCoder.QRCodeGenerator();
                QRCoder.QRCodeData qrCodeData = qrCodeGenerator.CreateQrCode(
                    textToEncode, errorCorrectionLevel);
                QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData);
                result = qrCode.GetGraphic(20);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return result;
                
        }

        /// <summary>
        /// How much free space
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public static int PercentageFreeSpace(string driveLetter)
        {
            // Divides the free space available to the current user by the total size, times 100,
            // truncated: 30 GB free of 120 GB gives 25. An unknown or unready drive is logged and
            // gives -1.
            try
            {
                System.IO.DriveInfo driveInfo = new System.IO.DriveInfo(driveLetter);
                return (int)(driveInfo.AvailableFreeSpace / (double)driveInfo.TotalSize * 100);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return -1;
            }
        }

        #region comput window handles
        /// <summary>
        /// Set max counter id after loading camera list in table
        /// </summary>
        public static long MaxCameraId { get; set; }

        /// <summary>
        /// Get windows with titles (taskbar)
        /// </summary>
        /// <returns></returns>
        public static IDictionary<IntPtr, string> GetAllWindows()
        {
            // Returns a handle-to-title map of every titled top-level window, visible or not,
            // except the shell window. The anonymous callback is used only during the synchronous
            // EnumWindows call, which keeps it alive for that time.
            var shellWindow = GetShellWindow();
            var result = new Dictionary<IntPtr, string>();
            EnumWindows(delegate(IntPtr hWnd, int lParam)
            {
                if (shellWindow == hWnd) return true;

                // get the length of the window title - we already have EnumWindow call - 
                // hence we need another one to retrieve the title.
                int length = GetWindowTextLength(hWnd);

                // no title? nevermind then
                if (length == 0) return true;

                // build a string to hold our result
                var title = new StringBuilder(length);
                // The buffer needs room for the terminating null, so length + 1 is passed as the
                // maximum.
                GetWindowText(hWnd, title, length + 1);

                // let's add the resultant string as the Value for this instance of the
                // WindowInfo class.
                result[hWnd] = title.ToString();

                // time to head back
                return true;
            }, 0);

            return result;
        }

        /// <summary>
        /// Get unvisible windows
        /// </summary>
        /// <returns></returns>
        public static IDictionary<IntPtr, string> GetHiddenWindows()
        {
            // Collects titles the same way as GetAllWindows, but only for windows that are not
            // visible.
            var result = new Dictionary<IntPtr, string>();
            var shellWindow = GetShellWindow();
            EnumWindows(delegate(IntPtr hWnd, int lParam)
            {
                if (IsWindowVisible(hWnd)) return true;

                // get the length of the window title - we already have EnumWindow call - 
                // hence we need another one to retrieve the title.
                var length = GetWindowTextLength(hWnd);

                // no title? nevermind then
                if (length == 0) return true;

                // build a string to hold our result
                var title = new StringBuilder(length);
                GetWindowText(hWnd, title, length + 1);

                // let's add the resultant string as the Value for this instance of the
                // WindowInfo class.
                result[hWnd] = title.ToString();

                // time to head back
                return true;
            }, 0);

            return result;
        }
        #endregion comput window handles

        /// <summary>
        /// Valid process running
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsProcessRun(string name)
        {
            // True if any running process name contains the text, compared case-sensitively, so a
            // partial name matches. Processes whose name cannot be read are logged and skipped.
            try
            {
                var procs = Process.GetProcesses();
                foreach (Process process in procs)
                {
                    try
                    {
                        if (process.ProcessName.Contains(name))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Set after the first ValidateConfig pass, so the check and any restore happen once per
        /// process.
        /// </summary>
        private static bool temporaryConfigNullified { get; set; }

        /// <summary>
        /// Validate config by xml scheme or file exists
        /// </summary>
        /// <returns></returns>
        public static bool ValidateConfig()
        {
            // On the first call, an unreadable config is moved aside under ConfigCorruptedFilePath
            // with the divider and current ticks appended. It is marked hidden and replaced by a
            // copy of the backup. The result is true when the file was valid or the copy
            // succeeded, even if the move failed. A missing config fails the move, which is
            // logged, and is still restored. Later calls return true without checking.
            bool configFileIsValid = true;
            if (!temporaryConfigNullified)
            {
                if (!IsConfigValid)
                {
                    configFileIsValid = false;
                    try
                    {
                        string folderStamp = Const.ConfigCorruptedFilePath + Const.FOLDER_DIRECTORY_DIVIDER + DateTime.Now.Ticks.ToString();
                        File.Move(Const.ConfigFilePath,
                            folderStamp);

                        File.SetAttributes(folderStamp,
                            File.GetAttributes(folderStamp) | FileAttributes.Hidden);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }

                    try
                    {
                        File.Copy(Const.ConfigBackupFilePath, Const.ConfigFilePath, true);
                        configFileIsValid = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }

                temporaryConfigNullified = true;
            }

            return configFileIsValid;
        }

        public static bool IsConfigValid
        {
            get
            {
                // Valid means the file exists and parses as well-formed XML; no schema is applied.
                // Parse and read errors are logged and count as invalid.
                if (File.Exists(Const.ConfigFilePath))
                {
                    try
                    {
                        new XmlDocument().Load(Const.ConfigFilePath);
                        return true;
                    }
                    catch (System.Xml.XmlException xmlEx)
                    {
                        Logger.Error(xmlEx);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
                return false;
            }
        }

        public static List<IPCameraViewer.Tools.WebCameraInfo> GetWebCameras()
        {
            // Queries WMI for Plug and Play entities whose name contains USB, so any USB device is
            // listed, not only cameras. Missing properties become empty strings. A query failure
            // is logged, and the devices read so far are returned.
            List<IPCameraViewer.Tools.WebCameraInfo> result = new List<IPCameraViewer.Tools.WebCameraInfo>();
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("Select * from Win32_PnPEntity where Name like \'%USB%\'"))
                {
                    using (System.Management.ManagementObjectCollection collection = searcher.Get())
                    {
                        foreach (System.Management.ManagementBaseObject baseObject in collection)
                        {
                            IPCameraViewer.Tools.WebCameraInfo camera = new IPCameraViewer.Tools.WebCameraInfo(NullToString(baseObject["Name"]))
                            {
                                Description = NullToString(baseObject["Description"]),
                                Status = NullToString(baseObject["Status"]),
                                Manufacturer = NullToString(baseObject["Manufacturer"])
                            };
                            result.Add(camera);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Session active for one resource started in background
        /// </summary>
        private static IDictionary<string, System.Drawing.Size?> recordedImageSizes = new Dictionary<string, System.Drawing.Size?>();

        /// <summary>
        /// Memorize sizes of file in session . To avoid small exceptions.
        /// </summary>
        /// <param name="imagePath"></param>
        /// <returns></returns>
        public static System.Drawing.Size? SizeFromFile(string imagePath)
        {
            // Returns the cached size for the path, or loads the image with GDI+ to read its size,
            // caches it, and disposes the image so the file is released. The cache is never
            // invalidated, so a file replaced at the same path keeps its first size. Load errors
            // are logged and give null, and a null path makes ContainsKey throw, which is logged
            // too.
            System.Drawing.Size? imageSize = null;
            try
            {
                if (recordedImageSizes.ContainsKey(imagePath))
                {
                    imageSize = recordedImageSizes[imagePath];
                }

                if (!imageSize.HasValue)
                {
                    var fromFile = System.Drawing.Image.FromFile(imagePath);
                    if (fromFile != null)
                    {
                        imageSize = fromFile.Size;
                        recordedImageSizes.Add(imagePath, imageSize);
                        fromFile.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return imageSize;
        }

        /// <summary>
        /// Check audiodevices available
        /// </summary>
        public static bool IsAudioDeviceAvailable
        {
            get
            {
                try
                {
                    // Counts waveOut playback devices on first use and caches the count for the
                    // rest of the process, so devices added later are not seen. If counting
                    // throws, the cache stays null and the next access tries again.
                    if (deviceCounter == null)
                    {
                        deviceCounter = GetSoundDevices().Count();
                    }

                    return deviceCounter > 0;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Create salt hash from given values
        /// </summary>
        /// <param name="stringValue"></param>
        /// <param name="numericValue"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string CreateSalt(string stringValue, long numericValue, string password)
        {
            // Joins the three values and ESCAPED_PASSWORD_SYMBOLS without separators and hashes
            // the text with CreateMD5. For example, ("cam", 7, "pw") hashes cam7pw followed by the
            // symbols constant.
            return CreateMD5(string.Format("{0}{1}{2}{3}", stringValue, numericValue, password, Const.ESCAPED_PASSWORD_SYMBOLS));
        }

        /// <summary>
        /// Generate salt for User business layer
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string CreateMD5(string input)
        {
            // Hashes the ASCII bytes of the input with MD5 and returns 32 uppercase hex
            // characters. Each non-ASCII character is encoded as '?' before hashing.
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);
                return ByteArrayToHexString(hash);
            }
        }

        #region CONVERTERS
        /// <summary>
        /// Convert bytes to upper case hex string
        /// </summary>
        private static string ByteArrayToHexString(byte[] bytes)
        {
            // Writes two uppercase hex digits per byte, so 10 becomes 0A and the output is twice
            // the input length.
            return string.Concat(bytes.Select(k => k.ToString("X2")));
        }
        #endregion CONVERTERS

        /// <summary>
        /// Delegate on sound capture device enumeration (for DirectSoundCaptureEnumerate function)
        /// </summary>
        /// <param name="guid">Guid structure that identifies the sound device or NULL for the primary sound device.</param>
        /// <param name="description">String that contains a description of the sound device.</param>
        /// <param name="module">String that contains the module name for the sound device. This is the generic name of the device's driver.</param>
        /// <param name="param">User context passed to DirectSoundCaptureEnumerate.</param>
        /// <returns></returns>
        private static bool CDSEnumCallback(Guid guid, string description, string module, IntPtr param)
        {
            // add device info if it's a new one
            if (guid != Guid.Empty)
                deviceList.Add(new DirectSoundDeviceInfo(guid, description, module));

            // Returning true asks DirectSound to continue with the next device. Devices reported
            // with an empty GUID are not added.
            return true;
        }

        /// <summary>
        /// Information about sound capture device
        /// </summary>
        public class DirectSoundDeviceInfo
        {
            /// <summary>
            /// Immutable record of one capture device, filled in by the enumeration callback.
            /// </summary>
            private readonly Guid guid;
            private readonly string description;
            private readonly string module;

            public DirectSoundDeviceInfo(Guid guid, string description, string module)
            {
                this.guid = guid;
                this.description = description;
                this.module = module;
            }

            public Guid Guid
            {
                get { return this.guid; }
            }

            /// <summary>
            /// Device description
            /// </summary>
            public string Description
            {
                get { return this.description; }
            }

            /// <summary>
            /// Device module
            /// </summary>
            public string Module
            {
                get { return this.module; }
            }
        }

        /// <summary>
        /// Target list for CDSEnumCallback; GetSoundCaptureDevices replaces it with a new list
        /// before each enumeration.
        /// </summary>
        private static List<DirectSoundDeviceInfo> deviceList;

        /// <summary>
        /// Collect all sound capture devices in system
        /// </summary>
        /// <returns>Collection of sound capture devices</returns>
        public static IEnumerable<DirectSoundDeviceInfo> GetSoundCaptureDevices()
        {
            // A new list per call leaves earlier results unchanged and keeps devices from
            // appearing twice. The list returned is the one the callbacks just filled.
            deviceList = new List<DirectSoundDeviceInfo>();
            MediaUtils.DirectSoundCaptureEnumerate(CDSEnumCallback, IntPtr.Zero);
            return MediaUtils.deviceList;
        }

        /// <summary>
        /// Merge with video path change
        /// </summary>
        /// <param name="encoderUrl"></param>
        /// <returns></returns>
        public static string ChangeRemoteAddress(string encoderUrl)
        {
            // Replaces every COMMON_GOOGLE_DRIVE_ADDRESS occurrence with
            // COMMON_GOOGLE_DRIVE_REPLACER, then removes every COMMON_GOOGLE_USR_BASE_URL
            // occurrence. The second step also applies to text inserted by the first. A null URL
            // throws.
            encoderUrl = encoderUrl.Replace(Const.COMMON_GOOGLE_DRIVE_ADDRESS, Const.COMMON_GOOGLE_DRIVE_REPLACER);
            encoderUrl = encoderUrl.Replace(Const.COMMON_GOOGLE_USR_BASE_URL, string.Empty);
            return encoderUrl;
        }

        /// <summary>
        /// check for remote file exists
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static bool RemoteFileExists(string url)
        {
            // Returns false without a request when offline. Otherwise it sends a REQUEST_METHOD
            // request and returns true only for status 200. Error statuses make GetResponse throw,
            // which is logged and gives false. This request is not registered for cancellation and
            // uses the default timeout.
            try
            {
                //Creating the HttpWebRequest
                if (IsConnectedToInternet())
                {
                    HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                    request.Method = Const.REQUEST_METHOD;
                    //Getting the Web Response.
                    using (var response = request.GetResponse())
                    {
                        //Returns TRUE if the Status code == 200
                        return (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        #region Files format helpers
        /// <summary>
        /// Index n is the suffix for a value divided by 1024 n times, counting up from bytes.
        /// </summary>
        public static readonly string[] FILE_SIZE_SUFFIXES = new string[] { 
            Const.B_SIZE_SYMBOL, Const.KB_SIZE_SYMBOL, Const.MB_SIZE_SYMBOL,
            Const.GB_SIZE_SYMBOL, Const.TB_SIZE_SYMBOL, Const.PB_SIZE_SYMBOL};
        /// <summary>
        /// Human readable file size formatting
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string FileSizeFormat(long bytes)
        {
            // Divides by 1024 while the next quotient rounds to at least 1, with decimal rounding
            // to even. So 512 / 1024 = 0.5 rounds to 0 and 512 stays in bytes, while 600 / 1024 =
            // 0.586 rounds to 1 and 600 bytes is shown as about 0.59 of the next unit. 1536
            // becomes 1.5 in the next unit and stops there, since 1.5 / 1024 rounds to 0. Negative
            // sizes stay in bytes.
            int counter = 0;
            Decimal number = bytes;
            while (Math.Round(number / 1024) >= 1)
            {
                number = number / 1024;
                counter++;
            }

            return string.Format(Const.FILE_SIZE_NUMBER_FORMAT, number, FILE_SIZE_SUFFIXES[counter]);
        }
        #endregion Files format helpers

        /// <summary>
        /// Format string url for specific public streaming needs. For example, third party viewing ip camera in flash player over http.
        /// </summary>
        /// <param name="cameraProperties"></param>
        /// <returns></returns>
        public static string GetRemoteViewLink(CameraProperties cameraProperties)
        {
            // Finds the first remote output whose key equals REMOTE_HTTPS_MP4_KEY, ignoring case.
            // If none exists it throws with NULL_OUTPUT_URL plus the key; otherwise the URL is
            // passed through ChangeRemoteAddress.
            string search = Const.REMOTE_HTTPS_MP4_KEY.ToLower();
            string result = null;
            foreach (var list in cameraProperties.RemoteOutputs)
            {
                if (list.Key.ToLower().Equals(search))
                {
                    result = list.Value;
                    break;
                }
            }

            if (result == null)
            {
                throw new Exception(Const.NULL_OUTPUT_URL + search);
            }

            result = ChangeRemoteAddress(result);
            return result;
        }

        /// <summary>
        /// Draw detected contours on frame and encode it as jpeg
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="contours"></param>
        /// <param name="rotateAngle"></param>
        /// <param name="isReflect"></param>
        /// <param name="resizeTo"></param>
        /// <returns></returns>
        public static byte[] CreateEventJpegBytes(System.Drawing.Bitmap bitmap, IList<Rect> contours,
            float rotateAngle, bool isReflect, Size? resizeTo = null)
        {
            // Draws each contour onto the caller's bitmap, which is changed in place, then encodes
            // JPEG bytes. Null or empty contours give null with nothing drawn. With resizeTo, the
            // frame is resized first and then rotated only when needed, which decodes and
            // re-encodes the JPEG. Without it, RotateBitmap encodes at full size, applying any
            // rotation. Errors are logged and give null.
            if (contours == null || contours.Count == 0)
            {
                return null;
            }

            try
            {
                Graphics graphics = Graphics.FromImage(bitmap);

                double drawBorderSize = 2.0;
                int intBordersize = (int)Math.Ceiling(drawBorderSize);
                foreach (var rect in contours)
                {
                    // Outer rectangle in the outer color with a 2-pixel pen; coordinates are
                    // truncated to whole pixels.
                    graphics.DrawRectangle(
                                    new System.Drawing.Pen(System.Drawing.Color.FromArgb(
                                        Const.COLOR_MOTION_DETECTED_OUTER_RECT.A,
                                        Const.COLOR_MOTION_DETECTED_OUTER_RECT.R,
                                        Const.COLOR_MOTION_DETECTED_OUTER_RECT.G,
                                        Const.COLOR_MOTION_DETECTED_OUTER_RECT.B), (float)drawBorderSize),
                                        new System.Drawing.Rectangle((int)rect.Left, (int)rect.Top, (int)rect.Width, (int)rect.Height));


                    // The inner rectangle is inset by the border width on each side and drawn only
                    // when room remains. A 100 x 50 contour at (10, 20) gets an inner one at (12,
                    // 22) sized 96 x 46, while a 4 x 4 contour gets none.
                    if (rect.Width > 2 * intBordersize && rect.Height > 2 * intBordersize)
                    {
                        graphics.DrawRectangle(
                            new System.Drawing.Pen(System.Drawing.Color.FromArgb(
                                        Const.COLOR_MOTION_DETECTED_INNER_RECT.A,
                                        Const.COLOR_MOTION_DETECTED_INNER_RECT.R,
                                        Const.COLOR_MOTION_DETECTED_INNER_RECT.G,
                                        Const.COLOR_MOTION_DETECTED_INNER_RECT.B), (float)drawBorderSize),
                                        new System.Drawing.Rectangle((int)rect.Left + intBordersize,
                                        (int)rect.Top + intBordersize, (int)rect.Width - 2 * intBordersize,
                                        (int)rect.Height - 2 * intBordersize));
                    }
                }

                // The drawing surface is released before the bitmap is converted and encoded
                // below.
                graphics.Dispose();
                byte[] bitmapBytes = null;

                if (resizeTo.HasValue)
                {
                    bitmapBytes = ResizeImage(BitmapToBitmapSource(bitmap), resizeTo.Value);

                    if (rotateAngle != 0 || isReflect)
                    {
                        bitmapBytes = RotateBytes(bitmapBytes, (int)rotateAngle, isReflect);
                    }
                }
                else
                {
                    bitmapBytes = RotateBitmap(bitmap, (int)rotateAngle, isReflect);
                }
                return bitmapBytes;

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Get info about sound devices
        /// </summary>
        /// <returns></returns>
        public static string[] GetSoundDevices()
        {
            // Reads each playback device's name into an array indexed by device id. The count is
            // taken first, so the array matches the ids queried. One structure is reused for every
            // device, and each call overwrites it.
            uint deviceCount = waveOutGetNumDevs();
            string[] strArray = new string[(int)deviceCount];
            var woc = new WAVEOUTCAPS();
            for (uint uDeviceID = 0; uDeviceID < deviceCount; ++uDeviceID)
            {
                waveOutGetDevCaps(uDeviceID, ref woc, (uint)Marshal.SizeOf(woc));
                strArray[(int)uDeviceID] = woc.szPname;
            }
            return strArray;
        }

        #region File operation api
        //http://stackoverflow.com/questions/1395205/better-way-to-check-if-a-path-is-a-file-or-a-directory

        [Flags]
        public enum FileOperationFlags : ushort
        {
            /// <summary>
            /// Do not show a dialog during the process
            /// </summary>
            FOF_SILENT = 0x0004,
            /// <summary>
            /// Do not ask the user to confirm selection
            /// </summary>
            FOF_NOCONFIRMATION = 0x0010,
            /// <summary>
            /// Delete the file to the recycle bin.  (Required flag to send a file to the bin
            /// </summary>
            FOF_ALLOWUNDO = 0x0040,
            /// <summary>
            /// Do not show the names of the files or folders that are being processed
            /// </summary>
            FOF_SIMPLEPROGRESS = 0x0100,
            /// <summary>
            /// Surpress errors, if any occur during the process.
            /// </summary>
            FOF_NOERRORUI = 0x0400,
            /// <summary>
            /// Warn if files are too big to fit in the recycle bin and will need
            /// to be deleted completely.
            /// </summary>
            FOF_WANTNUKEWARNING = 0x4000,
        }

        /// <summary>
        /// These values match the operation codes that SHFileOperation expects in its operation
        /// field.
        /// </summary>
        public enum FileOperationType : uint
        {
            /// <summary>
            /// Move the objects
            /// </summary>
            FO_MOVE = 0x0001,
            /// <summary>
            /// Copy the objects
            /// </summary>
            FO_COPY = 0x0002,
            /// <summary>
            /// Delete (or recycle) the objects
            /// </summary>
            FO_DELETE = 0x0003,
            /// <summary>
            /// Rename the object(s)
            /// </summary>
            FO_RENAME = 0x0004,
        }

        /// <summary>
        /// Managed mirror of the shell file operation structure, whose field order and sizes must
        /// match the native one. Operation is marshaled as 4 bytes, Flags is a 16-bit value, and
        /// Aborted is a 4-byte BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct FileOperationInfo
        {
            public IntPtr Hwnd;
            [MarshalAs(UnmanagedType.U4)]
            public FileOperationType Operation;
            public string From;
            public string To;
            public FileOperationFlags Flags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool Aborted;
            public IntPtr NameMappings;
            public string ProgressTitle;
        }

        public static bool Send(string path, FileOperationFlags flags)
        {
            try
            {
                var fileop = new FileOperationInfo();
                fileop.Operation = FileOperationType.FO_DELETE;
                // The shell reads From as null-separated paths ended by an empty entry, so the
                // path must be followed by at least two nulls; they are added here explicitly.
                fileop.From = path + '\0' + '\0';
                // FOF_ALLOWUNDO is always added, so deleted items go to the Recycle Bin where the
                // drive supports it.
                fileop.Flags = FileOperationFlags.FOF_ALLOWUNDO | flags;

                // Zero from SHFileOperation means success; any other code, or a thrown exception,
                // gives false.
                return SHFileOperation(ref fileop) == 0;
            }
            catch (Exception)
            {
                //Do nothing
            }

            return false;
        }

        /// <summary>
        /// Recycles without confirmation, but warns when an item is too large for the Recycle Bin
        /// and would be deleted permanently.
        /// </summary>
        public static bool Send(string path)
        {
            return Send(path, FileOperationFlags.FOF_NOCONFIRMATION
                  | FileOperationFlags.FOF_WANTNUKEWARNING);
        }

        /// <summary>
        /// Recycles with no confirmation, no error dialog and no progress dialog.
        /// </summary>
        public static bool MoveToRecycleBin(string path)
        {
            return Send(path, FileOperationFlags.FOF_NOCONFIRMATION
                  | FileOperationFlags.FOF_NOERRORUI
                  | FileOperationFlags.FOF_SILENT);
        }

        /// <summary>
        /// Makes the same call as Send but without FOF_ALLOWUNDO, so the delete is permanent.
        /// </summary>
        private static bool SilentDeleteFlags(string path, FileOperationFlags flags)
        {
            try
            {
                var fileop = new FileOperationInfo();
                fileop.Operation = FileOperationType.FO_DELETE;
                fileop.From = path + '\0' + '\0';
                fileop.Flags = flags;

                return SHFileOperation(ref fileop) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes permanently, with no confirmation, error or progress dialogs.
        /// </summary>
        public static bool DeleteCompletelySilent(string path)
        {
            return SilentDeleteFlags(path, FileOperationFlags.FOF_NOCONFIRMATION
                  | FileOperationFlags.FOF_NOERRORUI
                  | FileOperationFlags.FOF_SILENT);
        }
        #endregion
    }
}
