/*
 * Drives the decoder's private stderr handler with real ffmpeg output and checks the state it
 * leaves. ReadFFmpegErrors binds that handler to a given decoder and runs ffmpeg with stderr
 * redirected into a StdStreamReader. It stops once the process has exited and either the condition
 * holds or five seconds pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using FFmpegProcessor;
using MediaStreamProcessor;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// The decoder's rules on ffmpeg's stderr: real ffmpeg messages read through a StdStreamReader
    /// and handed to the decoder's handler as it subscribes it. The restart that a rule asks for
    /// needs the WPF application and the \\.\pipe\ pipeline, so it is not reached here.
    /// </summary>
    public class DecoderStderrRulesTests
    {
        static void ReadFFmpegErrors(MediaStreamDecoder decoder, string arguments, Func<bool> done)
        {
            // Found by name through reflection. If the handler is renamed, GetMethod gives null
            // and CreateDelegate throws, so the tests fail at setup.
            MethodInfo handler = typeof(MediaStreamDecoder).GetMethod("_process_DataReceivedEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            var reader = new StdStreamReader();
            reader.DataReceivedEvent += (EventHandler<DataReceived>)Delegate.CreateDelegate(typeof(EventHandler<DataReceived>), decoder, handler);
            using (var ffmpeg = Process.Start(new ProcessStartInfo(Constants.FFMPEG_CONNECTOR_PATH, "-nostdin -v error " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            }))
            {
                reader.StartReader(ffmpeg.StandardError.BaseStream, ffmpeg);
                ffmpeg.WaitForExit();
                // Lines may still be on their way after ffmpeg exits, so the condition is polled
                // up to 100 times at 50 ms.
                for (int i = 0; i < 100 && !done(); i++)
                    Thread.Sleep(50);
                reader.Close();
            }
        }

        [Fact]
        public void InvalidInputTurnsTheDecoderToUdpOnly()
        {
            string notMedia = Path.Combine(Path.GetTempPath(), "decoder-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(notMedia, "not a video");
            try
            {
                MediaStreamDecoder decoder = RtspDecoder.GetInstance(11, "rtsp://127.0.0.1:8554/invalid", null);
                // Set first so the test can see the rule clear it.
                decoder.IsStreamActive = true;

                ReadFFmpegErrors(decoder, "-i \"" + notMedia + "\" -f null -", () => decoder.IsUdpOnlyTransport);

                Assert.True(decoder.IsUdpOnlyTransport);
                Assert.False(decoder.IsStreamActive);
            }
            finally
            {
                File.Delete(notMedia);
            }
        }

        [Fact]
        public void NoSoundStreamTurnsTheSoundOff()
        {
            MediaStreamDecoder decoder = RtspDecoder.GetInstance(12, "rtsp://127.0.0.1:8554/nosound", null, isSoundEnabled: true);

            // The test source has video only, so asking for an audio stream with -map a makes
            // ffmpeg report that no stream matches.
            ReadFFmpegErrors(decoder, "-f lavfi -i testsrc=duration=1 -map a -f null -", () => decoder.IsSoundCheckedByFFmpeg);

            Assert.False(decoder.IsSoundEnabled);
            Assert.True(decoder.IsSoundCheckedByFFmpeg);
            Assert.False(decoder.IsUdpOnlyTransport);
        }
    }
}
