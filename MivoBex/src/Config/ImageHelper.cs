/*
 * Produces bitmaps that are detached from their source and writes JPEGs at a chosen quality.
 * Loading reads the whole file into memory, decodes it, then copies it, so neither the file nor
 * the stream stays in use after the method returns.
 */
using System.Drawing.Imaging;

namespace Config
{
    public static class ImageHelper
    {
        /// <summary>کپی مستقل از Bitmap (بدون وابستگی به stream یا فایل منبع).</summary>
        public static Bitmap CopyIndependent(Bitmap source)
        {
            // The copy is always 24bpp RGB, so alpha and palette information are dropped;
            // resolution is carried over only when both axes are positive.
            var copy = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            if (source.HorizontalResolution > 0 && source.VerticalResolution > 0)
                copy.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (var g = Graphics.FromImage(copy))
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            return copy;
        }

        /// <summary>بارگذاری تصویر بدون قفل کردن فایل.</summary>
        public static Bitmap LoadIndependentFromFile(string path)
        {
            using (var ms = new MemoryStream(File.ReadAllBytes(path)))
            using (var bmp = new Bitmap(ms))
                return CopyIndependent(bmp);
        }

        public static void SaveBitmapAsJpeg(Bitmap bitmap, string path, long quality)
        {
            // First throws if no JPEG encoder is registered on the system.
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var ps = new EncoderParameters(1))
            {
                ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                bitmap.Save(path, codec, ps);
            }
        }
    }
}
