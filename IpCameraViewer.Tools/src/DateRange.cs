/*
 * Holds a begin and an end time. The constructor rejects a begin later than the end, but the
 * public setters do not check again, so the order holds only as long as callers keep it.
 */
using System;

namespace IpCameraViewer.Tools
{
    public class DateRange
    {
        private DateTime beginTime;
        private DateTime endTime;

        public DateRange(DateTime beginTime, DateTime endTime)
        {
            // Equal times pass, giving a zero-length range.
            if (beginTime > endTime)
            {
                throw new ArgumentOutOfRangeException(string.Format("BeginTime {0} shouldn't be bigger than EdnTime {1}", beginTime.ToString(), endTime.ToString()));
            }
            this.BeginTime = beginTime;
            this.EndTime = endTime;
        }
        public DateTime BeginTime
        {
            get
            {
                return this.beginTime;
            }
            set
            {
                this.beginTime = value;
            }
        }
        public DateTime EndTime
        {
            get
            {
                return endTime;
            }
            set
            {
                endTime = value;
            }
        }
    }
}
