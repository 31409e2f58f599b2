using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IpCameraViewer.Tools.Static;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// PathFinder's port scan, the part of the search that runs without MediaUtils (WPF), called as
    /// DefineCameraProperties calls it for the first step with the user's port.
    /// </summary>
    public class PathFinderPortScanTests
    {
        /// <summary>
        /// Under Mono the first asynchronous connect of a process, and connects made while the
        /// pool's threads are all blocked in other probes, outlast the probe's one-second wait: the
        /// pool gets room for the probes and one connect is made first.
        /// </summary>
        static PathFinderPortScanTests()
        {
            ThreadPool.SetMinThreads(64, 64);
            int port = FreePort(out TcpListener listener);
            Task.WaitAll(Enumerable.Range(0, 16).Select(i => Task.Run(() =>
            {
                using (var client = new TcpClient())
                    client.EndConnect(client.BeginConnect("127.0.0.1", port, null, null));
            })).ToArray());
            listener.Stop();
        }

        static IList<int> Scan(int userPort, List<Tuple<int, string, Const.PathStatus>> reports)
        {
            MethodInfo scan = typeof(PathFinder).GetMethod("SearchForOpenPorts", BindingFlags.Instance | BindingFlags.NonPublic);
            Action<int?, int?, Tuple<int, string, Const.PathStatus>, string> progress = (current, max, report, message) =>
            {
                if (report != null)
                    lock (reports)
                        reports.Add(report);
            };
            return (IList<int>)scan.Invoke(new PathFinder(), new object[] { "127.0.0.1", userPort, CancellationToken.None, progress, 0, new List<int>() });
        }

        static int FreePort(out TcpListener listener)
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void TheUsersPortIsFoundWhenItListens()
        {
            int port = FreePort(out TcpListener listener);
            try
            {
                var reports = new List<Tuple<int, string, Const.PathStatus>>();
                IList<int> open = Scan(port, reports);
                // Mono's pool now and then holds a whole batch of probes past their wait: try again.
                for (int i = 0; i < 2 && !open.Contains(port); i++)
                {
                    reports.Clear();
                    open = Scan(port, reports);
                }

                Assert.Contains(port, open);
                Assert.All(open, p => Assert.True(p == port || Const.PORTS_TRY_SCAN.Contains(p)));
                // One FOUND report for each open port, the user's among them.
                Assert.Equal(open.Count, reports.Count(r => r.Item3 == Const.PathStatus.FOUND));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AClosedPortIsReportedNotFound()
        {
            int port = FreePort(out TcpListener listener);
            listener.Stop();
            var reports = new List<Tuple<int, string, Const.PathStatus>>();

            IList<int> open = Scan(port, reports);

            Assert.DoesNotContain(port, open);
            Assert.Equal(open.Count, reports.Count(r => r.Item3 == Const.PathStatus.FOUND));
            Assert.Contains(reports, r => r.Item3 == Const.PathStatus.NOT_FOUND);
        }
    }
}
