/*
 * Holds the constants the other classes share: enums for camera paths, stream modes,
 * authentication, transport, recording and cloud targets, plus fixed strings and numbers for
 * paths, config XML names, network probing, media formats and remote services. Several enums give
 * one value more than one name, so comparisons by value treat the aliases as equal, while ToString
 * of such a value may yield any of its names. The file and folder paths are computed once from the
 * user's special folders when the class is first used.
 */
using System;
using System.IO;

namespace IpCameraViewer.Tools.Static
{
    /// <summary>
    /// The program's constants: names, paths, formats, timeouts and the enums shared by the parts.
    /// Enum names that callers spell in several ways stand for one value each.
    /// </summary>
    public static class Const
    {
        #region Enums
        /// <summary>
        /// Six distinct values: UNDEFINED 0, VALID 1, INVALID 2, PASSWORD_REQUIRED 3, FOUND 4,
        /// NOT_FOUND 5; e.g. Ok, Success and VALID are equal.
        /// </summary>
        public enum PathStatus
        {
            UNDEFINED,
            VALID,
            Success = VALID,
            Ok = VALID,
            INVALID,
            Failed = INVALID,
            Incorrect = INVALID,
            PASSWORD_REQUIRED,
            NeedAuth = PASSWORD_REQUIRED,
            Denied = PASSWORD_REQUIRED,
            FOUND,
            Open = FOUND,
            NOT_FOUND,
            PortClosed = NOT_FOUND
        }

        /// <summary>
        /// Six distinct values; Main_Video_Source and FFMPEG equal RTSP (2), and
        /// Additional_Video_Source equals CustomHD (3). UNDEFINED is what CameraProperties reads
        /// when no mode is stored.
        /// </summary>
        public enum StreamMode
        {
            UNDEFINED,
            MJPEG,
            Http = MJPEG,
            RTSP,
            Main_Video_Source = RTSP,
            FFMPEG = RTSP,
            CustomHD,
            Additional_Video_Source = CustomHD,
            WebCam,
            LocalCaptureDevice = WebCam,
            ONVIF
        }

        /// <summary>
        /// Basic equals AUTH_BASIC (0), which is also the value a missing attribute reads as.
        /// </summary>
        public enum AuthorizationScheme
        {
            AUTH_BASIC,
            Basic = AUTH_BASIC,
            AUTH_DIGEST,
            NTLM,
            Explicit
        }

        /// <summary>
        /// TCP, the zero value, is what a camera without a stored protocol gets.
        /// </summary>
        public enum TransportProtocol { TCP, UDP }

        public enum QualityMode { High, Normal, Low }

        /// <summary>
        /// Continuous, the zero value, is the mode read when none is stored.
        /// </summary>
        public enum RecordingMode { Continuous, MotionDetection }

        /// <summary>
        /// None, the zero value, is the target read when none is stored.
        /// </summary>
        public enum CloudType { None, Youtube, Facebook }

        public enum LicenseEdition { None, Home, Standard, Pro, Extended }

        public enum Frames { List, AllCameras, Cameras, CameraProperties }
        #endregion Enums

        #region Application
        public const string APPLICATION_SHORT_NAME = "IpCameraViewer";
        public const string APPLICATION_TITLE = "IP Camera Viewer";
        public const string APPLICATION_CHECKER_NAME = "IP Camera Viewer Checker";
        public const string TITLE_ON_CLOSE = " - closing";
        /// <summary>
        /// GetExecutingAssembly gives the assembly holding this class, so this is that file's path.
        /// </summary>
        public static readonly string APPLICATION_LAUNCHER = System.Reflection.Assembly.GetExecutingAssembly().Location;
        public const string ApplicationLauncherParameters_cam = "-c ";
        public const char APP_PARAM_QUOTE = '"';
        public const string RENTEFEN_DESKTOP_LINK = ".lnk";
        /// <summary>
        /// Programs listed under this Windows Run key are started at logon.
        /// </summary>
        public const string REGISTRY_AUTORUN_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string CANT_START_APP = "The application can't be started.";
        public const string INTERNET_CONNECTION_REQUIRED = "No network adapters with an IPv4 address in the system.";
        public const string TEST_PHRASE = APPLICATION_SHORT_NAME;
        public static readonly string[] OLD_TESTS = new string[0];
        public const bool IS_BOT_ENABLED = true;
        /// <summary>
        /// 36 characters: the 26 capital letters and the 10 digits.
        /// </summary>
        public const string UUID_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        public const string ESCAPED_PASSWORD_SYMBOLS = "&=?";
        #endregion Application

        #region Licence limits
        public const int CAMERAS_COUNTER_FREE = 2;
        public const int CAMERAS_COUNTER_HOME = 4;
        public const int CAMERAS_COUNTER_STANDARD = 8;
        public const int CAMERAS_COUNTER_PRO = 16;
        public const int CAMERAS_COUNTER_EXTENDED = 64;
        /// <summary>
        /// Archive sizes as EditArchive's choices give them (1, 2, 5 ... 500); 0 is unlimited.
        /// </summary>
        public const int ARCHIVE_SIZE_UNLIMITED = 0;
        public const int ARCHIVE_FREE_SIZE = 1;
        #endregion Licence limits

        #region Files and folders
        /// <summary>
        /// The roaming application data folder plus IpCameraViewer; the config file and thumbnails
        /// live under it.
        /// </summary>
        public static readonly string ApplicationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APPLICATION_SHORT_NAME);
        public static readonly string ConfigFilePath = Path.Combine(ApplicationPath, "Cameras.config");
        /// <summary>
        /// Cameras.config.bak beside the config; CameraProperties.Save overwrites it after every
        /// save.
        /// </summary>
        public static readonly string ConfigBackupFilePath = ConfigFilePath + ".bak";
        public static readonly string ConfigCorruptedFilePath = ConfigFilePath + ".corrupted";
        /// <summary>
        /// Format string: {0} filled with 5 gives Thumbnails\5.jpg under ApplicationPath.
        /// </summary>
        public static readonly string ThumbNailFileMask = Path.Combine(ApplicationPath, "Thumbnails", "{0}.jpg");
        public static readonly string ScreenShotRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), APPLICATION_SHORT_NAME);
        public static readonly string VideoRecordingRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), APPLICATION_SHORT_NAME);
        public const string FOLDER_EVENTS = "Events";
        public const string FOLDER_SCREEN = "Screenshots";
        public const string FOLDER_VIDEO = "Video";
        public const char FOLDER_DIRECTORY_DIVIDER = '_';
        /// <summary>
        /// Fields run from year to second with no colons or slashes, so the text is usable in file
        /// names and sorts by time.
        /// </summary>
        public const string MEDIA_FILE_FORMAT = "yyyy-MM-dd-HH-mm-ss";
        public const string MEDIA_DATETIME_FORMAT = MEDIA_FILE_FORMAT;
        /// <summary>
        /// Colons must be escaped in TimeSpan custom formats; hh is the hours part only, so 90
        /// minutes prints 01:30:00 and whole days are not shown.
        /// </summary>
        public const string MEDIA_DURATION_TIMESPAN_FORMAT = @"hh\:mm\:ss";
        public const string RTSP_TEMP_FILE_EXTENSION = ".ts";
        public const string MJPEG_TEMP_FILE_EXTENSION = ".mjpg";
        public const string RTSP_CALM_DOWN_FILE_EXTENSION = ".avi";
        public const string RTSP_CALM_DOWN_FILE_COLOR = "#FFFFA500";
        public const string VIDEO_ARCHIVE_FILE_EXTENSION = ".mp4";
        public const string IMAGE_TEMP_FILE_EXTENSION = ".jpg";
        public static readonly string[] ALLOWED_MEDIA_EXTENSIONS = { VIDEO_ARCHIVE_FILE_EXTENSION, RTSP_CALM_DOWN_FILE_EXTENSION };
        public const double VIDEO_RECORD_MIN_DURATION = 1;
        public const string B_SIZE_SYMBOL = "B";
        public const string KB_SIZE_SYMBOL = "KB";
        public const string MB_SIZE_SYMBOL = "MB";
        public const string GB_SIZE_SYMBOL = "GB";
        public const string TB_SIZE_SYMBOL = "TB";
        public const string PB_SIZE_SYMBOL = "PB";
        /// <summary>
        /// Example: 1.5 with KB prints "1.5 KB" and 2.0 prints "2 KB"; the decimal separator
        /// follows the current culture.
        /// </summary>
        public const string FILE_SIZE_NUMBER_FORMAT = "{0:0.#} {1}";
        #endregion Files and folders

        #region Config file
        /// <summary>
        /// CameraProperties reads and writes the shape &lt;Cameras&gt;&lt;Camera Id="..."
        /// .../&gt;&lt;/Cameras&gt; with these three names.
        /// </summary>
        public const string CONFIG_ROOT_NODE = "Cameras";
        public const string CAMERA_NODE = "Camera";
        public const string NODE_ID_ATTRIBUTE = "Id";
        #endregion Config file

        #region Resources
        /// <summary>
        /// Pack URI into the IpCameraViewer assembly's Resources folder; {0} is the resource file
        /// name.
        /// </summary>
        public const string IMAGE_RESOURCE_PATH_FORMAT = "pack://application:,,,/IpCameraViewer;component/Resources/{0}";
        public const string SoundBeepPath = "pack://application:,,,/IpCameraViewer;component/Resources/beep.wav";
        public const string DemoConfig_LocalPath = "pack://application:,,,/IpCameraViewer;component/Resources/DemoCameras.config";
        public const string DemoConfig_ServerPath = "http://www.vendor.example/demo/DemoCameras.config";
        public const string VendorsFilePath = "pack://application:,,,/IpCameraViewer;component/Resources/Vendors.xml";
        #endregion Resources

        #region Network
        /// <summary>
        /// The three min/max pairs bound the private IPv4 ranges reserved for local networks.
        /// </summary>
        public const string CAMERA_A_SERIES_IP_MIN = "10.0.0.0";
        public const string CAMERA_A_SERIES_IP_MAX = "10.255.255.255";
        public const string CAMERA_B_SERIES_IP_MIN = "172.16.0.0";
        public const string CAMERA_B_SERIES_IP_MAX = "172.31.255.255";
        public const string CAMERA_C_SERIES_IP_MIN = "192.168.0.0";
        public const string CAMERA_C_SERIES_IP_MAX = "192.168.255.255";
        /// <summary>
        /// Together these run "arp -a", which prints the ARP cache: IP and MAC addresses of hosts
        /// recently reached on the local network.
        /// </summary>
        public const string WINDOWS_ARP_COMMAND = "arp";
        public const string WINDOWS_ARP_COMMAND_PARAMETER = "-a";
        public const int PORT_DEFAULT_HTTP = 80;
        public const int PORT_DEFAULT_RTSP = 554;
        public const int PORT_DEFAULT_RTMP = 1935;
        /// <summary>
        /// int.MinValue lies outside 0 to 65535, so it cannot be mistaken for a real port.
        /// </summary>
        public const int ZERO_PORT = int.MinValue;
        /// <summary>
        /// Sixteen ports.
        /// </summary>
        public static readonly int[] PORTS_TRY_SCAN = { 80, 554, 8080, 8000, 8081, 88, 81, 1935, 8554, 443, 10554, 5000, 7070, 9000, 34567, 37777 };
        public const int PORTS_ONE_TIME_SEARCH = 8;
        public const int CONNECTIONS_ONE_TIME_SEARCH = 10;
        public const int NETWORK_TASK_TIMEOUT = 10000;
        public const int SEARCH_TCP_DELAY = 1000;
        public const int COMMON_HTTP_DELAY = 5000;
        /// <summary>
        /// HEAD asks for the headers only, without a body.
        /// </summary>
        public const string REQUEST_METHOD = "HEAD";
        public const string AUTHORIZATION_HEADER_KEY = "Authorization";
        public const string BASIC_AUTHORIZATION_PREFIX = "Basic ";
        /// <summary>
        /// HTTP Basic authentication sends "Basic " followed by the Base64 of login:password, the
        /// text this format builds.
        /// </summary>
        public const string AVTECH_BASIC_AUTH_FORMAT = "{0}:{1}";
        public const string ENCODING_ASCII = "us-ascii";
        public const string CONTENT_TYPE_HEADER_KEY = "Content-Type";
        /// <summary>
        /// MJPEG over HTTP is served with this content type, each part one JPEG frame.
        /// </summary>
        public const string CONTENT_TYPE_IMAGE = "multipart/x-mixed-replace";
        public const string APP_PROTOCOL = "://";
        /// <summary>
        /// Example: login "user" and password "pass" give "://user:pass@", the scheme separator
        /// with credentials added.
        /// </summary>
        public const string APP_LOGIN_PASSWORD_FORMAT = "://{0}:{1}@";
        /// <summary>
        /// The XML-escaped form of the plain ampersand in APP_LOGIN_PASSWORD_PARAM_JPG.
        /// </summary>
        public const string APP_LOGIN_PASSWORD_PARAM = "&amp;";
        public const string APP_LOGIN_PASSWORD_PARAM_JPG = "&";
        public const string WEBCAMERA_PATH_PREFIX = "webcam://";
        /// <summary>
        /// Camera addresses: [protocol://][login[:password]@]host[:port][/path]; the group names
        /// below pick the parts.
        /// </summary>
        public static readonly string[] ValidCameraAddressRegex =
        {
            @"^(?:(?<proto>[a-zA-Z][a-zA-Z0-9+.-]*)://)?(?:(?<login>[^:@/\s]*)(?::(?<password>[^@/\s]*))?@)?(?<host>[a-zA-Z0-9](?:[a-zA-Z0-9.-]*[a-zA-Z0-9])?)(?::(?<port>\d{1,5}))?(?<path>[/?].*)?$"
        };
        public const string CAMERA_REGEX_HOST_KEY = "host";
        public const string CAMERA_REGEX_PROTOCOL_KEY = "proto";
        public const string CAMERA_REGEX_LOGIN_KEY = "login";
        public const string CAMERA_REGEX_PASSWORD_KEY = "password";
        public const string CAMERA_PATH_KEY = "path";
        public const string CAMERA_REGEX_PORT_KEY = "port";
        #endregion Network

        #region Media
        public const int CONNECTION_TRYOUT_DELAY = 10;
        public const int PIPE_WAITING_TIMEOUT = 10000;
        public const int SOUND_DEFAULT_VOLUME = 50;
        /// <summary>
        /// Milliseconds between motion checks, by the camera's viewing quality level.
        /// </summary>
        public static readonly int[] MOTION_DETECTION_CHECK_DELAY = { 1000, 700, 500, 300, 200 };
        /// <summary>
        /// Opaque red; the inner colour below is opaque yellow.
        /// </summary>
        public static readonly System.Drawing.Color COLOR_MOTION_DETECTED_OUTER_RECT = System.Drawing.Color.FromArgb(255, 255, 0, 0);
        public static readonly System.Drawing.Color COLOR_MOTION_DETECTED_INNER_RECT = System.Drawing.Color.FromArgb(255, 255, 255, 0);
        /// <summary>
        /// CameraProperties splits each point into x and y on this, and whole areas on
        /// DETECTION_AREAS_SEPARATOR.
        /// </summary>
        public const string DETECTION_AREAS_POINTS_SEPARATOR = ",";
        public const string DETECTION_AREAS_SEPARATOR_OLD = " ;";
        public const string DETECTION_AREAS_SEPARATOR = ";";
        /// <summary>
        /// Keeps at most one decimal: 2.34 prints 2.3, and 3 prints 3.
        /// </summary>
        public const string DETECTION_MIN_OBJECT_SIZE_FORMAT = "0.#";
        public const string PREFIX_GRID_SCREENSHOT_ANIMATION = "gridScreenshotAnimation";
        public const int RDP_EVENT_TIMEOUT = 5000;
        public const int IMPORT_DELAY = 3;
        #endregion Media

        #region Cloud
        /// <summary>
        /// 640 by 480 in WPF device-independent units.
        /// </summary>
        public static readonly System.Windows.Size SIZE_BOT_IMAGE = new System.Windows.Size(640, 480);
        /// <summary>
        /// Milliseconds a snapshot may take; times 1000 it is ffmpeg's -timeout in microseconds.
        /// </summary>
        public const int TIMEOUT_FFMPEG_GET_FRAME = 10000;
        public const int TIMEOUT_MOTION_DETECTED_NOTIFICATION = 60000;
        public const string REMOTE_API_COMMON_POINT_RECEIVERS = "https://api.vendor.example/receivers/{0}";
        public const string REMOTE_HTTPS_MP4_KEY = "https_mp4";
        /// <summary>
        /// The kind is appended to this message.
        /// </summary>
        public const string NULL_OUTPUT_URL = "No remote output of the kind: ";
        public const string COMMON_GOOGLE_DRIVE_ADDRESS = "https://drive.vendor.example/open?id=";
        public const string COMMON_GOOGLE_DRIVE_REPLACER = "https://drive.vendor.example/uc?id=";
        public const string COMMON_GOOGLE_USR_BASE_URL = "&usp=drive_fs";
        /// <summary>
        /// Four letters or digits, then three or four more groups of four each led by a dash, e.g.
        /// abcd-efgh-ijkl-mnop.
        /// </summary>
        public const string ValidYoutubeKeyRegex = @"^[a-zA-Z0-9]{4}(-[a-zA-Z0-9]{4}){3,4}$";
        /// <summary>
        /// Digits, then a query of numeric s_bl, s_psm, s_sc and s_sw, s_vt fixed as api-s, and a
        /// key a of letters, digits, '_' or '-', in exactly that order.
        /// </summary>
        public const string ValidFacebookKeyRegex = @"^[0-9]+\?s_bl=\d+&s_psm=\d+&s_sc=\d+&s_sw=\d+&s_vt=api-s&a=[a-zA-Z0-9_-]+$";
        #endregion Cloud
    }
}
