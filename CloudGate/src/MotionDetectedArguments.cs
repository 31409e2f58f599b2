/*
 * Holds one camera's last zipped motion image and the time it last notified.
 */
using System;

namespace CloudGate
{
    public class MotionDetectedArguments
    {
        public byte[] BytesZippedImageWithMotion
        {
            get;
            set;
        }

        public DateTime LastTimeUserNotified
        {
            get;
            set;
        }
    }
}
