/*
 * Makes real two-second clips with ffmpeg in a temporary folder and checks how Record reads them.
 * The start comes from a name laid out as year-month-day-hour-minute-second, and the length comes
 * from the file itself. The containment test is checked inside and just outside that span, and the
 * finish falls back to the file's last write time when the name holds no time. xUnit builds a new
 * instance for each test, so each test gets its own folder, and Dispose deletes it with everything
 * in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Record = IPCameraViewer.Tools.Record;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// The archive's recordings as the timeline reads them: when each starts, how long it lasts
    /// (the shell properties stand-in, with ffprobe) and which one holds a time.
    /// </summary>
    public class RecordTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "records-" + Guid.NewGuid().ToString("N"));

        public RecordTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        Record Make(string name)
        {
            string path = Path.Combine(_folder, name);
            // The lavfi test source runs at 10 frames a second and -t 2 stops it after two
            // seconds, so every clip lasts two seconds. ffmpeg picks the container from the
            // extension, and ffmpeg must be on the PATH.
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v quiet -f lavfi -i testsrc=size=160x120:rate=10 -t 2 \"" + path + "\"") { UseShellExecute = false }))
                ffmpeg.WaitForExit();
            // Record is built only after ffmpeg has exited, so it reads a finished file.
            return new Record(new FileInfo(path));
        }

        [Fact]
        public void TheNameGivesTheStartAndTheFileItsLength()
        {
            var start = new DateTime(2026, 12, 13, 10, 0, 0);

            Record archived = Make("2026-12-13-10-00-00.mp4");
            // Only the name decides the start, so the 11-00-00 copy starts one hour after the
            // 10-00-00 one.
            Record copied = Make("2026-12-13-11-00-00.avi");

            Assert.Equal(start, archived.GetCreated());
            // A precision of 1 compares the length rounded to one decimal place.
            Assert.Equal(2, archived.DurationTimeSpan.TotalSeconds, 1);
            Assert.True(archived.ContainsDateTime(start.AddSeconds(1)));
            // Three seconds in is past the two-second end, and one second before the start is
            // outside as well.
            Assert.False(archived.ContainsDateTime(start.AddSeconds(3)));
            Assert.False(archived.ContainsDateTime(start.AddSeconds(-1)));
            Assert.Equal(start.AddHours(1), copied.GetCreated());
        }

        [Fact]
        public void WithoutATimeInTheNameItEndsWhenTheFileWasLastWritten()
        {
            Record record = Make("clip.mp4");

            // The finish must match the last write time to within 100 ms.
            Assert.Equal(new FileInfo(record.FilePath).LastWriteTime, record.GetFinished(), TimeSpan.FromMilliseconds(100));
        }
    }
}
