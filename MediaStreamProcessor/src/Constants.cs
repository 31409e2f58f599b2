/*
 * Holds the shared settings of the stream processor: buffer and frame size limits, marker byte
 * sequences, locations of the two ffmpeg executables, ffmpeg argument templates filled by
 * string.Format, default quality values and a table of viewing quality levels. Most entries are
 * mutable static fields rather than const, so a value computed from another field at type
 * initialization keeps the value it got then.
 */
using System.Windows;


namespace MediaStreamProcessor
{
    public class Constants
    {
        /// <summary>
        /// Code page 850 text encoding, which MediaStreamDecoder applies to the ffmpeg connector's
        /// redirected standard output.
        /// </summary>
        public static readonly System.Text.Encoding COMMAND_LINE_ENCODING = System.Text.Encoding.GetEncoding(850);

        public const int MJPEG_CHUNK_SIZE = 200 * 1024;
        public const int MAX_MJPEG_FRAME_SIZE = 3 * 1024 * 1024;
        public const int MAX_BMP_FRAME_SIZE = 8847360;
        public const int FFMPEG_RECONNECT_TIMEOUT = 5000;
        public const int FFMPEG_MJPEG_LOW_QUALITY_FRAMERATE = 2;
        public const int FFMPEG_MJPEG_DUBLICATE_FRAMERATE = 1;
        public const int PRERECORDED_BUFFER_SECONDS = 2;
        public const int VIEWING_QUALITY_DEFAULT_LEVEL = 2;
        public const int FRAME_SHOWN_MINIMUM_DELAY = 30;


        /// <summary>
        /// Two-byte JPEG start-of-image and end-of-image markers.
        /// </summary>
        public static readonly byte[] JPEG_HEADER = new byte[] {0xff, 0xd8};
        public static readonly byte[] JPEG_EOI = new byte[] {0xff, 0xd9};
        public static readonly byte[] BMP_HEADER = new byte[] {66, 77};
        public static readonly byte[] BMP_EOI = new byte[] {45, 45, 102, 102, 109, 112, 101, 103};

        public static int DEFAULT_NET_CONNECTION_TIMEOUT = 20 * 1000;
        public static string FFMPEG_ENCODER_NAME = "ffmpeg-anycam-encoding";
        /// <summary>
        /// Computed once when the type initializes, so assigning a new FFMPEG_ENCODER_NAME later
        /// does not change this path; the same holds for FFMPEG_CONNECTOR_PATH, which
        /// runExternalFFmpeg starts as the connector process.
        /// </summary>
        public static string FFMPEG_ENCODER_PATH = "FFmpeg/" + FFMPEG_ENCODER_NAME + ".exe";
        public static string FFMPEG_CONNECTOR_NAME = "ffmpeg-anycam";
        public static string FFMPEG_CONNECTOR_PATH = "FFmpeg/" + FFMPEG_CONNECTOR_NAME + ".exe";

        /// <summary>
        /// Template for string.Format: {0} input file, {1} video filter chain, {2} video qscale,
        /// {3} target and maximum bitrate in kbit/s (used twice), {4} rate-control buffer size in
        /// kbit, {5} output frame rate, {6} output file; -n makes ffmpeg refuse to overwrite an
        /// existing output.
        /// </summary>
        public static string FFMPEG_CONVERT_VIDEO_OPTIONS = " -loglevel quiet -nostdin -hwaccel none -i \"{0}\"" +
                                                            " -vf \"{1}\"" +
                                                            " -c:v h264" +
                                                            " -pix_fmt yuv420p" +
                                                            " -qscale:v {2}" +
                                                            " -codec:a libmp3lame -ar 44100 -q:a 2" +
                                                            " -copyts -start_at_zero" +
                                                            " -preset veryfast" +
                                                            " -tune fastdecode" +
                                                            " -threads 1" +
                                                            " -b:v {3}k" +
                                                            " -maxrate {3}k -bufsize {4}k" +
                                                            " -r {5}" +
                                                            " -vsync vfr" +
                                                            " -f mp4 -copyinkf -n \"{6}\"";

        /// <summary>
        /// Takes {0} as input and {1} as output and re-encodes video as MPEG-4 at -q:v 0 with MP3
        /// audio; the MJPEG variant below has no audio options and forces yuv420p instead.
        /// </summary>
        public static string FFMPEG_COPY_H264_SOURCE_VIDEO_OPTIONS = " -nostdin -hwaccel none -i \"{0}\"" +
                                                                     " -codec:v mpeg4 -q:v 0" +
                                                                     " -codec:a libmp3lame -ar 44100 -q:a 2" +
                                                                     " -copyts -start_at_zero" +
                                                                     " -threads 1 \"{1}\"";
        public static string FFMPEG_COPY_MJPEG_SOURCE_VIDEO_OPTIONS = " -nostdin -hwaccel none -i \"{0}\"" +
                                                                      " -codec:v mpeg4 -q:v 0" +
                                                                      " -pix_fmt yuv420p" +
                                                                      " -copyts -start_at_zero" +
                                                                      " -threads 1 \"{1}\" ";


        public static int VIEWING_DEFAULT_QSCALE = 14;
        public static int VIEWING_DEFAULT_FPS = 14;
        public static Size VIEWING_DEFAULT_RESOLUTION = new Size(1024, 768);
        public static int PLAYING_AUDIO_DEFAULT_QSCALE = 4;
        public static int RECORDING_BITRATE_DEFAULT = 1500;
        public static int RECORDING_BITRATE_HIGH = 3000;
        public static int RECORDING_BITRATE_LOW = 100;
        public static int RECORDING_FRAMERATE_DEFAULT = 20;
        public static int RECORDING_FRAMERATE_HIGH = 30;
        public static int RECORDING_FRAMERATE_LOW = 4;

        /// <summary>
        /// One row per viewing quality level, read by MediaStreamDecoder.SetQualityParams as video
        /// qscale, frames per second, output size and audio qscale, in that column order; the boxed
        /// values must keep exactly the types int, int, System.Windows.Size, int or the casts there
        /// throw. Row 2 reads the VIEWING_DEFAULT_* and PLAYING_AUDIO_DEFAULT_QSCALE fields, which
        /// works because they are declared above: static initializers run in text order, so moving
        /// this table before them would store 0 and an empty Size.
        /// </summary>
        public static object[,] VIEWING_QUALITY_PARAMS =
        {
            {20, 2, new Size(480, 320), 9},//level 0
            {17, 5, new Size(768, 576), 7},//level 1
            {VIEWING_DEFAULT_QSCALE, VIEWING_DEFAULT_FPS, VIEWING_DEFAULT_RESOLUTION, PLAYING_AUDIO_DEFAULT_QSCALE},//level 2
            {3, 20, new Size(1280, 1024), 5},//level 3
            {0, 30, new Size(1920, 1080), 1},//level 4
        };


        /// <summary>
        /// Milliseconds after the last frame handed to FrameReady at which the decoder's health
        /// timer reports the connection as lost; 40000 means 40 s without a shown frame.
        /// </summary>
        public static int FFMPEG_IDLE_TIMEOUT = 40000;

        /// <summary>
        /// Paths starting with this prefix are kept whole by MediaStreamDecoder.GetCacheKey instead
        /// of being parsed as a Uri.
        /// </summary>
        public static string WEBCAMERA_PATH_PREFIX = "webcam://";

        /// <summary>
        /// Names of the camera scheduler's Quartz jobs, triggers and groups, and the keys of the
        /// job data that JobExecutor reads.
        /// </summary>
        public const string SchedulerJobGroupName = "CameraRecordingGroup_";
        public const string SchedulerStartJobName = "StartRecordingJob_";
        public const string SchedulerEndJobName = "EndRecordingJob_";
        public const string SchedulerJobTriggerPrefixName = "RecordingTrigger_";
        public const string SchedulerJobParamSchedulerInstanceName = "SchedulerInstance";
        public const string SchedulerJobParamMethodStartOrStopName = "StartOrStopMethod";
    }
}
