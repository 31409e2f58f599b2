/*
 * Runs the encoding and copying utilities on a short recording that is made fresh for each test.
 * The constructor calls the system ffmpeg to write a two-second MPEG-TS file with test-pattern
 * video and a sine tone, so both outputs can be probed for video and sound. Dispose removes the
 * whole folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FFmpegProcessor;
using MediaStreamProcessor;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// A finished recording (MPEG-TS, as the recorder writes it) turned into archive files by the
    /// encoding ffmpeg program, as MediaEngine.ProcessVideoFile_InTempFolder asks it to.
    /// </summary>
    public class ArchiveVideoTests : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder for each instance. xUnit builds the class anew for each test, so
        /// tests never share files.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "archive-" + Guid.NewGuid().ToString("N"));
        readonly string _recording;

        public ArchiveVideoTests()
        {
            Directory.CreateDirectory(_folder);
            _recording = Path.Combine(_folder, "5_2026-12-13-10-00-00.ts");
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v quiet -f lavfi -i testsrc=size=320x240:rate=10 -f lavfi -i sine -t 2 -c:v mpeg2video -c:a mp2 -f mpegts \"" + _recording + "\"") { UseShellExecute = false }))
                ffmpeg.WaitForExit();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void EncodingMakesTheArchiveFileThenMarksTheRecordingClosed()
        {
            string archive = Path.Combine(_folder, "2026-12-13-10-00-00.mp4");

            Utils.EncodeVideo(_recording, archive, Constants.RECORDING_BITRATE_DEFAULT, Constants.RECORDING_FRAMERATE_DEFAULT, "scale=iw:ih", 5);

            // Polls up to 300 times at 100 ms, about 30 s, for the marker file next to the
            // recording. If it never appears, ReadAllText throws and the test fails.
            for (int i = 0; i < 300 && !File.Exists(_recording + ".txt"); i++)
                Thread.Sleep(100);
            Assert.Equal("0", File.ReadAllText(_recording + ".txt"));
            Assert.Equal(FFprobeChecker.RTSP_VIDEO_SOUND, new FFprobeChecker().CheckMediaExists(archive));
        }

        [Fact]
        public void TheRecordingIsCopiedAsItCame()
        {
            string copy = Path.Combine(_folder, "2026-12-13-10-00-00.avi");

            Utils.CopyVideo(_recording, copy);

            Assert.Equal(FFprobeChecker.RTSP_VIDEO_SOUND, new FFprobeChecker().CheckMediaExists(copy));
            Assert.False(File.Exists(_recording + ".txt"));
        }
    }
}
