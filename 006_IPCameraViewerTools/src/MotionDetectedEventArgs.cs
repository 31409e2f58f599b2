using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;

namespace IpCameraViewer.Tools
{
    /// <summary>
    /// Carries a frame and the rectangles where motion was detected.
    /// </summary>
    public class MotionDetectedEventArgs : EventArgs
    {
        private Bitmap image;
        private IList<Rect> countors;

        public MotionDetectedEventArgs(Bitmap bitmap, IList<Rect> listRects)
        {
            BitmapValue = bitmap;
            CountorsValue = listRects;
        }

        public Bitmap BitmapValue
        {
            get
            {
                return image;
            }
            set
            {
                image = value;
            }
        }
        public IList<Rect> CountorsValue
        {
            get
            {
                return countors;
            }
            set
            {
                countors = value;
            }
        }
    }
}
