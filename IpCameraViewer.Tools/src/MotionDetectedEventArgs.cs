/*
 * Event payload for detected motion: the frame as a Bitmap and a list of WPF Rects, with double
 * coordinates, marking the regions found. The list is stored by reference, so later changes by the
 * sender are visible to handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;

namespace IpCameraViewer.Tools
{
    public class MotionDetectedEventArgs : EventArgs
    {
        private Bitmap image;
        private IList<Rect> contours;

        public MotionDetectedEventArgs(Bitmap bitmap, IList<Rect> listRects)
        {
            BitmapValue = bitmap;
            ContoursValue = listRects;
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
        public IList<Rect> ContoursValue
        {
            get
            {
                return contours;
            }
            set
            {
                contours = value;
            }
        }
    }
}
