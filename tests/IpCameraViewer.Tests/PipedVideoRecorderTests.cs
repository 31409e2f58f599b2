using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using MediaStreamProcessor;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// MPEG-TS bytes written into the recorder's pipe as ffmpeg writes them, with the recording
    /// started and stopped between the writes. The rules depend on when each block is read, so
    /// these tests run alone.
    /// </summary>
    [Collection(nameof(PipedVideoRecorderTests))]
    [CollectionDefinition(nameof(PipedVideoRecorderTests), DisableParallelization = true)]
    public class PipedVideoRecorderTests
    {
        static readonly byte[] Before = Packet(1), During = Packet(2), InFlight = Packet(3), Next = Packet(4);

        /// <summary>
        /// One 188-byte transport stream packet: the sync byte, then the given value.
        /// </summary>
        static byte[] Packet(byte value)
        {
            var packet = Enumerable.Repeat(value, 188).ToArray();
            packet[0] = 0x47;
            return packet;
        }

        static byte[] Record(bool motionDetectorEnabled, bool writePreviousChunks)
        {
            string file = Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid().ToString("N") + ".ts");
            var recorder = new PipedVideoRecorder(3, 5, motionDetectorEnabled);
            var closed = new ManualResetEventSlim();
            string closedPath = null;
            recorder.VideoClosed += (sender, e) => { closedPath = (string)sender; closed.Set(); };
            recorder.StartListener();
            try
            {
                using (var pipe = new NamedPipeClientStream(".", recorder.PipeName, PipeDirection.Out))
                {
                    pipe.Connect(10000);
                    Write(pipe, Before);
                    Thread.Sleep(1500);

                    recorder.StartRecording(file, writePreviousChunks);
                    Write(pipe, During);
                    for (int i = 0; i < 100 && recorder.State != PipedVideoRecorder.PipeState.Recording; i++)
                        Thread.Sleep(100);

                    // Its read began before the stop, so it still goes to the file.
                    recorder.StopRecording();
                    Write(pipe, InFlight);
                    Thread.Sleep(1500);

                    // The first block read after the stop closes the file, together with itself.
                    Write(pipe, Next);
                    Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
                }
                Assert.Equal(file, closedPath);
                return File.ReadAllBytes(file);
            }
            finally
            {
                recorder.Destroy();
                File.Delete(file);
            }
        }

        static void Write(Stream pipe, byte[] bytes)
        {
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
        }

        [Fact]
        public void WithMotionDetectionTheFileStartsWithTheBufferedChunks()
        {
            Assert.Equal(Before.Concat(During).Concat(InFlight).Concat(Next), Record(true, true));
        }

        [Fact]
        public void WithoutMotionDetectionOnlyWhatCameDuringTheRecordingIsKept()
        {
            Assert.Equal(During.Concat(InFlight).Concat(Next), Record(false, false));
        }

        [Fact]
        public void ARecordingThatAsksForNoPreviousChunksStartsWithItsOwn()
        {
            Assert.Equal(During.Concat(InFlight).Concat(Next), Record(true, false));
        }

        [Fact]
        public void AListenerStartedTwiceThrowsToItsCaller()
        {
            var recorder = new PipedVideoRecorder(33, 5, false);
            recorder.StartListener();
            try
            {
                for (int i = 0; i < 100 && recorder.State != PipedVideoRecorder.PipeState.Waiting; i++)
                    Thread.Sleep(50);

                Assert.Throws<Exception>(() => recorder.StartListener());
            }
            finally
            {
                recorder.Destroy();
            }
        }

        /// <summary>
        /// A camera's pipes destroyed and made again, as MediaEngine does on a reconnect: destroying
        /// the camera's pipes by its id reaches the new ones.
        /// </summary>
        [Fact]
        public void DestroyingACamerasPipesReachesItsNewOnes()
        {
            Func<PipedFramesHandler> listening = () =>
            {
                var handler = new PipedFramesHandler(32);
                handler.StartListener();
                for (int i = 0; i < 100 && handler.State != PipedFramesHandler.PipeState.Waiting; i++)
                    Thread.Sleep(50);
                return handler;
            };
            new PipedVideoRecorder(32, 5, false).Destroy();
            listening().Destroy();
            var recorder = new PipedVideoRecorder(32, 5, false);
            var frames = listening();

            PipedVideoRecorder.DestroyCachedRecorder(32);
            PipedFramesHandler.DestroyCachedHandler(32);

            Assert.Equal(PipedVideoRecorder.PipeState.Destroyed, recorder.State);
            Assert.Equal(PipedFramesHandler.PipeState.Destroyed, frames.State);
        }
    }
}
