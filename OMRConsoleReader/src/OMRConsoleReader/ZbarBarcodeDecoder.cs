/*
 * Crops the barcode area from the template's percentages, turns it gray and doubles its size, then
 * passes preprocessed copies to native ZBar until one yields a digits-only symbol. The winning
 * variant index is static state shared by every call, and DescribeLastSuccess reports its name.
 * Returns null when the region lies outside the image or no variant decodes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace OMRConsoleReader
{
    /// <summary>
    /// Reads the candidate-number barcode from the template's barcode region with ZBar (libzbar.so.0).
    /// Several brightness, contrast and binary variants of the crop are tried; the variant that
    /// last succeeded is tried first on the next sheet.
    /// </summary>
    public static class ZbarBarcodeDecoder
    {
        /// <summary>
        /// Y800 tells ZBar the buffer holds one 8-bit gray byte per pixel, which is why Scan passes
        /// Cols × Rows as the length.
        /// </summary>
        private const uint FourccY800 = 0x30303859; // 'Y' '8' '0' '0'

        // Binary: 0 = none, -1 = Otsu, otherwise a fixed threshold.
        private static readonly (string Name, double Alpha, double Beta, int Binary)[] Variants =
        {
            ("تصویر اصلی", 1.0, 0, 0),
            ("روشنایی -40", 1.0, -40, 0),
            ("روشنایی +40", 1.0, 40, 0),
            ("کنتراست 1.5", 1.5, -64, 0),
            ("کنتراست 2", 2.0, -128, 0),
            ("باینری Otsu", 1.0, 0, -1),
            ("باینری 100", 1.0, 0, 100),
            ("باینری 170", 1.0, 0, 170),
        };

        /// <summary>
        /// Index into Variants of the last success, -1 until a read succeeds; it is never reset, so
        /// it carries over between sheets.
        /// </summary>
        private static int _lastSuccess = -1;

        public static string ReadFromRegion(Mat image, TemplateData template)
        {
            // Percentages become pixels with truncation: on a 1240-column page, barcode_x_percent
            // 12.5 gives x = 155.
            int x = (int)(image.Cols * template.barcode_x_percent / 100.0);
            int y = (int)(image.Rows * template.barcode_y_percent / 100.0);
            int w = (int)(image.Cols * template.barcode_width_percent / 100.0);
            int h = (int)(image.Rows * template.barcode_height_percent / 100.0);
            // Intersecting clips a region that overhangs the edge; one lying wholly outside
            // becomes empty and the method returns null.
            Rect roi = new Rect(x, y, w, h).Intersect(new Rect(0, 0, image.Cols, image.Rows));
            if (roi.Width <= 0 || roi.Height <= 0) return null;

            // The crop is an OpenCV header over image's own pixels, not a copy, and is only read
            // here.
            using (var crop = new Mat(image, roi))
            using (var gray = new Mat())
            using (var big = new Mat())
            {
                // Three- and four-channel input is converted; anything else is taken as
                // single-channel and copied as is.
                if (crop.Channels() == 3)
                    Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
                else if (crop.Channels() == 4)
                    Cv2.CvtColor(crop, gray, ColorConversionCodes.BGRA2GRAY);
                else
                    crop.CopyTo(gray);

                // ZBar needs a few pixels per module; the normalized page is small.
                Cv2.Resize(gray, big, new Size(), 2, 2, InterpolationFlags.Cubic);

                // The remembered variant is tried first and skipped in the loop, so none runs
                // twice per call; if it fails, _lastSuccess keeps its value until another variant
                // succeeds.
                int first = _lastSuccess;
                if (first >= 0)
                {
                    string found = TryVariant(big, first);
                    if (found != null) return found;
                }

                for (int i = 0; i < Variants.Length; i++)
                {
                    if (i == first) continue;
                    string found = TryVariant(big, i);
                    if (found != null)
                    {
                        _lastSuccess = i;
                        return found;
                    }
                }
            }
            return null;
        }

        public static string DescribeLastSuccess()
        {
            int i = _lastSuccess;
            return i < 0 ? "هنوز بارکدی خوانده نشده" : Variants[i].Name;
        }

        private static string TryVariant(Mat gray, int index)
        {
            var v = Variants[index];
            using (var m = new Mat())
            {
                // ConvertTo computes saturate(p × Alpha + Beta): with Alpha 1.5 and Beta -64, gray
                // 128 stays 128, 200 becomes 236 and 40 becomes 0, so the contrast variants
                // stretch around mid-gray.
                gray.ConvertTo(m, MatType.CV_8UC1, v.Alpha, v.Beta);
                // For Otsu the threshold argument 0 is ignored and chosen from the histogram; for
                // a fixed value, pixels above it become 255 and the rest 0.
                if (v.Binary < 0)
                    Cv2.Threshold(m, m, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
                else if (v.Binary > 0)
                    Cv2.Threshold(m, m, v.Binary, 255, ThresholdTypes.Binary);
                return Scan(m);
            }
        }

        /// <summary>First symbol made of digits only (candidate numbers), or null.</summary>
        private static string Scan(Mat gray)
        {
            IntPtr scanner = zbar_image_scanner_create();
            IntPtr img = zbar_image_create();
            try
            {
                zbar_image_set_format(img, FourccY800);
                zbar_image_set_size(img, (uint)gray.Cols, (uint)gray.Rows);
                // The length assumes unpadded rows, which holds for the freshly allocated Mat from
                // TryVariant; with no cleanup handler the buffer stays owned by that Mat, alive
                // until TryVariant's using ends.
                zbar_image_set_data(img, gray.Data, (UIntPtr)(uint)(gray.Cols * gray.Rows), IntPtr.Zero);
                if (zbar_scan_image(scanner, img) <= 0) return null;

                for (IntPtr sym = zbar_image_first_symbol(img); sym != IntPtr.Zero; sym = zbar_symbol_next(sym))
                {
                    // Each symbol's text is trimmed and the first made only of digits wins;
                    // symbols with other characters are skipped.
                    string data = Marshal.PtrToStringAnsi(zbar_symbol_get_data(sym))?.Trim();
                    if (!string.IsNullOrEmpty(data) && data.All(char.IsDigit))
                        return data;
                }
                return null;
            }
            finally
            {
                // Freeing in finally covers the early returns as well as exceptions thrown after
                // creation.
                zbar_image_destroy(img);
                zbar_image_scanner_destroy(scanner);
            }
        }

        private const string ZbarLib = "libzbar.so.0";

        [DllImport(ZbarLib)] private static extern IntPtr zbar_image_scanner_create();
        [DllImport(ZbarLib)] private static extern void zbar_image_scanner_destroy(IntPtr scanner);
        [DllImport(ZbarLib)] private static extern IntPtr zbar_image_create();
        [DllImport(ZbarLib)] private static extern void zbar_image_destroy(IntPtr image);
        [DllImport(ZbarLib)] private static extern void zbar_image_set_format(IntPtr image, uint format);
        [DllImport(ZbarLib)] private static extern void zbar_image_set_size(IntPtr image, uint width, uint height);
        [DllImport(ZbarLib)] private static extern void zbar_image_set_data(IntPtr image, IntPtr data, UIntPtr length, IntPtr cleanupHandler);
        [DllImport(ZbarLib)] private static extern int zbar_scan_image(IntPtr scanner, IntPtr image);
        [DllImport(ZbarLib)] private static extern IntPtr zbar_image_first_symbol(IntPtr image);
        [DllImport(ZbarLib)] private static extern IntPtr zbar_symbol_next(IntPtr symbol);
        [DllImport(ZbarLib)] private static extern IntPtr zbar_symbol_get_data(IntPtr symbol);
    }
}
