using System.Reflection;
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
            }
            finally
            {
                frames.Destroy();
                recorder.Destroy();
            }
        }
    }
}
