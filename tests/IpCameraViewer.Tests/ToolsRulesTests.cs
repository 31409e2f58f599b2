/*
 * Checks three range types. A TimeRangeInWeekDay is bound to one weekday and includes both of its
 * ends to the second. An IPAddressRange is built from the camera B series bounds, with addresses
 * chosen at each edge and one past it. A DateRange accepts a begin equal to its end and throws for
 * an end before its begin.
 */
using System;
using System.Net;
using IpCameraViewer.Tools;
using IpCameraViewer.Tools.Static;
using Xunit;

namespace IpCameraViewer.Tests
{
    /// <summary>
    /// The rules of the tools part that load under Mono: the recording schedule's ranges, the LAN
    /// ranges and the date range's order.
    /// </summary>
    public class ToolsRulesTests
    {
        [Fact]
        public void ScheduleRangeHoldsBothBoundsAndNothingOutside()
        {
            // Monday 08:00:00 to 17:30:59, as ScheduleWeekDay sets a range's end.
            var range = new TimeRangeInWeekDay(DayOfWeek.Monday, new TimeSpan(8, 0, 0), new TimeSpan(17, 30, 59));
            // This day is a Monday, so only the time of day decides the first four checks.
            var monday = new DateTime(2026, 12, 14);

            Assert.True(range.IsDateTimeInRange(monday.AddHours(8)));
            // The end is inclusive to the second, and one second past either end falls outside.
            Assert.True(range.IsDateTimeInRange(monday.Add(new TimeSpan(17, 30, 59))));
            Assert.False(range.IsDateTimeInRange(monday.Add(new TimeSpan(7, 59, 59))));
            Assert.False(range.IsDateTimeInRange(monday.Add(new TimeSpan(17, 31, 0))));
            // Midday on the next day is inside the hours but on the wrong weekday.
            Assert.False(range.IsDateTimeInRange(monday.AddDays(1).AddHours(12)));
        }

        [Fact]
        public void LanRangeDecidesByEveryByte()
        {
            var range = new IPAddressRange(IPAddress.Parse(Const.CAMERA_B_SERIES_IP_MIN), IPAddress.Parse(Const.CAMERA_B_SERIES_IP_MAX));

            Assert.True(range.IsInRange(IPAddress.Parse("172.16.0.0")));
            Assert.True(range.IsInRange(IPAddress.Parse("172.31.255.255")));
            // An address in the middle must be inside on every byte, not only on the second one.
            Assert.True(range.IsInRange(IPAddress.Parse("172.20.1.2")));
            Assert.False(range.IsInRange(IPAddress.Parse("172.15.255.255")));
            // These two addresses sit one step past each bound.
            Assert.False(range.IsInRange(IPAddress.Parse("172.32.0.0")));
            // An IPv6 address is answered with false instead of an exception.
            Assert.False(range.IsInRange(IPAddress.IPv6Loopback));
        }

        [Fact]
        public void DateRangeRefusesAnEndBeforeItsBegin()
        {
            var begin = new DateTime(2026, 12, 13, 10, 0, 0);

            // A range of zero length is allowed and keeps its end as given.
            Assert.Equal(begin, new DateRange(begin, begin).EndTime);
            Assert.Throws<ArgumentOutOfRangeException>(() => new DateRange(begin, begin.AddSeconds(-1)));
        }
    }
}
