using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Text.RegularExpressions;
using FFmpegProcessor;
using MediaStreamProcessor;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// The ffmpeg command that the decoder builds for a camera, as MediaEngine sets it up.
    /// </summary>
    public class RtspDecoderCommandTests
    {
        [Fact]
        public void ViewingFrameRateAndWidthMakeOneVideoFilter()
        {
            const string path = "rtsp://127.0.0.1:8554/quality";
            MediaStreamDecoder decoder = RtspDecoder.GetInstance(21, path, null);
            // Level 3: 20 frames a second at most, 1280 pixels wide at most.
            decoder.SetQualityParams(25, 2000, 3);
            var frames = new PipedFramesHandler(21);
            var recorder = new PipedVideoRecorder(21, 5, false);
            decoder.SetPipes(frames, null, recorder);
            try
            {
                string command = (string)typeof(RtspDecoder).GetMethod("CreateConnectionString", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(decoder, new object[] { path });

                // ffmpeg keeps only the last video filter option of the pipes' output.
                string pipesOutput = command.Substring(0, command.IndexOf(" -f tee"));
                MatchCollection filters = Regex.Matches(pipesOutput, "-(vf|filter:v) (\"[^\"]*\"|\\S+)");
                Assert.Single(filters);
                Assert.Contains("fps=20", filters[0].Value);
                Assert.Contains("scale='min(1280, iw)'", filters[0].Value);

                // The default level is the row of the viewing defaults.
                decoder.SetQualityParams(25, 2000, Constants.VIEWING_QUALITY_DEFAULT_LEVEL);
                Assert.Equal(Constants.VIEWING_DEFAULT_FPS, decoder.ViewingFps);
                Assert.Equal(Constants.VIEWING_DEFAULT_QSCALE, decoder.ViewingQscale);
            }
            finally
            {
                frames.Destroy();
                recorder.Destroy();
            }
        }
    
        /// <summary>
        /// A camera that refuses the connection: ffmpeg ends, and the decoder reports the
        /// connection lost. ParseStream's start of ffmpeg, without its health timer (WPF).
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
            var frames = new PipedFramesHandler(22);
            var recorder = new PipedVideoRecorder(22, 5, false);
            frames.StartListener();
            recorder.StartListener();
            for (int i = 0; i < 100 && frames.State != PipedFramesHandler.PipeState.Waiting; i++)
                Thread.Sleep(50);
            decoder.SetPipes(frames, null, recorder);
            var lost = new ManualResetEventSlim();
            string message = null;
            decoder.Error += (sender, e) => { message = e.GetException().Message; lost.Set(); };

            typeof(MediaStreamDecoder).GetMethod("runExternalFFmpeg", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(decoder, new object[] { path });

            Assert.True(lost.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("Connection lost", message);
        }
    }
}
