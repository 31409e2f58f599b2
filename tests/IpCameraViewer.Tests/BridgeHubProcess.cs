using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// The bridge hub stand-in (stubs/BridgeHub) run as its own program on a free 127.0.0.1 port,
    /// and its control requests.
    /// </summary>
    public sealed class BridgeHubProcess : IDisposable
    {
        readonly Process _process;

        public BridgeHubProcess()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();

            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            string hub = Directory.GetFiles(Path.Combine(root, "stubs", "BridgeHub", "bin"), "BridgeHub.dll", SearchOption.AllDirectories).First();
            _process = Process.Start(new ProcessStartInfo("dotnet", "\"" + hub + "\" --urls " + Url.TrimEnd('/')) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    Get("control/connections");
                    return;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Url { get; }

        public string Get(string path)
        {
            using (var client = new WebClient())
                return client.DownloadString(Url + path);
        }

        /// <summary>
        /// Asks the hub to call a handler of the connected clients.
        /// </summary>
        public void Call(string method, object argument)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(Url + "control/call/" + method, Newtonsoft.Json.JsonConvert.SerializeObject(argument));
            }
        }

        /// <summary>
        /// The argument of the client's count-th invocation of that hub method, once it came.
        /// </summary>
        public JObject Received(string method, int count = 1)
        {
            for (int i = 0; i < 100; i++)
            {
                var sent = JArray.Parse(Get("control/received")).Where(m => (string)m["M"] == method).ToList();
                if (sent.Count >= count)
                    return (JObject)sent[count - 1]["A"][0];
                Thread.Sleep(100);
            }
            return null;
        }

        bool _stopped;

        /// <summary>
        /// Stops the hub: the clients see it go away.
        /// </summary>
        public void Dispose()
        {
            if (_stopped)
                return;
            _stopped = true;
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
