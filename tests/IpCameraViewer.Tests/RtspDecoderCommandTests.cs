using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using FFmpegProcessor;
using MediaStreamProcessor;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// The decoders' ffmpeg command and process, as MediaEngine sets them up.
    /// </summary>
    public class RtspDecoderCommandTests
    {
        /// <summary>
        /// The video filter options of the command's output to the pipes, where ffmpeg keeps only
        /// the last one.
        /// </summary>
        static MatchCollection PipesOutputFilters(MediaStreamDecoder decoder, long cameraId, string path)
        {
            var frames = new PipedFramesHandler(cameraId);
            var recorder = new PipedVideoRecorder(cameraId, 5, false);
            decoder.SetPipes(frames, null, recorder);
            try
            {
                string command = (string)decoder.GetType().GetMethod("CreateConnectionString", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(decoder, new object[] { path });
                return Regex.Matches(command.Substring(0, command.IndexOf(" -f tee")), "-(vf|filter:v) (\"[^\"]*\"|\\S+)");
            }
            finally
            {
                frames.Destroy();
                recorder.Destroy();
            }
        }

        static void StartFFmpeg(MediaStreamDecoder decoder, long cameraId, string path)
        {
            var frames = new PipedFramesHandler(cameraId);
            var recorder = new PipedVideoRecorder(cameraId, 5, false);
            frames.StartListener();
            recorder.StartListener();
            for (int i = 0; i < 100 && frames.State != PipedFramesHandler.PipeState.Waiting; i++)
                Thread.Sleep(50);
            decoder.SetPipes(frames, null, recorder);
            // ParseStream's start of ffmpeg, without its health timer (WPF).
            typeof(MediaStreamDecoder).GetMethod("runExternalFFmpeg", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(decoder, new object[] { path });
        }

        [Fact]
        public void ViewingFrameRateJoinsTheScaleOrFisheyeFilter()
        {
            const string path = "rtsp://127.0.0.1:8554/quality";
            MediaStreamDecoder decoder = RtspDecoder.GetInstance(21, path, null);
            // Level 3: 20 frames a second at most, 1280 pixels wide at most.
            decoder.SetQualityParams(25, 2000, 3);

            MatchCollection filters = PipesOutputFilters(decoder, 21, path);
            Assert.Single(filters);
            Assert.Contains("fps=20", filters[0].Value);
            Assert.Contains("scale='min(1280, iw)'", filters[0].Value);

            MediaStreamDecoder webcam = WebcamDecoder.GetInstance(23, "webcam://Camera", false, null, true, true);
            webcam.SetQualityParams(25, 2000, 3);
            filters = PipesOutputFilters(webcam, 23, "Camera");
            Assert.Single(filters);
            Assert.Contains("fps=20", filters[0].Value);
            Assert.Contains("v360=", filters[0].Value);

            // The default level is the row of the viewing defaults.
            decoder.SetQualityParams(25, 2000, Constants.VIEWING_QUALITY_DEFAULT_LEVEL);
            Assert.Equal(Constants.VIEWING_DEFAULT_FPS, decoder.ViewingFps);
            Assert.Equal(Constants.VIEWING_DEFAULT_QSCALE, decoder.ViewingQscale);
        }

        /// <summary>
        /// A camera that refuses the connection: ffmpeg ends, and the decoder reports the
        /// connection lost.
        /// </summary>
        [Fact]
        public void FFmpegThatEndsIsReportedAsConnectionLost()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            string path = "rtsp://127.0.0.1:" + port + "/lost";
            MediaStreamDecoder decoder = RtspDecoder.GetInstance(22, path, null);
            var lost = new ManualResetEventSlim();
            string message = null;
            decoder.Error += (sender, e) => { message = e.GetException().Message; lost.Set(); };

            StartFFmpeg(decoder, 22, path);

            Assert.True(lost.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("Connection lost", message);
        }

        /// <summary>
        /// A camera that takes the connection and never answers: stopping the decoding ends ffmpeg,
        /// and the connection with it.
        /// </summary>
        [Fact]
        public void StoppedDecodingEndsFFmpeg()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                string path = "rtsp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/silent";
                MediaStreamDecoder decoder = RtspDecoder.GetInstance(24, path, null);
                StartFFmpeg(decoder, 24, path);

                using (TcpClient ffmpeg = listener.AcceptTcpClient())
                {
                    decoder.DestroyStreamDecoding("test");

                    FFprobeCheckerTests.ReadUntilClosed(ffmpeg);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
