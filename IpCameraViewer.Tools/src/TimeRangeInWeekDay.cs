using System;
using System.Globalization;

namespace IpCameraViewer.Tools
{
    /// <summary>
    /// One range of a camera's weekly recording schedule: a day of week with a from and to time,
    /// both ends included.
    /// </summary>
    public class TimeRangeInWeekDay
    {
        public DayOfWeek DayOfWeek { get; set; }
        public TimeSpan TimeFrom { get; set; }
        public TimeSpan TimeTo { get; set; }

        public TimeRangeInWeekDay(DayOfWeek dayOfWeek, TimeSpan timeFrom, TimeSpan timeTo)
        {
            DayOfWeek = dayOfWeek;
            TimeFrom = timeFrom;
            TimeTo = timeTo;
        }

        public bool IsDateTimeInRange(DateTime dateTime)
        {
            return dateTime.DayOfWeek == DayOfWeek && dateTime.TimeOfDay >= TimeFrom && dateTime.TimeOfDay <= TimeTo;
        }

        /// <summary>
        /// "day,from,to" with the day as its number, e.g. "1,08:00:00,17:30:59" for Monday; Parse
        /// reads it back.
        /// </summary>
        public override string ToString()
        {
            return ((int)DayOfWeek).ToString(CultureInfo.InvariantCulture) + "," + TimeFrom.ToString("c") + "," + TimeTo.ToString("c");
        }

        public static TimeRangeInWeekDay Parse(string text)
        {
            string[] parts = text.Split(',');
            return new TimeRangeInWeekDay((DayOfWeek)int.Parse(parts[0], CultureInfo.InvariantCulture),
                TimeSpan.ParseExact(parts[1], "c", CultureInfo.InvariantCulture),
                TimeSpan.ParseExact(parts[2], "c", CultureInfo.InvariantCulture));
        }
    }
}
