// Stand-in for the Windows API Code Pack shell properties (Microsoft.WindowsAPICodePack.Shell): a
// media file's duration and video bitrate, read with ffprobe.
using System;
using System.Diagnostics;
using System.Globalization;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject : IDisposable
    {
        /// <summary>
        /// The ffprobe program that the application ships next to its executable.
        /// </summary>
        const string FFPROBE_PATH = "FFmpeg/ffprobe-ipcamerasoftware";

        /// <summary>
        /// The values come from ffprobe's output rather than from the Windows shell property store.
        /// A duration of 12.5 seconds becomes 12.5 × 10,000,000 = 125,000,000 ticks, and any value
        /// that ffprobe does not print stays null.
        /// </summary>
        ShellObject(string path)
        {
            Properties = new ShellProperties();
            var startInfo = new ProcessStartInfo(FFPROBE_PATH,
                "-v quiet -select_streams v:0 -show_entries format=duration:stream=bit_rate -of default=noprint_wrappers=1 \"" + path + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                foreach (string line in process.StandardOutput.ReadToEnd().Split('\n'))
                {
                    string[] pair = line.Trim().Split('=');
                    if (pair.Length == 2 && pair[0] == "duration" && double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                        Properties.System.Media.Duration.ValueAsObject = (ulong)(seconds * TimeSpan.TicksPerSecond);
                    else if (pair.Length == 2 && pair[0] == "bit_rate" && uint.TryParse(pair[1], out uint bitrate))
                        Properties.System.Video.TotalBitrate.ValueAsObject = bitrate;
                }
                process.WaitForExit();
            }
        }

        public static ShellObject FromParsingName(string path)
        {
            return new ShellObject(path);
        }

        public ShellProperties Properties { get; }

        /// <summary>
        /// Does nothing in this stub, while the Code Pack's ShellObject releases its native shell
        /// item.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ShellProperties
    {
        public PropertySystem System { get; } = new PropertySystem();
    }

    public class PropertySystem
    {
        public PropertySystemMedia Media { get; } = new PropertySystemMedia();
        public PropertySystemVideo Video { get; } = new PropertySystemVideo();
    }

    public class PropertySystemMedia
    {
        /// <summary>
        /// In 100-nanosecond units, as the shell gives it.
        /// </summary>
        public ShellProperty Duration { get; } = new ShellProperty();
    }

    public class PropertySystemVideo
    {
        /// <summary>
        /// In bits per second.
        /// </summary>
        public ShellProperty TotalBitrate { get; } = new ShellProperty();
    }

    public class ShellProperty
    {
        public object ValueAsObject { get; internal set; }
    }
}
