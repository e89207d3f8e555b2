/*
 * Decodes a scanned answer-sheet image against an embedded template by reading a barcode region
 * and the marked bubbles, then packs or classifies the outcome. Each public entry point takes one
 * shared lock and calls a Core method. That method loads the template, reads the file, resizes it
 * to the template's pixel size, makes it three-channel BGR, and brightens it when the estimated
 * background is under 200. The barcode crop is tested for near-whiteness before ZbarBarcodeDecoder
 * is tried, and OMRProcessor extracts the answers. Results come back as a "0"/"1"-prefixed Base64
 * AES string, a classification object, raw answers, or a preview bitmap with a message.
 */
using System;
using System.IO;
using System.Threading;
using OpenCvSharp;
using OpenCvSharp.Extensions;
namespace OMRConsoleReader
{
    /// <summary>
    /// Reads OMR answer sheet by calling existing OMR logic in-process.
    /// </summary>
    public static class OmrSheetReader
    {
        // ========== CONSTANTS ==========
        private static readonly byte[] AES_KEY = new byte[32]; // 256-bit key placeholder
        /// <summary>
        /// Sixteen bytes, the AES block size that a CBC IV must match; it is used with AES_KEY,
        /// whose 32 bytes select AES-256, in EncryptAES256.
        /// </summary>
        private static readonly byte[] AES_IV = new byte[16]; // 128-bit IV placeholder

        /// <summary>
        /// Set to <c>true</c> to write verbose diagnostic logs to file.
        /// Set to <c>false</c> for production (app) usage to avoid file/IO overhead.
        /// </summary>
        private static readonly bool ENABLE_LOGGING = false;

        /// <summary>
        /// Margins cut off the barcode crop before its whiteness is measured, given as percentages
        /// of the crop's height (top, bottom) and width (left, right); a 200-pixel-high crop loses
        /// 30 rows at the top and 14 at the bottom, leaving edge pixels out of the dark-pixel
        /// count.
        /// </summary>
        private const double IGNORE_TOP_PERCENT = 15.0;
        private const double IGNORE_BOTTOM_PERCENT = 7.0;
        private const double IGNORE_LEFT_PERCENT = 5.0;
        private const double IGNORE_RIGHT_PERCENT = 5.0;
        /// <summary>
        /// A single lock is shared by all four public entry points, so at most one decode runs at a
        /// time whichever method is called; this also serialises use of the DebugLogger singleton
        /// that ProcessCore configures.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Returns "1" plus the encrypted "barcode$answers", or "0" plus the encrypted "0$answers"
        /// when the barcode area is blank, or "null$null" on failure, including when the lock
        /// cannot be obtained.
        /// </summary>
        public static string Process(string imagePath)
        {
            bool lockTaken = false;
            try
            {
                // Waits up to 20 seconds; lockTaken becomes true only if the lock was acquired,
                // and finally releases it only in that case, so a timeout never calls Exit on a
                // lock it does not hold.
                Monitor.TryEnter(SyncRoot, 20000, ref lockTaken);
                if (!lockTaken) return "null$null";
                return ProcessCore(imagePath);
            }
            catch { return "null$null"; }
            finally { if (lockTaken) Monitor.Exit(SyncRoot); }
        }

        /// <summary>
        /// One-pass decode: distinguishes white barcode vs barcode decode vs answer decode.
        /// Use this instead of calling answer-only + barcode and comparing.
        /// </summary>
        public static OmrClassifyResult ProcessClassified(string imagePath)
        {
            bool lockTaken = false;
            try
            {
                // Uses the same 20-second wait as Process; a timeout or any exception from
                // ProcessClassifiedCore becomes a fresh result whose Kind is Failed.
                Monitor.TryEnter(SyncRoot, 20000, ref lockTaken);
                if (!lockTaken)
                    return new OmrClassifyResult { Kind = OmrClassifyKind.Failed };
                return ProcessClassifiedCore(imagePath);
            }
            catch
            {
                return new OmrClassifyResult { Kind = OmrClassifyKind.Failed };
            }
            finally { if (lockTaken) Monitor.Exit(SyncRoot); }
        }

        /// <summary>
        /// Returns the raw, unencrypted answer string from OMRProcessor with no barcode handling;
        /// null means no answers, a lock timeout or an exception.
        /// </summary>
        public static string ProcessAnswersOnly(string imagePath)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(SyncRoot, 20000, ref lockTaken);
                if (!lockTaken) return null;
                return ProcessAnswersOnlyCore(imagePath);
            }
            catch
            {
                return null;
            }
            finally { if (lockTaken) Monitor.Exit(SyncRoot); }
        }

        /// <summary>
        /// Builds an on-screen check of one sheet: the decoded barcode, the answers, an annotated
        /// bitmap and a user-facing message; errors are reported through Message instead of being
        /// thrown.
        /// </summary>
        public static OmrPreviewResult ProcessForPreview(string imagePath)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(SyncRoot, 20000, ref lockTaken);
                if (!lockTaken) return new OmrPreviewResult { Message = "موتور قرائت مشغول است." };
                return ProcessForPreviewCore(imagePath);
            }
            catch (Exception ex)
            {
                return new OmrPreviewResult { Message = "خطا در قرائت: " + ex.Message };
            }
            finally { if (lockTaken) Monitor.Exit(SyncRoot); }
        }

        /// <summary>
        /// Unlike the other Core methods, this one converts to BGR before resizing and keeps the
        /// full-resolution image, so the overlay is drawn on the original pixels while decoding
        /// uses the template-sized copy.
        /// </summary>
        private static OmrPreviewResult ProcessForPreviewCore(string imagePath)
        {
            var result = new OmrPreviewResult();
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                result.Message = "فایل تصویر وجود ندارد.";
                return result;
            }

            Mat src = null, full = null, norm = null;
            try
            {
                var template = EmbeddedTemplate.Load();
                if (template == null)
                {
                    result.Message = "قالب پاسخنامه بارگذاری نشد.";
                    return result;
                }

                src = Cv2.ImRead(imagePath, ImreadModes.Unchanged);
                if (src.Empty())
                {
                    result.Message = "خواندن تصویر ناموفق بود.";
                    return result;
                }

                // ToBgr returns a separate Mat, so src can be freed at once; full stays alive
                // until finally because BuildOverlayBitmap draws on it.
                full = ToBgr(src);
                src.Dispose();
                src = null;

                norm = new Mat();
                // norm is in template pixel coordinates, the space in which OMRProcessor reports
                // BubbleMark centres.
                Cv2.Resize(full, norm, new Size(template.image_width, template.image_height), 0, 0, InterpolationFlags.Linear);

                using (var gray = new Mat())
                {
                    Cv2.CvtColor(norm, gray, ColorConversionCodes.BGR2GRAY);
                    var est = new BrightnessEstimator(gray);
                    int bg = est.EstimateBackgroundBrightness();
                    // A background estimate under 200 on the 0–255 gray scale triggers correction;
                    // the corrected image replaces norm and the old one is disposed at once, so
                    // only one copy is held.
                    if (bg < 200)
                    {
                        var corrected = ImageBrightnessCorrector.CorrectToWhiteBackground(norm);
                        norm.Dispose();
                        norm = corrected;
                    }
                }

                // When the crop is judged blank, zbar is skipped and barcode stays null, so
                // BarcodeFound is false and the overlay shows FAIL.
                bool barcodeWhite = IsBarcodeRegionCompletelyWhite(norm, template);
                string barcode = null;
                if (!barcodeWhite)
                {
                    // قرائت بارکد از ROI نرمال شده
                    barcode = ZbarBarcodeDecoder.ReadFromRegion(norm, template);
                }

                result.BarcodeFound = !string.IsNullOrEmpty(barcode);
                result.Barcode = barcode;

                var marks = new System.Collections.Generic.List<BubbleMark>();
                var processor = new OMRProcessor(template);
                // ProcessImage fills marks with the detected bubbles that the overlay later draws.
                string ans = processor.ProcessImage(norm, marks);

                result.AnswersFound = !string.IsNullOrEmpty(ans);
                result.Answers = ans;
                result.Overlay = BuildOverlayBitmap(full, template, barcode, marks, template.image_width, template.image_height);

                // A missing barcode is reported in preference to missing answers when both fail.
                if (result.Success)
                    result.Message = "بارکد و گزینه‌ها خوانده شد: " + barcode;
                else if (!result.BarcodeFound)
                    result.Message = "بارکد خوانده نشد. درخشندگی را کمتر کنید و دوباره چک کنید.";
                else
                    result.Message = "بارکد خوانده شد ولی گزینه‌های پاسخنامه تشخیص داده نشد.";

                return result;
            }
            catch (Exception ex)
            {
                result.Message = "خطا در قرائت: " + ex.Message;
                return result;
            }
            finally
            {
                // Every Mat is disposed here whichever path returned; src is already null after
                // the BGR copy, and norm may be the corrected image.
                src?.Dispose();
                norm?.Dispose();
                full?.Dispose();
            }
        }

        /// <summary>
        /// Always returns a new Mat that the caller owns: four channels are reduced to BGR, one
        /// channel is expanded to BGR, and any other channel count is cloned unchanged.
        /// </summary>
        private static Mat ToBgr(Mat src)
        {
            if (src.Channels() == 4)
            {
                var dst = new Mat();
                Cv2.CvtColor(src, dst, ColorConversionCodes.BGRA2BGR);
                return dst;
            }
            if (src.Channels() == 1)
            {
                var dst = new Mat();
                Cv2.CvtColor(src, dst, ColorConversionCodes.GRAY2BGR);
                return dst;
            }
            return src.Clone();
        }

        private static System.Drawing.Bitmap BuildOverlayBitmap(Mat sourceImg, TemplateData template, string barcode, System.Collections.Generic.List<BubbleMark> marks, int omrWidth, int omrHeight)
        {
            using (var overlay = sourceImg.Clone())
            {
                // These factors map template coordinates to source pixels, and Math.Max keeps a
                // zero size from dividing by zero; a 2480-pixel-wide scan with a template width of
                // 1240 gives scaleX 2, so a mark at x 300 is drawn at 600.
                double scaleX = (double)overlay.Cols / Math.Max(1, omrWidth);
                double scaleY = (double)overlay.Rows / Math.Max(1, omrHeight);

                // The barcode box comes from the template percentages applied directly to the
                // source size, so it needs no scale factor.
                int bx = (int)(overlay.Cols * template.barcode_x_percent / 100.0);
                int by = (int)(overlay.Rows * template.barcode_y_percent / 100.0);
                int bw = (int)(overlay.Cols * template.barcode_width_percent / 100.0);
                int bh = (int)(overlay.Rows * template.barcode_height_percent / 100.0);

                bool success = !string.IsNullOrEmpty(barcode);
                // Scalar values use OpenCV's BGR order: green when a barcode was read, red
                // otherwise.
                var barcodeColor = success ? new Scalar(0, 160, 0) : new Scalar(0, 0, 220);
                string barcodeText = success ? barcode : "FAIL";

                // بارکد فقط داخل ناحیه خودش: متن روی رنگ وسط «پر شده»، کادر سبز/قرمز
                if (bw > 8 && bh > 8)
                {
                    var barcodeRect = new Rect(bx, by, bw, bh);
                    // پس زمینه سفید ناحیه بارکد (حتی در خطا هم محدوده دقیق دیده شود)
                    Cv2.Rectangle(overlay, barcodeRect, new Scalar(255, 255, 255), -1);
                    // Border thickness grows with image width: 2480 columns give 6 pixels, and
                    // anything under 1600 columns stays at 3.
                    Cv2.Rectangle(overlay, barcodeRect, barcodeColor, Math.Max(3, overlay.Cols / 400));
                    DrawTextInsideRect(overlay, barcodeText, barcodeRect, barcodeColor);
                }

                HersheyFonts fontFace = HersheyFonts.HersheySimplex;
                // The bubble radius converts the cell width to source pixels with a 12-pixel
                // floor; cell_w 40 at scale 2 gives 40 × 0.62 × 2 = 49.6, truncated to 49.
                int bubbleR = Math.Max(12, (int)(template.cell_w * 0.62 * Math.Min(scaleX, scaleY)));

                if (marks != null)
                {
                    foreach (var mark in marks)
                    {
                        var p = new Point((int)Math.Round(mark.Center.X * scaleX), (int)Math.Round(mark.Center.Y * scaleY));
                        // Ambiguous marks are filled amber (BGR 0,200,255) and clear ones green.
                        var c = mark.Ambiguous ? new Scalar(0, 200, 255) : new Scalar(0, 210, 0);
                        Cv2.Circle(overlay, p, bubbleR, c, -1);
                        Cv2.Circle(overlay, p, bubbleR, new Scalar(0, 70, 0), Math.Max(2, bubbleR / 8));
                        string text = mark.Option.ToString();
                        // At radius 49 this gives fontScale about 3.06 and thickness 5; at radius
                        // 12 it gives 0.75 and the thickness floor of 2.
                        double fontScale = Math.Max(0.5, bubbleR / 16.0);
                        int fontThickness = Math.Max(2, bubbleR / 9);
                        int baseline;
                        var tsz = Cv2.GetTextSize(text, fontFace, fontScale, fontThickness, out baseline);
                        // PutText anchors text at its bottom-left, so shifting left by half the
                        // width and down by half the height centres the option label on the
                        // bubble.
                        int tx = p.X - tsz.Width / 2;
                        int ty = p.Y + tsz.Height / 2;
                        Cv2.PutText(overlay, text, new Point(tx, ty), fontFace, fontScale, new Scalar(255, 255, 255), fontThickness, LineTypes.Link8);
                    }
                }

                // تبدیل تصویر OpenCV به Windows Forms bitmap برای نمایش در UI
                using (var bmp = BitmapConverter.ToBitmap(overlay))
                {
                    // The returned Bitmap is a copy made before bmp and overlay are disposed, so
                    // the caller owns it and is responsible for disposing it.
                    return new System.Drawing.Bitmap(bmp);
                }
            }
        }

        /// <summary>
        /// متن دقیقاً داخل کادر: فونت را کوچک می‌کند تا در عرض/ارتفاع جا شود.
        /// </summary>
        private static void DrawTextInsideRect(Mat img, string text, OpenCvSharp.Rect box, Scalar color)
        {
            // Draws nothing for empty text or when either side of the box is under 10 pixels.
            if (string.IsNullOrEmpty(text) || box.Width < 10 || box.Height < 10) return;
            const int maxThickness = 3;
            double scale = 1.4;
            int thick = maxThickness;
            int baseline;
            var ts = Cv2.GetTextSize(text, HersheyFonts.HersheySimplex, scale, thick, out baseline);
            // Shrinks the scale by 0.08 per step until the text fits with 6 pixels to spare on
            // each side, with thickness following as scale × 2.2 truncated (1.32 gives 2); the
            // loop stops once scale is no longer above 0.25, at about 0.2, and the text is drawn
            // at that size even if it still overflows.
            while ((ts.Width > box.Width - 12 || ts.Height > box.Height - 12) && scale > 0.25)
            {
                scale -= 0.08;
                thick = Math.Max(1, (int)(scale * 2.2));
                ts = Cv2.GetTextSize(text, HersheyFonts.HersheySimplex, scale, thick, out baseline);
            }
            // Centres the text but keeps it at least 4 pixels from the left edge; ty is the
            // baseline, kept at least the text height plus 4 below the top so the glyphs stay
            // inside the box.
            int tx = box.X + Math.Max(4, (box.Width - ts.Width) / 2);
            int ty = box.Y + Math.Max(ts.Height + 4, (box.Height + ts.Height) / 2);
            Cv2.PutText(img, text, new Point(tx, ty), HersheyFonts.HersheySimplex, scale, color, thick, LineTypes.Link8);
        }

        private static string ProcessCore(string imagePath)
        {
            DebugLogger logger = DebugLogger.Instance;
            // The logger is set on every call; file output, image saving and level 3 apply only
            // when ENABLE_LOGGING is true.
            logger.EnableLogging = ENABLE_LOGGING;

            if (ENABLE_LOGGING)
            {
                string outputBasePath = Path.Combine(Directory.GetCurrentDirectory(), "OMR_Logs");
                logger.Initialize(outputBasePath);
                logger.LogLevel = 3;
                logger.SaveImages = true;
                logger.SaveTextLog = true;
                logger.LogToConsole = false;
            }

            logger.Step(1, "Starting in-process OMR reader");

            Mat resized = null;
            try
            {
                if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                {
                    logger.Error("Image file not found: " + imagePath);
                    return "null$null";
                }
                logger.Var("Image path", imagePath);

                logger.Step(2, "Loading template data");
                TemplateData template = EmbeddedTemplate.Load();
                if (template == null)
                {
                    logger.Error("Failed to load template data");
                    return "null$null";
                }

                logger.Step(3, "Reading and resizing image");
                
                // Read image with alpha channel support
                Mat src = Cv2.ImRead(imagePath, ImreadModes.Unchanged);
                if (src.Empty())
                {
                    logger.Error("Failed to read image (empty or corrupt)");
                    src?.Dispose();
                    return "null$null";
                }

                // Resize to template dimensions
                resized = new Mat();
                // Resizing happens before the channel fixes, so at this point the template-sized
                // image may still have 1 or 4 channels.
                Cv2.Resize(src, resized, new Size(template.image_width, template.image_height), 0, 0, InterpolationFlags.Linear);
                src.Dispose();

                // Handle different input formats
                if (resized.Channels() == 4)
                {
                    // BGRA -> BGR
                    Mat bgr = new Mat();
                    Cv2.CvtColor(resized, bgr, ColorConversionCodes.BGRA2BGR);
                    resized.Dispose();
                    resized = bgr;
                }

                if (resized.Channels() == 1)
                {
                    // Grayscale - increase contrast and convert to BGR for processing
                    Mat enhanced = new Mat();
                    // For gray input, beta 30 adds 30 to every pixel with saturation at 255, so
                    // 100 becomes 130 and 240 becomes 255, before the image is expanded to BGR.
                    resized.ConvertTo(enhanced, -1, 1.0, 30.0); // alpha=1.0, beta=30 for brightness
                    Mat bgr = new Mat();
                    Cv2.CvtColor(enhanced, bgr, ColorConversionCodes.GRAY2BGR);
                    enhanced.Dispose();
                    resized.Dispose();
                    resized = bgr;
                }

                // Brightness correction
                logger.Step(4, "Brightness correction");
                using (var gray = new Mat())
                {
                    Cv2.CvtColor(resized, gray, ColorConversionCodes.BGR2GRAY);
                    var estimator = new BrightnessEstimator(gray);
                    int bg = estimator.EstimateBackgroundBrightness();
                    if (bg < 200)
                    {
                        var corrected = ImageBrightnessCorrector.CorrectToWhiteBackground(resized);
                        resized.Dispose();
                        resized = corrected;
                    }
                }

                // Before zbar: if barcode crop is nearly all white (PNG/JPEG white fill), answer-only OMR.
                logger.Step(5, "Checking barcode region");
                bool barcodeWhite = IsBarcodeRegionCompletelyWhite(resized, template);
                SaveBarcodeRegionForDebug(resized, template, logger);

                // With a blank barcode area, only answers are packed: prefix "0" and "0" in place
                // of the barcode in the plaintext; an empty answer string gives "null$null".
                if (barcodeWhite)
                {
                    var answerOnlyProcessor = new OMRProcessor(template);
                    string answersInWhite = answerOnlyProcessor.ProcessImage(resized);
                    resized?.Dispose();
                    if (string.IsNullOrEmpty(answersInWhite))
                        return "null$null";
                    return "0" + EncryptAES256("0$" + answersInWhite);
                }

                string barcodeDecoded = ZbarBarcodeDecoder.ReadFromRegion(resized, template);
                // A non-blank crop that zbar cannot read fails the whole sheet here even if
                // answers are readable; ProcessClassified reports that case as BarcodeUnreadable
                // instead.
                if (string.IsNullOrEmpty(barcodeDecoded))
                {
                    resized?.Dispose();
                    return "null$null";
                }

                OMRProcessor processor = new OMRProcessor(template);
                string answers = processor.ProcessImage(resized);
                resized?.Dispose();

                if (string.IsNullOrEmpty(answers))
                    return "null$null";

                // For barcode "12345" and answers "ABCD", the plaintext is "12345$ABCD"; if
                // EncryptAES256 fails, its "null$null" is still prefixed, giving "1null$null".
                return "1" + EncryptAES256(barcodeDecoded + "$" + answers);
            }
            catch (Exception ex)
            {
                logger.Error("Unhandled exception: " + ex.Message);
                logger.Error("Stack trace: " + ex.StackTrace);
                resized?.Dispose();
                return "null$null";
            }
        }

        private static OmrClassifyResult ProcessClassifiedCore(string imagePath)
        {
            // Starts as Failed, which is what the early returns for a missing file, template or
            // image report; the preprocessing that follows matches ProcessCore.
            var outRes = new OmrClassifyResult { Kind = OmrClassifyKind.Failed };
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                return outRes;
            TemplateData template = EmbeddedTemplate.Load();
            if (template == null)
                return outRes;

            Mat src = Cv2.ImRead(imagePath, ImreadModes.Unchanged);
            if (src.Empty())
            {
                src?.Dispose();
                return outRes;
            }

            Mat resized = new Mat();
            Cv2.Resize(src, resized, new Size(template.image_width, template.image_height), 0, 0, InterpolationFlags.Linear);
            src.Dispose();

            if (resized.Channels() == 4)
            {
                Mat bgr = new Mat();
                Cv2.CvtColor(resized, bgr, ColorConversionCodes.BGRA2BGR);
                resized.Dispose();
                resized = bgr;
            }

            if (resized.Channels() == 1)
            {
                Mat enhanced = new Mat();
                resized.ConvertTo(enhanced, -1, 1.0, 30.0);
                Mat bgr = new Mat();
                Cv2.CvtColor(enhanced, bgr, ColorConversionCodes.GRAY2BGR);
                enhanced.Dispose();
                resized.Dispose();
                resized = bgr;
            }

            using (var gray = new Mat())
            {
                Cv2.CvtColor(resized, gray, ColorConversionCodes.BGR2GRAY);
                var estimator = new BrightnessEstimator(gray);
                int bg = estimator.EstimateBackgroundBrightness();
                if (bg < 200)
                {
                    var corrected = ImageBrightnessCorrector.CorrectToWhiteBackground(resized);
                    resized.Dispose();
                    resized = corrected;
                }
            }

            try
            {
                // Barcode reading and answer extraction run independently of each other, so every
                // combination of outcomes can be classified in one pass.
                bool barcodeWhite = IsBarcodeRegionCompletelyWhite(resized, template);
                string barcodeRaw = null;
                if (!barcodeWhite)
                    barcodeRaw = ZbarBarcodeDecoder.ReadFromRegion(resized, template);

                var processor = new OMRProcessor(template);
                string ansRaw = processor.ProcessImage(resized);

                bool hasAns = !string.IsNullOrEmpty(ansRaw);
                bool hasBarcode = !string.IsNullOrEmpty(barcodeRaw);
                outRes.Answers = ansRaw;
                outRes.Barcode = barcodeRaw;

                // barcodeRaw stays null when the crop is blank, so this success branch applies
                // only to a non-blank, readable barcode.
                if (hasAns && hasBarcode)
                {
                    outRes.Kind = OmrClassifyKind.Success;
                    outRes.PackedOutput = "1" + EncryptAES256(barcodeRaw + "$" + ansRaw);
                    return outRes;
                }

                // A blank barcode area is packed the same way as in Process; PackedOutput is left
                // unset when there are no answers.
                if (barcodeWhite)
                {
                    outRes.Kind = OmrClassifyKind.WhiteBarcode;
                    if (hasAns)
                        outRes.PackedOutput = "0" + EncryptAES256("0$" + ansRaw);
                    return outRes;
                }

                // With no answers but a readable barcode, the packed plaintext is "barcode$" with
                // an empty answers part.
                if (!hasAns)
                {
                    outRes.Kind = OmrClassifyKind.TimeMarkFailed;
                    if (hasBarcode)
                        outRes.PackedOutput = "1" + EncryptAES256(barcodeRaw + "$");
                    return outRes;
                }

                // The remaining case is answers read but a non-blank barcode that is unreadable;
                // it is packed like a blank-barcode sheet using "0$answers".
                outRes.Kind = OmrClassifyKind.BarcodeUnreadable;
                outRes.PackedOutput = "0" + EncryptAES256("0$" + ansRaw);
                return outRes;
            }
            finally
            {
                resized?.Dispose();
            }
        }

        private static string ProcessAnswersOnlyCore(string imagePath)
        {
            // Only the EnableLogging flag is set here; the loading, resize, channel and brightness
            // steps match ProcessCore, and no barcode step follows.
            DebugLogger logger = DebugLogger.Instance;
            logger.EnableLogging = ENABLE_LOGGING;

            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                return null;

            TemplateData template = EmbeddedTemplate.Load();
            if (template == null)
                return null;

            Mat src = Cv2.ImRead(imagePath, ImreadModes.Unchanged);
            if (src.Empty())
            {
                src?.Dispose();
                return null;
            }

            Mat resized = new Mat();
            Cv2.Resize(src, resized, new Size(template.image_width, template.image_height), 0, 0, InterpolationFlags.Linear);
            src.Dispose();

            if (resized.Channels() == 4)
            {
                Mat bgr = new Mat();
                Cv2.CvtColor(resized, bgr, ColorConversionCodes.BGRA2BGR);
                resized.Dispose();
                resized = bgr;
            }

            if (resized.Channels() == 1)
            {
                Mat enhanced = new Mat();
                resized.ConvertTo(enhanced, -1, 1.0, 30.0);
                Mat bgr = new Mat();
                Cv2.CvtColor(enhanced, bgr, ColorConversionCodes.GRAY2BGR);
                enhanced.Dispose();
                resized.Dispose();
                resized = bgr;
            }

            using (var gray = new Mat())
            {
                Cv2.CvtColor(resized, gray, ColorConversionCodes.BGR2GRAY);
                var estimator = new BrightnessEstimator(gray);
                int bg = estimator.EstimateBackgroundBrightness();
                if (bg < 200)
                {
                    var corrected = ImageBrightnessCorrector.CorrectToWhiteBackground(resized);
                    resized.Dispose();
                    resized = corrected;
                }
            }

            try
            {
                OMRProcessor processor = new OMRProcessor(template);
                string answers = processor.ProcessImage(resized);
                // An empty answer string is normalised to null.
                return string.IsNullOrEmpty(answers) ? null : answers;
            }
            finally
            {
                resized?.Dispose();
            }
        }

        /// <summary>
        /// Returns true if barcode crop is essentially empty (PNG/JPEG white fill) - skip zbar.
        /// </summary>
        private static bool IsBarcodeRegionCompletelyWhite(Mat img, TemplateData template)
        {
            DebugLogger logger = DebugLogger.Instance;
            try
            {
                int width = img.Cols;
                int height = img.Rows;
                int x = (int)(width * template.barcode_x_percent / 100.0);
                int y = (int)(height * template.barcode_y_percent / 100.0);
                int w = (int)(width * template.barcode_width_percent / 100.0);
                int h = (int)(height * template.barcode_height_percent / 100.0);

                // A crop that is empty or extends outside the image returns false, so callers go
                // on to try zbar instead of skipping it.
                if (w <= 0 || h <= 0 || x < 0 || y < 0 || x + w > width || y + h > height)
                    return false;

                int ignoreLeft = (int)(w * IGNORE_LEFT_PERCENT / 100.0);
                int ignoreRight = (int)(w * IGNORE_RIGHT_PERCENT / 100.0);
                int ignoreTop = (int)(h * IGNORE_TOP_PERCENT / 100.0);
                int ignoreBottom = (int)(h * IGNORE_BOTTOM_PERCENT / 100.0);

                int checkX = x + ignoreLeft;
                int checkY = y + ignoreTop;
                int checkW = w - ignoreLeft - ignoreRight;
                int checkH = h - ignoreTop - ignoreBottom;
                if (checkW <= 0 || checkH <= 0)
                {
                    checkX = x; checkY = y; checkW = w; checkH = h;
                }

                using (Mat gray = new Mat())
                using (var region = new Mat(img, new Rect(checkX, checkY, checkW, checkH)))
                {
                    if (region.Channels() == 3)
                        Cv2.CvtColor(region, gray, ColorConversionCodes.BGR2GRAY);
                    else
                        region.CopyTo(gray);

                    using (Mat thresh = new Mat())
                    {
                        // BinaryInv sets every gray value at or below 200 to 255 and brighter ones
                        // to 0, so CountNonZero counts the dark pixels.
                        Cv2.Threshold(gray, thresh, 200, 255, ThresholdTypes.BinaryInv);
                        int blackPixels = Cv2.CountNonZero(thresh);
                        double totalPixels = checkW * checkH;
                        double blackRatio = blackPixels / totalPixels;
                        // Under 2% dark counts as blank: a checked area of 400×100 (40,000 pixels)
                        // is blank with at most 799 dark pixels.
                        return blackRatio < 0.02;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors return false, so the region is treated as not blank.
                logger.Error("Error checking barcode whiteness: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves barcode region as PNG for debugging.
        /// </summary>
        private static void SaveBarcodeRegionForDebug(Mat img, TemplateData template, DebugLogger logger)
        {
            try
            {
                // Uses the full, untrimmed crop under the same bounds rule; an out-of-range crop
                // is skipped silently, and exceptions are only logged as warnings.
                int width = img.Cols;
                int height = img.Rows;
                int x = (int)(width * template.barcode_x_percent / 100.0);
                int y = (int)(height * template.barcode_y_percent / 100.0);
                int w = (int)(width * template.barcode_width_percent / 100.0);
                int h = (int)(height * template.barcode_height_percent / 100.0);

                if (w > 0 && h > 0 && x >= 0 && y >= 0 && x + w <= width && y + h <= height)
                {
                    using (var region = new Mat(img, new Rect(x, y, w, h)))
                    {
                        logger.SaveImage(region, "barcode_region", "Barcode region extracted");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warning("Failed to save barcode region: " + ex.Message);
            }
        }

        /// <summary>
        /// Encrypts plain text using AES-256-CBC.
        /// </summary>
        private static string EncryptAES256(string plainText)
        {
            DebugLogger logger = DebugLogger.Instance;
            try
            {
                // Encodes the text as UTF-8 and uses CBC with PKCS7 padding, so the ciphertext is
                // the next multiple of 16 bytes above the plaintext length: "12345$ABCD" (10
                // bytes) gives 16 bytes, which is 24 Base64 characters.
                using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.Key = AES_KEY;
                    aes.IV = AES_IV;
                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                    aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

                    using (System.Security.Cryptography.ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
                        byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                        return Convert.ToBase64String(encryptedBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Encryption error: " + ex.Message);
                // Callers still prefix this error value with "0" or "1".
                return "null$null";
            }
        }
    }
}
