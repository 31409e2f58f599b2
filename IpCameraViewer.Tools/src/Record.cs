/*
 * Represents one recorded media file on disk. Its start time comes from the file name, parsed with
 * a fixed format after stripping the calm-down extension and the file's own extension; if that
 * fails, it is the last-write time minus the duration. Duration and bit rate are read lazily,
 * first from Windows shell metadata and then through FFprobe, and are cached in nullable fields.
 * Display properties such as Created, DurationAsString, ForegroundColor and FileSize feed data
 * binding. Replacing FilePath raises change notifications. Records sort and compare equal by start
 * time.
 */
using Microsoft.WindowsAPICodePack.Shell;
using IpCameraViewer.Tools.Static;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace IPCameraViewer.Tools
{
    public class Record : INotifyPropertyChanged, IComparable
    {
        System.IO.FileInfo fileInfo;

        DateTime created;

        /// <summary>
        /// Stays null until DurationTimeSpan first succeeds. After that the value is reused,
        /// including a zero returned when both probes fail.
        /// </summary>
        TimeSpan? duration;

        int? bitRate;

        public event PropertyChangedEventHandler PropertyChanged;

        public Record(System.IO.FileInfo fileInfo)
        {
            this.fileInfo = fileInfo;

            string fileName = fileInfo.Name.Replace(Const.RTSP_CALM_DOWN_FILE_EXTENSION, string.Empty).Replace(fileInfo.Extension, string.Empty);
            bool parseResult = DateTime.TryParseExact(fileName, Const.MEDIA_DATETIME_FORMAT, CultureInfo.InvariantCulture,DateTimeStyles.None, out created);

            if (!parseResult)
            {
                // Example: last write 12:10:00 and duration 00:05:00 give a start of 12:05:00.
                // This probes the file during construction and caches the duration.
                created = fileInfo.LastWriteTime.AddSeconds(-DurationTimeSpan.TotalSeconds);
            }
        }

        public string GetName()
        {
            return fileInfo.Name;
        }

        public TimeSpan DurationTimeSpan
        {
            get
            {
               
                try
                { 
                    if (!duration.HasValue)
                    {
                        // GetDuration runs on a thread-pool task and the caller blocks on Result
                        // until it finishes. An exception surfaces here wrapped in an
                        // AggregateException and is logged below.
                        var durationGetter = Task.Factory.StartNew<TimeSpan>(
                             GetDuration,
                            CancellationToken.None,
                            TaskCreationOptions.DenyChildAttach,
                            TaskScheduler.Default);
                        duration = durationGetter.Result;
                    }

                    return duration.Value;
                }
                catch(Exception e)
                {
                    Monitoring.Logger.Error(e);
                }
                // Reached only after an exception. Nothing is cached, so the next read probes
                // again.
                return default(TimeSpan);
            }
        }

        public int BitRate
        {
            get
            {

                try
                {
                    // Caches on the same terms as the duration: a zero from failed probes is
                    // stored and not retried.
                    if (!bitRate.HasValue)
                    {
                        var getter = Task.Factory.StartNew<int>(
                             GetBitRate,
                            CancellationToken.None,
                            TaskCreationOptions.DenyChildAttach,
                            TaskScheduler.Default);
                        bitRate = getter.Result;
                    }

                    return bitRate.Value;
                }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                }
                return 0;
            }
        }

        public DateTime GetCreated()
        {
            return created;
        }

        public DateTime GetFinished()
        {
            // End time is the start plus the probed duration, so calling this may trigger the
            // metadata lookup.
            return created.Add(DurationTimeSpan); 
        }
        public string Created
        {
            get
            {
                return created.ToString(System.Threading.Thread.CurrentThread.CurrentUICulture);
            }
        }
        public SolidColorBrush ForegroundColor {
            get
            {
                // The comparison ignores case. The color string from Const is converted to a brush
                // on each read.
                if (FilePath.EndsWith(Const.RTSP_CALM_DOWN_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase))
                {
                    return (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(Const.RTSP_CALM_DOWN_FILE_COLOR);
                }

                return Brushes.White;
            }
        }

        public string DurationAsString
        {
            get
            {
                return DurationTimeSpan.ToString(Const.MEDIA_DURATION_TIMESPAN_FORMAT);
            }
        }

        public string FilePath
        {
            get
            {
                return fileInfo.FullName;
            }
            set
            {
                fileInfo = new System.IO.FileInfo(value);
                // ForegroundColor depends on the path's extension, so bindings must also be told
                // to re-read it.
                NotifyPropertyChanged("FilePath");
                NotifyPropertyChanged("ForegroundColor");
            }
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public bool ContainsDateTime(DateTime dateTime)
        {
            var diff = dateTime - GetCreated();
            // Both ends are inclusive. With a start of 10:00:00 and a duration of 5 minutes,
            // 10:05:00 is contained but 10:05:01 and 09:59:59 are not.
            return GetCreated() <=  dateTime && diff.TotalMilliseconds >= 0 && diff <= DurationTimeSpan;
        }

        public float FileSize
        {
            get
            {
                try
                {
                    // Bytes to KiB, e.g. 2048 bytes gives 2.0. Length throws if the file is gone,
                    // which is logged and yields 0.
                    return fileInfo.Length / 1024f;
                }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                }
                return 0;
            }
        }

    
        public int CompareTo(object rec)

        {
            // Orders by start time alone, so two files with the same start compare as equal.
            return GetCreated().CompareTo((rec as Record).GetCreated());
        }


        /// <summary>
        /// Equality follows CompareTo: any two records with the same start time are equal, whatever
        /// their paths.
        /// </summary>
        public override bool Equals(object rec)
        { return rec is Record && CompareTo((Record)rec) == 0; }

        private TimeSpan GetDuration()
        {
            try
            {
                using (var shellFile = ShellObject.FromParsingName(this.FilePath))
                { 
                    // The shell Duration property counts 100-nanosecond units. Dividing by 10000
                    // gives milliseconds, e.g. 50,000,000 units give 5000 ms.
                    return TimeSpan.FromMilliseconds((ulong)shellFile.Properties.System.Media.Duration.ValueAsObject / 10000);
                }
            }
            catch (Exception )
            {
                try
                {
                    FFmpegProcessor.FFprobeChecker fchecker = new FFmpegProcessor.FFprobeChecker();
                    var videoInfo = fchecker.GetVideoInfo(FilePath);
                    // FFprobe fallback: a positive DurationMinusStart wins, a negative one falls
                    // back to Duration, and exactly zero or no info yields zero.
                    if (videoInfo !=null && videoInfo.DurationMinusStart.TotalMilliseconds > 0)
                    {
                       return videoInfo.DurationMinusStart;
                    }
                    if (videoInfo != null && videoInfo.DurationMinusStart.TotalMilliseconds < 0)
                    {
                        return videoInfo.Duration;
                    }
                    return default(TimeSpan);
                }
                catch (Exception e)
                {
                    Monitoring.Logger.Error(e);
                    return default(TimeSpan);
                }
            }

        }
        private int GetBitRate()
        {
            try
            {
                using (var shellFile = ShellObject.FromParsingName(this.FilePath))
                {

                    // The shell stores the total bit rate as an unsigned value, so it is unboxed
                    // as uint before narrowing to int.
                    return (int)(uint)shellFile.Properties.System.Video.TotalBitrate.ValueAsObject;
                }
            }
            catch (Exception e)
            {
                // Unlike the duration lookup, the shell failure is logged before FFprobe is tried.
                Monitoring.Logger.Error(e);
                try
                {
                    FFmpegProcessor.FFprobeChecker fchecker = new FFmpegProcessor.FFprobeChecker();
                    var videoInfo = fchecker.GetVideoInfo(FilePath);
                    if (videoInfo != null)
                    {
                        return videoInfo.BitRate;
                    }
                }
                catch (Exception e2)
                {
                    Monitoring.Logger.Error(e2);
                }
            }
            return 0;
        }
    }

}
