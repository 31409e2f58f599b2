// Stand-in for an IP camera's HTTP side, on 127.0.0.1 only: an MJPEG stream of drawn frames at
// MjpegPath, its ONVIF service (OnvifService.cs) and a plain page at "/".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StubCamera
{
    public partial class CameraServer : IDisposable
    {
        public const string MjpegPath = "/video.mjpg";
        const string Boundary = "frame";

        readonly TcpListener _listener;
        volatile bool _stopped;
        int _frameNumber;

        /// <summary>
        /// Starts serving at once; port 0 takes a free one.
        /// </summary>
        public CameraServer(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public string BaseUrl => "http://127.0.0.1:" + Port;

        void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    Request request = Request.Read(stream);
                    if (request == null)
                        return;
                    if (request.Path == MjpegPath)
                        StreamMjpeg(stream);
                    else if (!ServeOnvif(request, stream))
                        Respond(stream, "200 OK", "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<html><body>Camera</body></html>"));
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        void StreamMjpeg(Stream stream)
        {
            WriteAscii(stream, "HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace;boundary=" + Boundary + "\r\nConnection: close\r\n\r\n");
            while (!_stopped)
            {
                byte[] jpeg = DrawFrame(Interlocked.Increment(ref _frameNumber));
                WriteAscii(stream, "--" + Boundary + "\r\nContent-Type: image/jpeg\r\nContent-Length: " + jpeg.Length + "\r\n\r\n");
                stream.Write(jpeg, 0, jpeg.Length);
                WriteAscii(stream, "\r\n");
                Thread.Sleep(100);
            }
        }

        static byte[] DrawFrame(int number)
        {
            using (var bitmap = new Bitmap(320, 240))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var output = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(number * 5 % 256, 64, 128));
                graphics.FillRectangle(Brushes.White, number * 4 % 280, 100, 40, 40);
                bitmap.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }

        static void Respond(Stream stream, string status, string contentType, byte[] body)
        {
            WriteAscii(stream, "HTTP/1.1 " + status + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(body, 0, body.Length);
        }

        static void WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }

        /// <summary>
        /// An HTTP request: its method, path, headers and body.
        /// </summary>
        class Request
        {
            public string Method;
            public string Path;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];

            public static Request Read(Stream stream)
            {
                string line = ReadLine(stream);
                if (string.IsNullOrEmpty(line))
                    return null;
                string[] parts = line.Split(' ');
                var request = new Request { Method = parts[0], Path = parts[1] };
                while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                if (request.Headers.TryGetValue("Content-Length", out string length))
                {
                    request.Body = new byte[int.Parse(length)];
                    for (int read = 0, count; read < request.Body.Length; read += count)
                        if ((count = stream.Read(request.Body, read, request.Body.Length - read)) == 0)
                            break;
                }
                return request;
            }

            static string ReadLine(Stream stream)
            {
                var line = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) >= 0 && b != '\n')
                    if (b != '\r')
                        line.Append((char)b);
                return b < 0 && line.Length == 0 ? null : line.ToString();
            }
        }
    }
}
