// Stand-in for the one member used of the package OpenCvSharp4.Extensions, which the NuGet
// registry here does not serve: Bitmap.ToMat(), copying the bitmap's pixels into a BGR Mat.
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Mat ToMat(this Bitmap src)
        {
            using (Bitmap bgr = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format24bppRgb))
            {
                BitmapData data = bgr.LockBits(new Rectangle(0, 0, bgr.Width, bgr.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    using (Mat view = Mat.FromPixelData(bgr.Height, bgr.Width, MatType.CV_8UC3, data.Scan0, data.Stride))
                        return view.Clone();
                }
                finally
                {
                    bgr.UnlockBits(data);
                }
            }
        }
    }
}
