/*
 * Event payload carrying one image both as a GDI+ Bitmap and as a WPF ImageSource, so each handler
 * can use whichever form it needs. Neither value is checked for null, and this class does not
 * dispose the bitmap.
 */
using System;
using System.Drawing;
using System.Windows.Media;

namespace IpCameraViewer.Tools
{
    public class ImageReadyEventArgs : EventArgs
    {
        private Bitmap bitmapVal;
        private ImageSource imageSourceVal;

        public ImageReadyEventArgs(Bitmap bitmap, ImageSource imageSource)
        {
            this.Bitmap = bitmap;
            this.ImageSource = imageSource;
        }

        public Bitmap Bitmap
        {
            get
            {
                return bitmapVal;
            }
            set
            {
                bitmapVal = value;
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                return imageSourceVal;
            }
            set
            {
                imageSourceVal = value;
            }
        }

    }
}
