using System.Net.Sockets;
using MediaStreamProcessor;
using MJPEGProcessor;
using StubCamera;
using Xunit;

namespace IpCameraViewer.Tests
{
    public class MjpegStreamTests
    {
        [Fact]
        public void CheckStreamFindsJpegFramesOnlyInTheCamerasStream()
        {
            using (var camera = new CameraServer())
            {
                Assert.True(MjpegDecoder.CheckStream(camera.BaseUrl + CameraServer.MjpegPath, null, null, false));
                // The root page is not an MJPEG stream, even with credentials.
                Assert.False(MjpegDecoder.CheckStream(camera.BaseUrl + "/", "admin", "secret", true));
            }
        }

        [Fact]
        public void TheStreamsContentTypePassesTheMjpegCheckOfAPath()
        {
            // MediaUtils.RemoteUrlExists answers NotFound for a type without CONTENT_TYPE_IMAGE.
            using (var camera = new CameraServer())
            using (var response = System.Net.WebRequest.Create(camera.BaseUrl + CameraServer.MjpegPath).GetResponse())
            {
                Assert.Contains(IpCameraViewer.Tools.Static.Const.CONTENT_TYPE_IMAGE, response.Headers["Content-Type"]);
            }
        }

        [Fact]
        public void CheckStreamIsFalseOnAClosedPort()
        {
            // The port is taken and freed at once, so nothing listens on it when CheckStream
            // connects.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.False(MjpegDecoder.CheckStream("http://127.0.0.1:" + port + "/video.mjpg", null, null, false));
        }

        [Fact]
        public void FindGivesTheFirstIndexOfThePattern()
        {
            byte[] pattern = Constants.JPEG_HEADER;

            Assert.Equal(0, Utils.Find(new byte[] { 0xff, 0xd8, 1, 2 }, pattern));
            // Index 1 holds 0xff followed by 2, so the first full match starts at 3. The later
            // match at 5 is not reported.
            Assert.Equal(3, Utils.Find(new byte[] { 1, 0xff, 2, 0xff, 0xd8, 0xff, 0xd8 }, pattern));
            Assert.Equal(-1, Utils.Find(new byte[] { 0xd8, 0xff, 1, 0xff }, pattern));
        }
    }
}
