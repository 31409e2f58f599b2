// Stand-in for OpenCvSharp.Extensions' BitmapConverter: a System.Drawing bitmap copied into an
// OpenCV matrix of three 8-bit channels (BGR, as GDI+ keeps 24-bit pixels).
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Mat ToMat(Bitmap bitmap)
        {
            using (Bitmap rgb = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format24bppRgb))
            {
                BitmapData data = rgb.LockBits(new Rectangle(0, 0, rgb.Width, rgb.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    using (Mat view = Mat.FromPixelData(rgb.Height, rgb.Width, MatType.CV_8UC3, data.Scan0, data.Stride))
                    {
                        return view.Clone();
                    }
                }
                finally
                {
                    rgb.UnlockBits(data);
                }
            }
        }
    }
}
