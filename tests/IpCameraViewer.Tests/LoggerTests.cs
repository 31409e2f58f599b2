/*
 * Checks the level at which each Logger method writes. For the length of the test, a
 * MemoryAppender hangs on the root of the log4net repository behind Logger.Log. DebugOut is
 * expected at Info.
 */
using System.Linq;
using System.Threading;
using log4net.Appender;
using log4net.Core;
using Hierarchy = log4net.Repository.Hierarchy.Hierarchy;
using Monitoring;
using Xunit;

namespace IpCameraViewer.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void ErrorWarningAndMessageReachTheAppender()
        {
            var appender = new MemoryAppender();
            var hierarchy = (Hierarchy)Logger.Log.Logger.Repository;
            hierarchy.Root.Level = Level.All;
            hierarchy.Root.AddAppender(appender);
            // An unconfigured log4net Hierarchy treats every level as disabled, so the flag is set
            // before logging.
            hierarchy.Configured = true;
            try
            {
                Logger.Error("an error");
                Logger.Warning("a warning");
                Logger.DebugOut("a debug line");

                // The logger writes on pool threads, and other tests log too: wait for these three.
                var messages = new[] { "an error", "a warning", "a debug line" };
                for (int i = 0; i < 500 && appender.GetEvents().Count(e => messages.Contains(e.RenderedMessage)) < 3; i++)
                    Thread.Sleep(20);

                // ToDictionary throws on a repeated key, so any of these texts logged twice would
                // fail the test here.
                var events = appender.GetEvents().Where(e => messages.Contains(e.RenderedMessage)).ToDictionary(e => e.RenderedMessage, e => e.Level);
                Assert.Equal(Level.Error, events["an error"]);
                Assert.Equal(Level.Warn, events["a warning"]);
                Assert.Equal(Level.Info, events["a debug line"]);
            }
            finally
            {
                hierarchy.Root.RemoveAppender(appender);
            }
        }
    }
}
