/*
 * Reads and writes camera settings in an XML config file where each camera is one Camera element
 * under a Cameras root, each setting is an attribute, and remote outputs are child elements.
 * GetInstance and GetAll load the file and build instances through FromNode, which also stores
 * each one in a static cache by Id, so GetInstance can hand back the cached object without reading
 * the file. Save loads the file again, finds or adds this camera's element, writes every property
 * into it, saves, copies the result to the backup path and caches this instance. Motion areas are
 * WPF polygons, so building and printing them is sent to their dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using IpCameraViewer.Tools.Static;
using MediaStreamProcessor;

namespace IpCameraViewer.Tools
{
    /// <summary>
    /// A camera's stored settings: one Camera node of the config file at Const.ConfigFilePath, each
    /// setting an attribute of it. The passwords are kept obfuscated for the current user.
    /// </summary>
    public class CameraProperties
    {
        /// <summary>
        /// One instance per Id, shared by every caller that gets it from GetInstance without
        /// reload; refilled whenever a node is read and replaced by Save.
        /// </summary>
        private static readonly IDictionary<long, CameraProperties> cache = new Dictionary<long, CameraProperties>();

        public long Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int OrderNum { get; set; }
        public bool IsEnabled { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public string Path { get; set; }
        public string AuxValue { get; set; }
        public string ProfileName { get; set; }
        public string AuthLogin { get; set; }
        public string AuthPassword { get; set; }
        public Const.AuthorizationScheme AuthorizationScheme { get; set; }
        public Const.StreamMode StreamMode { get; set; }
        public Const.TransportProtocol TransportProtocol { get; set; }
        public Const.PathStatus PathStatus { get; set; }
        public int AudioTracksCounter { get; set; }
        public string SoundSource { get; set; }
        public float RotateAngle { get; set; }
        public bool IsReflect { get; set; }
        public bool IsFisheye { get; set; }
        /// <summary>
        /// These initializers act as defaults: Read keeps a property's current value when its
        /// attribute is missing.
        /// </summary>
        public int ViewingQualityLevel { get; set; } = Constants.VIEWING_QUALITY_DEFAULT_LEVEL;
        public string ArchivePath { get; set; }
        public string ArchiveLogin { get; set; }
        public string ArchivePassword { get; set; }
        public int ArchiveSize { get; set; } = Const.ARCHIVE_SIZE_UNLIMITED;
        public string ScreenshotsPath { get; set; }
        public int RecordingFrameRate { get; set; } = Constants.RECORDING_FRAMERATE_DEFAULT;
        public int RecordingBitRate { get; set; } = Constants.RECORDING_BITRATE_DEFAULT;
        public Const.RecordingMode RecordingMode { get; set; }
        public int RecordingBeforeMotionDuration { get; set; } = Constants.PRERECORDED_BUFFER_SECONDS;
        public float RecordingMotionSensitivity { get; set; }
        public bool IsRecordingScheduleSet { get; set; }
        public IList<TimeRangeInWeekDay> RecordingSchedule { get; set; } = new List<TimeRangeInWeekDay>();
        public IList<Polygon> MotionAreasList { get; set; } = new List<Polygon>();
        /// <summary>
        /// The default Size, 0 by 0, stands for no stored canvas size.
        /// </summary>
        public Size MotionCanvasSize { get; set; }
        public bool IsSaveImageOnMotion { get; set; }
        public bool IsNotifyRemotlyOnMotion { get; set; }
        public Const.CloudType CloudType { get; set; }
        public string StreamToUrl { get; set; }
        public string RemoteInput { get; set; }
        public IDictionary<string, string> RemoteOutputs { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The path with the camera's login applied.
        /// </summary>
        public string PathWithAuth
        {
            // Built on every read, so changes to Path or the login show at once.
            get { return MediaUtils.ApplyUrlPassword(Path, AuthLogin, AuthPassword); }
        }

        /// <summary>
        /// The additional video source's path with the camera's login applied.
        /// </summary>
        public string AuxValue_Auth
        {
            get { return MediaUtils.ApplyUrlPassword(AuxValue, AuthLogin, AuthPassword); }
        }

        /// <summary>
        /// The camera of that id from the config file, or null when it has none. With reload
        /// false an instance read before is given again.
        /// </summary>
        public static CameraProperties GetInstance(long id, bool reload)
        {
            // With reload false the cached object comes back as is, even if the file changed
            // since; with true the file is read and the cache entry replaced.
            if (!reload && cache.ContainsKey(id))
            {
                return cache[id];
            }

            MediaUtils.ValidateConfig();
            if (!File.Exists(Const.ConfigFilePath))
            {
                return null;
            }

            // A missing file and an unknown id both give null.
            XElement node = XDocument.Load(Const.ConfigFilePath).GetElementById(id);
            return node == null ? null : FromNode(node);
        }

        /// <summary>
        /// Every camera of the config file, in their order.
        /// </summary>
        public static IList<CameraProperties> GetAll()
        {
            MediaUtils.ValidateConfig();
            if (!File.Exists(Const.ConfigFilePath))
            {
                return new List<CameraProperties>();
            }
            // OrderBy is stable, so cameras with equal OrderNum keep their file order; each camera
            // read also replaces its cache entry.
            return XDocument.Load(Const.ConfigFilePath).Element(Const.CONFIG_ROOT_NODE).Elements(Const.CAMERA_NODE)
                .Select(FromNode).OrderBy(camera => camera.OrderNum).ToList();
        }

        private static CameraProperties FromNode(XElement node)
        {
            // Only the Id is taken here; every other setting comes from Read.
            var camera = new CameraProperties { Id = (long)node.Attribute(Const.NODE_ID_ATTRIBUTE) };
            camera.Read(node);
            cache[camera.Id] = camera;
            return camera;
        }

        /// <summary>
        /// Writes the camera into its node of the config file, giving a new camera the next free
        /// id and order number, and keeps a copy of the file as its backup.
        /// </summary>
        public void Save()
        {
            MediaUtils.ValidateConfig();
            // With no file yet, a document holding just the root is started.
            XDocument config = File.Exists(Const.ConfigFilePath)
                ? XDocument.Load(Const.ConfigFilePath)
                : new XDocument(new XElement(Const.CONFIG_ROOT_NODE));
            XElement root = config.Element(Const.CONFIG_ROOT_NODE);
            var cameras = root.Elements(Const.CAMERA_NODE).ToList();

            // A non-positive Id marks a camera never saved; a positive Id missing from the file is
            // added back under that same Id.
            XElement node = Id > 0 ? config.GetElementById(Id) : null;
            if (node == null)
            {
                if (Id <= 0)
                {
                    // Example: stored ids 1, 2 and 5 give 6; an empty file gives DefaultIfEmpty's
                    // 0 plus 1, so 1.
                    Id = cameras.Select(c => (long)c.Attribute(Const.NODE_ID_ATTRIBUTE)).DefaultIfEmpty(0).Max() + 1;
                }
                // Only a negative OrderNum is replaced, not the default 0. Example: with three
                // cameras in the file a new one gets 4.
                if (OrderNum < 0)
                {
                    OrderNum = cameras.Count + 1;
                }
                node = new XElement(Const.CAMERA_NODE, new XAttribute(Const.NODE_ID_ATTRIBUTE, Id));
                root.Add(node);
            }
            Write(node);

            // The folder under application data may not exist before the first save.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Const.ConfigFilePath));
            config.Save(Const.ConfigFilePath);
            // The backup is overwritten each time, right after the file it copies is written.
            File.Copy(Const.ConfigFilePath, Const.ConfigBackupFilePath, true);
            cache[Id] = this;
        }

        private void Read(XElement node)
        {
            // Text gives null for a missing attribute, Number the given fallback, Flag false, and
            // Choice the enum's zero value (e.g. StreamMode.UNDEFINED, TransportProtocol.TCP);
            // otherwise Choice parses the stored name, which must match a member name exactly.
            string Text(string name) => (string)node.Attribute(name);
            int Number(string name, int value) => node.Attribute(name) == null ? value : (int)node.Attribute(name);
            bool Flag(string name) => node.Attribute(name) != null && (bool)node.Attribute(name);
            T Choice<T>(string name) where T : struct => node.Attribute(name) == null ? default(T) : (T)Enum.Parse(typeof(T), Text(name));

            Name = Text(nameof(Name));
            Type = Text(nameof(Type));
            // The fallback is the property's current value, which on a new instance is its
            // initializer; e.g. a node without RecordingBitRate keeps RECORDING_BITRATE_DEFAULT.
            OrderNum = Number(nameof(OrderNum), OrderNum);
            IsEnabled = Flag(nameof(IsEnabled));
            IP = Text(nameof(IP));
            Port = Number(nameof(Port), Port);
            Path = Text(nameof(Path));
            AuxValue = Text(nameof(AuxValue));
            ProfileName = Text(nameof(ProfileName));
            AuthLogin = Text(nameof(AuthLogin));
            AuthPassword = MediaUtils.Decrypt(Text(nameof(AuthPassword)));
            // Write stores the enum's name; aliases share a value, so whichever alias name gets
            // written parses back to the same value.
            AuthorizationScheme = Choice<Const.AuthorizationScheme>(nameof(AuthorizationScheme));
            StreamMode = Choice<Const.StreamMode>(nameof(StreamMode));
            TransportProtocol = Choice<Const.TransportProtocol>(nameof(TransportProtocol));
            AudioTracksCounter = Number(nameof(AudioTracksCounter), AudioTracksCounter);
            SoundSource = Text(nameof(SoundSource));
            // Stored as a whole number: Write truncates 90.7 to 90 and this reads an int.
            RotateAngle = Number(nameof(RotateAngle), 0);
            IsReflect = Flag(nameof(IsReflect));
            IsFisheye = Flag(nameof(IsFisheye));
            ViewingQualityLevel = Number(nameof(ViewingQualityLevel), ViewingQualityLevel);
            ArchivePath = Text(nameof(ArchivePath));
            ArchiveLogin = Text(nameof(ArchiveLogin));
            ArchivePassword = MediaUtils.Decrypt(Text(nameof(ArchivePassword)));
            ArchiveSize = Number(nameof(ArchiveSize), ArchiveSize);
            ScreenshotsPath = Text(nameof(ScreenshotsPath));
            RecordingFrameRate = Number(nameof(RecordingFrameRate), RecordingFrameRate);
            RecordingBitRate = Number(nameof(RecordingBitRate), RecordingBitRate);
            RecordingMode = Choice<Const.RecordingMode>(nameof(RecordingMode));
            RecordingBeforeMotionDuration = Number(nameof(RecordingBeforeMotionDuration), RecordingBeforeMotionDuration);
            RecordingMotionSensitivity = node.Attribute(nameof(RecordingMotionSensitivity)) == null ? 0 : (float)node.Attribute(nameof(RecordingMotionSensitivity));
            IsRecordingScheduleSet = Flag(nameof(IsRecordingScheduleSet));
            // A missing or empty attribute gives an empty schedule; entries split on ';' with
            // empty ones dropped.
            RecordingSchedule = (Text(nameof(RecordingSchedule)) ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(TimeRangeInWeekDay.Parse).ToList();
            string areas = Text(nameof(MotionAreasList)) ?? string.Empty;
            // Example: "0,0 10,0 10,10;20,20 30,20 30,30" gives two triangles, areas split on
            // DETECTION_AREAS_SEPARATOR, points on spaces, coordinates by ParsePoint.
            // Application.Current is null outside a WPF app, and then the polygons are built on
            // this thread.
            MotionAreasList = OnDispatcher(Application.Current?.Dispatcher, () => areas
                .Split(new[] { Const.DETECTION_AREAS_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries)
                .Select(area => new Polygon { Points = new PointCollection(area.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParsePoint)) })
                .ToList());
            // "640,480" gives 640 by 480; a missing or empty attribute gives 0 by 0.
            MotionCanvasSize = string.IsNullOrEmpty(Text(nameof(MotionCanvasSize))) ? default(Size) : ParseSize(Text(nameof(MotionCanvasSize)));
            IsSaveImageOnMotion = Flag(nameof(IsSaveImageOnMotion));
            IsNotifyRemotlyOnMotion = Flag(nameof(IsNotifyRemotlyOnMotion));
            CloudType = Choice<Const.CloudType>(nameof(CloudType));
            StreamToUrl = Text(nameof(StreamToUrl));
            RemoteInput = Text(nameof(RemoteInput));
            // One child element per entry, with Key and Value attributes; two children with the
            // same Key make ToDictionary throw.
            RemoteOutputs = node.Elements(nameof(RemoteOutputs)).ToDictionary(e => (string)e.Attribute("Key"), e => (string)e.Attribute("Value"));
        }

        private void Write(XElement node)
        {
            // SetAttributeValue with null removes the attribute, so a null text property is stored
            // as absent and reads back as null.
            node.SetAttributeValue(nameof(Name), Name);
            node.SetAttributeValue(nameof(Type), Type);
            node.SetAttributeValue(nameof(OrderNum), OrderNum);
            // Booleans are written as "true" or "false", which Flag reads back.
            node.SetAttributeValue(nameof(IsEnabled), IsEnabled);
            node.SetAttributeValue(nameof(IP), IP);
            node.SetAttributeValue(nameof(Port), Port);
            node.SetAttributeValue(nameof(Path), Path);
            node.SetAttributeValue(nameof(AuxValue), AuxValue);
            node.SetAttributeValue(nameof(ProfileName), ProfileName);
            node.SetAttributeValue(nameof(AuthLogin), AuthLogin);
            node.SetAttributeValue(nameof(AuthPassword), MediaUtils.Obfuscate(AuthPassword));
            node.SetAttributeValue(nameof(AuthorizationScheme), AuthorizationScheme);
            node.SetAttributeValue(nameof(StreamMode), StreamMode);
            node.SetAttributeValue(nameof(TransportProtocol), TransportProtocol);
            node.SetAttributeValue(nameof(AudioTracksCounter), AudioTracksCounter);
            node.SetAttributeValue(nameof(SoundSource), SoundSource);
            node.SetAttributeValue(nameof(RotateAngle), (int)RotateAngle);
            node.SetAttributeValue(nameof(IsReflect), IsReflect);
            node.SetAttributeValue(nameof(IsFisheye), IsFisheye);
            node.SetAttributeValue(nameof(ViewingQualityLevel), ViewingQualityLevel);
            node.SetAttributeValue(nameof(ArchivePath), ArchivePath);
            node.SetAttributeValue(nameof(ArchiveLogin), ArchiveLogin);
            node.SetAttributeValue(nameof(ArchivePassword), MediaUtils.Obfuscate(ArchivePassword));
            node.SetAttributeValue(nameof(ArchiveSize), ArchiveSize);
            node.SetAttributeValue(nameof(ScreenshotsPath), ScreenshotsPath);
            node.SetAttributeValue(nameof(RecordingFrameRate), RecordingFrameRate);
            node.SetAttributeValue(nameof(RecordingBitRate), RecordingBitRate);
            node.SetAttributeValue(nameof(RecordingMode), RecordingMode);
            node.SetAttributeValue(nameof(RecordingBeforeMotionDuration), RecordingBeforeMotionDuration);
            node.SetAttributeValue(nameof(RecordingMotionSensitivity), RecordingMotionSensitivity);
            node.SetAttributeValue(nameof(IsRecordingScheduleSet), IsRecordingScheduleSet);
            node.SetAttributeValue(nameof(RecordingSchedule), RecordingSchedule.ToCustomString());
            // Printed on the thread of the first polygon's dispatcher; an empty list has none, so
            // it runs here.
            node.SetAttributeValue(nameof(MotionAreasList), OnDispatcher(MotionAreasList.FirstOrDefault()?.Dispatcher, () => MotionAreasList.ToCustomString()));
            node.SetAttributeValue(nameof(MotionCanvasSize), MotionCanvasSize.ToCustomString());
            node.SetAttributeValue(nameof(IsSaveImageOnMotion), IsSaveImageOnMotion);
            node.SetAttributeValue(nameof(IsNotifyRemotlyOnMotion), IsNotifyRemotlyOnMotion);
            node.SetAttributeValue(nameof(CloudType), CloudType);
            node.SetAttributeValue(nameof(StreamToUrl), StreamToUrl);
            node.SetAttributeValue(nameof(RemoteInput), RemoteInput);
            // Old entries go first so the saved children match the dictionary, removed keys
            // included.
            node.Elements(nameof(RemoteOutputs)).Remove();
            foreach (var output in RemoteOutputs)
            {
                node.Add(new XElement(nameof(RemoteOutputs), new XAttribute("Key", output.Key), new XAttribute("Value", output.Value)));
            }
        }

        /// <summary>
        /// The motion areas are WPF polygons, which only the thread of their dispatcher may build
        /// or read: the work runs there, or here when there is none.
        /// </summary>
        private static T OnDispatcher<T>(Dispatcher dispatcher, Func<T> work)
        {
            // CheckAccess is true on the dispatcher's own thread; from any other thread Invoke
            // blocks until the work has run there.
            return dispatcher == null || dispatcher.CheckAccess() ? work() : dispatcher.Invoke(work);
        }

        private static Point ParsePoint(string text)
        {
            // Only the first two parts are read: "1.5,2" gives (1.5, 2). Invariant culture keeps
            // the dot as decimal separator whatever the user's locale.
            string[] xy = text.Split(new[] { Const.DETECTION_AREAS_POINTS_SEPARATOR }, StringSplitOptions.None);
            return new Point(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture));
        }

        private static Size ParseSize(string text)
        {
            // A size is stored like a point, width then height.
            Point size = ParsePoint(text);
            return new Size(size.X, size.Y);
        }
    }
}
