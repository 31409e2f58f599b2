// Stand-in for an IP camera: runs the camera server on 127.0.0.1 until Enter is pressed.
// Usage: StubCamera [port]
using System;

namespace StubCamera
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var camera = new CameraServer(args.Length > 0 ? int.Parse(args[0]) : 8080))
            {
                Console.WriteLine("Camera stand-in at " + camera.BaseUrl + " (MJPEG at " + CameraServer.MjpegPath + "); Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
