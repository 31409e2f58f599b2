using System;
using System.Diagnostics;
using System.IO;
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
