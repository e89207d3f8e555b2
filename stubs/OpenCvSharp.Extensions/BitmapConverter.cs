// Stand-in for OpenCvSharp4.Extensions (BitmapConverter), which the package registry does not serve.
// Written from the callers in OMRConsoleReader (OmrSheetReader, TimeMarkPatcher): Mat <-> System.Drawing.Bitmap
// for 8-bit gray, BGR and BGRA images, copying row by row through LockBits.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(Mat src)
        {
            int channels = src.Channels();
            PixelFormat format = channels == 1 ? PixelFormat.Format8bppIndexed
                : channels == 3 ? PixelFormat.Format24bppRgb
                : channels == 4 ? PixelFormat.Format32bppArgb
                : throw new ArgumentException("Unsupported channel count: " + channels);
            if (src.Depth() != MatType.CV_8U) throw new ArgumentException("Only 8-bit images are supported.");

            var bmp = new Bitmap(src.Cols, src.Rows, format);
            if (channels == 1)
            {
                ColorPalette palette = bmp.Palette;
                for (int i = 0; i < 256; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
                bmp.Palette = palette;
            }

            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, format);
            try
            {
                CopyRows(src.Data, (int)src.Step(), data.Scan0, data.Stride, src.Cols * channels, src.Rows);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return bmp;
        }

        public static Mat ToMat(Bitmap src)
        {
            PixelFormat format = src.PixelFormat;
            MatType type;
            if (format == PixelFormat.Format8bppIndexed) type = MatType.CV_8UC1;
            else if (format == PixelFormat.Format24bppRgb) type = MatType.CV_8UC3;
            else if (format == PixelFormat.Format32bppArgb || format == PixelFormat.Format32bppRgb || format == PixelFormat.Format32bppPArgb) type = MatType.CV_8UC4;
            else
            {
                // Any other pixel format, 1bpp indexed included, is redrawn as 24-bit RGB here and
                // comes back as a three-channel Mat in this stub, unlike OpenCvSharp, which reads
                // 1bpp indexed bitmaps into a single-channel Mat.
                using (Bitmap rgb = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format24bppRgb))
                    return ToMat(rgb);
            }

            var mat = new Mat(src.Height, src.Width, type);
            BitmapData data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, format);
            try
            {
                CopyRows(data.Scan0, data.Stride, mat.Data, (int)mat.Step(), src.Width * mat.Channels(), src.Height);
            }
            finally
            {
                src.UnlockBits(data);
            }
            return mat;
        }

        private static void CopyRows(IntPtr from, int fromStride, IntPtr to, int toStride, int rowBytes, int rows)
        {
            byte[] row = new byte[rowBytes];
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(from + y * fromStride, row, 0, rowBytes);
                Marshal.Copy(row, 0, to + y * toStride, rowBytes);
            }
        }
    }
}
