using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FFmpegProcessor;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// Media files made with Debian's ffmpeg, probed through the ffprobe link the build puts in FFmpeg/.
    /// </summary>
    public class FFprobeCheckerTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "ffprobe-" + Guid.NewGuid().ToString("N"));

        public FFprobeCheckerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        string MakeMedia(string name, string inputs)
        {
            string path = Path.Combine(_folder, name);
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v quiet -y " + inputs + " -t 2 \"" + path + "\"") { UseShellExecute = false }))
            {
                ffmpeg.WaitForExit();
                Assert.Equal(0, ffmpeg.ExitCode);
            }
            return path;
        }

        [Fact]
        public void FindsVideoAndSound()
        {
            string withSound = MakeMedia("sound.mp4", "-f lavfi -i testsrc=size=160x120:rate=10 -f lavfi -i sine");
            string videoOnly = MakeMedia("video.mp4", "-f lavfi -i testsrc=size=160x120:rate=10");
            string notMedia = Path.Combine(_folder, "notes.txt");
            File.WriteAllText(notMedia, "not a video");

            Assert.Equal(FFprobeChecker.RTSP_VIDEO_SOUND, new FFprobeChecker().CheckMediaExists(withSound));
            Assert.Equal(FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND, new FFprobeChecker().CheckMediaExists(videoOnly));
            Assert.Equal(FFprobeChecker.RTSP_NO_VIDEO, new FFprobeChecker().CheckMediaExists(notMedia));

            // A second path asked of the same checker is probed, not answered from the first.
            var checker = new FFprobeChecker();
            checker.CheckMediaExists(withSound);
            Assert.Equal(FFprobeChecker.RTSP_VIDEO_WITHOUT_SOUND, checker.CheckMediaExists(videoOnly));
        }

        /// <summary>
        /// Reads what the peer sends until it closes the connection; a peer still there after five
        /// silent seconds fails the read.
        /// </summary>
        internal static void ReadUntilClosed(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 5000;
            var buffer = new byte[4096];
            while (stream.Read(buffer, 0, buffer.Length) > 0) { }
        }

        /// <summary>
        /// A camera that takes the connection and never answers: once the wait is over, ffprobe is
        /// ended and the connection with it.
        /// </summary>
        [Fact]
        public void ProbeThatOutlivesTheWaitIsEnded()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Task<TcpClient> accepted = listener.AcceptTcpClientAsync();

                Assert.Null(new FFprobeChecker().GetFFprobeResult("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/video.mjpg"));

                using (TcpClient probe = accepted.Result)
                {
                    ReadUntilClosed(probe);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void GetVideoInfoGivesTheDuration()
        {
            string video = MakeMedia("video.mp4", "-f lavfi -i testsrc=size=160x120:rate=10");

            StreamInfo info = new FFprobeChecker().GetVideoInfo(video);

            Assert.Equal("video", info.CodecType);
            Assert.Equal(160, info.Width);
            Assert.Equal(2.0, info.Duration.TotalSeconds, 1);
        }
    }
}
