/*
 * Sorts a scanned answer-sheet image into one of these outcomes: read successfully, resolution too
 * low, white page, unreadable barcode, failed time marks, or scanned upside down.
 * DetectAndHandleRotationAsync first checks the image's horizontal DPI. It then asks BarcodeReader
 * to classify the image as it stands and copies the outcome in through ApplyClassified. When the
 * upright read fails, it writes a 180-degree copy to the temp folder, classifies that copy and
 * deletes it. The sheet is reported upside-down only when the rotated copy reads successfully. The
 * whiteness sample is taken only after barcode and time-mark failures are ruled out.
 */
using MivoBex.Classes;

namespace MivoBex.Services
{
    public class ImageRotationDetector
    {
        private readonly ILogger _logger = LoggerHelper.GetLogger("ImageRotationDetector");

        /// <summary>
        /// Filled step by step as detection proceeds. Issue starts at its zero value, Success, and
        /// is assigned only on some paths. For white-barcode, unreadable-barcode and time-mark
        /// outcomes, only the matching flag and Message change, so callers must read Success and
        /// the flags rather than Issue alone.
        /// </summary>
        public class DetectionResult
        {
            public DetectionIssue Issue { get; set; }
            public bool Success { get; set; }
            public bool NeedsRotation { get; set; }
            public bool IsUpsideDown { get; set; }
            public bool IsWhiteImage { get; set; }
            public bool IsWhiteBarcode { get; set; }
            public bool IsBarcodeUnreadable { get; set; }
            public bool IsTimeMarkFailed { get; set; }
            public bool IsLowResolution { get; set; }
            public string BarcodeResult { get; set; }
            public string RawBarcode { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Horizontal DPI truncated to an int, or 0 when it could not be read.
            /// </summary>
            public int CurrentResolution { get; set; }
        }

        public enum DetectionIssue
        {
            Success,
            UpsideDown,
            WhiteImage,
            LowResolution,
            Unknown
        }

        public async Task<DetectionResult> DetectAndHandleRotationAsync(string imagePath)
        {
            var result = new DetectionResult();

            int resolution = await GetImageResolutionAsync(imagePath);
            result.CurrentResolution = resolution;
            // Only a known, positive DPI below 100 is rejected. A 0 from a failed read skips this
            // check, and 72 and 96 are let through. For example, 75 returns LowResolution, while
            // 72, 96 or 150 go on to barcode reading.
            if (resolution > 0 && resolution < 100 && resolution != 72 && resolution != 96)
            {
                _logger.Warning($"⚠️ رزولوشن تصویر خیلی پایین است: {resolution} DPI");
                result.Issue = DetectionIssue.LowResolution;
                result.IsLowResolution = true;
                result.Success = false;
                result.Message = $"رزولوشن تصویر {resolution} DPI است که برای قرائت کافی نیست (حداقل حدود ۱۰۰–۱۵۰).";
                return result;
            }

            _logger.Info("تلاش برای خواندن بارکد در جهت اصلی: " + imagePath);
            await BarcodeReader.GetFullResultAsync(imagePath);
            _logger.Info("تلاش برای قرائت در جهت اصلی: " + imagePath);
            OMRConsoleReader.OmrClassifyResult fullClassified = await BarcodeReader.GetClassifiedAsync(imagePath);
            // A null classification leaves result untouched, which lets execution fall through to
            // the whiteness check further down.
            ApplyClassified(result, fullClassified);

            // A successful read, a white page or a white barcode ends detection here, without any
            // rotation attempt.
            if (result.Success || result.IsWhiteImage || result.IsWhiteBarcode)
                return result;

            // A barcode or time-mark failure gets one try with a 180-degree copy. If that copy
            // succeeds, the sheet is flagged upside-down while Success stays false, so it is still
            // rejected. Otherwise the upright failure flags are returned unchanged.
            if (result.IsBarcodeUnreadable || result.IsTimeMarkFailed)
            {
                string rotatedImagePath = await CreateRotatedImageAsync(imagePath);
                if (!string.IsNullOrEmpty(rotatedImagePath))
                {
                    OMRConsoleReader.OmrClassifyResult rotFull = await BarcodeReader.GetClassifiedAsync(rotatedImagePath);
                    // The temp copy is removed right after classification, and deletion errors are
                    // swallowed so they cannot replace the detection result.
                    try { File.Delete(rotatedImagePath); } catch { }

                    if (rotFull != null && rotFull.Kind == OMRConsoleReader.OmrClassifyKind.Success)
                    {
                        // Clears the upright failure flags so that the result carries only the
                        // upside-down condition.
                        result.Success = false;
                        result.IsBarcodeUnreadable = false;
                        result.IsTimeMarkFailed = false;
                        result.NeedsRotation = true;
                        result.IsUpsideDown = true;
                        result.Issue = DetectionIssue.UpsideDown;
                        result.Message = "پاسخنامه وارونه اسکن شده است! لطفاً پاسخنامه را اصلاح کنید.";
                        return result;
                    }
                }
                return result;
            }
            
            // Reached only when the upright classification was null or of a kind ApplyClassified
            // does not handle, because each of the four handled kinds returns earlier.
            if (await IsImageWhiteAsync(imagePath))
            {
                result.Issue = DetectionIssue.WhiteImage;
                result.IsWhiteImage = true;
                result.Success = false;
                result.Message = "تصویر سفید است و بارکد خوانده نشد.";
                return result;
            }

            string rotatedPath = await CreateRotatedImageAsync(imagePath);
            if (!string.IsNullOrEmpty(rotatedPath))
            {
                OMRConsoleReader.OmrClassifyResult rotated = await BarcodeReader.GetClassifiedAsync(rotatedPath);
                try { File.Delete(rotatedPath); } catch { }

                if (rotated != null && rotated.Kind == OMRConsoleReader.OmrClassifyKind.Success)
                {
                    result.NeedsRotation = true;
                    result.IsUpsideDown = true;
                    result.Issue = DetectionIssue.UpsideDown;
                    result.Message = "پاسخنامه وارونه اسکن شده است! لطفاً پاسخنامه را اصلاح کنید.";
                    return result;
                }

                // The rotated copy did not succeed, so its classification is merged in. A
                // white-barcode or failure flag from it ends detection with that outcome.
                ApplyClassified(result, rotated);
                if (result.Success || result.IsWhiteBarcode || result.IsBarcodeUnreadable || result.IsTimeMarkFailed)
                    return result;
            }

            // Neither orientation gave a recognised outcome, or the rotated copy could not be
            // created.
            result.Success = false;
            result.Issue = DetectionIssue.Unknown;
            result.Message = "قرائت ناموفق بود";
            return result;
        }

        /// <summary>
        /// Copies the packed output and raw barcode, then sets the flag and Message for the kind.
        /// It only sets flags and never clears them, and kinds outside the four cases leave the
        /// flags and Message as they were.
        /// </summary>
        private static void ApplyClassified(DetectionResult result, OMRConsoleReader.OmrClassifyResult classified)
        {
            if (classified == null)
                return;

            result.BarcodeResult = classified.PackedOutput;
            result.RawBarcode = classified.Barcode;

            switch (classified.Kind)
            {
                case OMRConsoleReader.OmrClassifyKind.Success:
                    result.Success = true;
                    result.Issue = DetectionIssue.Success;
                    result.Message = "قرائت موفق";
                    break;
                case OMRConsoleReader.OmrClassifyKind.WhiteBarcode:
                    result.IsWhiteBarcode = true;
                    result.Message = "بارکد سفید است";
                    break;
                case OMRConsoleReader.OmrClassifyKind.BarcodeUnreadable:
                    result.IsBarcodeUnreadable = true;
                    result.Message = "بارکد قابل قرائت نیست";
                    break;
                case OMRConsoleReader.OmrClassifyKind.TimeMarkFailed:
                    result.IsTimeMarkFailed = true;
                    result.Message = "تایم‌مارک مشکل دارد";
                    break;
            }
        }

        /// <summary>
        /// Loads the image off the calling thread and returns HorizontalResolution truncated to an
        /// int, so 299.9 becomes 299. It returns 0 when the value is not positive or loading
        /// throws.
        /// </summary>
        private async Task<int> GetImageResolutionAsync(string imagePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using (Image img = Image.FromFile(imagePath))
                    {
                        if (img.HorizontalResolution > 0)
                            return (int)img.HorizontalResolution;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("خطا در خواندن رزولوشن تصویر: " + ex.Message, ex);
                }
                return 0;
            });
        }

        /// <summary>
        /// Samples a grid whose step is Width/50 (at least 1) in both directions; a 2480-pixel-wide
        /// page gives a step of 49 and 51 samples per row. A pixel counts as white when R, G and B
        /// all exceed 240, and the page counts as white above 95%. A load error yields false, so an
        /// unreadable file is never classed as white.
        /// </summary>
        private async Task<bool> IsImageWhiteAsync(string imagePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using (Bitmap bmp = new Bitmap(imagePath))
                    {
                        int sampleRate = Math.Max(1, bmp.Width / 50);
                        int whitePixels = 0;
                        int totalSamples = 0;

                        for (int y = 0; y < bmp.Height; y += sampleRate)
                        {
                            for (int x = 0; x < bmp.Width; x += sampleRate)
                            {
                                totalSamples++;
                                Color pixel = bmp.GetPixel(x, y);
                                if (pixel.R > 240 && pixel.G > 240 && pixel.B > 240)
                                    whitePixels++;
                            }
                        }

                        double whitePercent = (double)whitePixels / totalSamples * 100;
                        _logger.Debug($"درصد پیکسل‌های سفید تصویر: {whitePercent:F2}%");

                        return whitePercent > 95;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("خطا در تشخیص سفیدی تصویر: " + ex.Message, ex);
                    return false;
                }
            });
        }

        private async Task<string> CreateRotatedImageAsync(string sourcePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // The GUID name keeps concurrent calls from colliding, and the source
                    // extension is kept.
                    string tempPath = Path.Combine(Path.GetTempPath(), $"rotated_{Guid.NewGuid()}{Path.GetExtension(sourcePath)}");

                    using (Image img = Image.FromFile(sourcePath))
                    {
                        img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        img.Save(tempPath);
                    }

                    _logger.Debug("تصویر چرخش یافته ایجاد شد: " + tempPath);
                    return tempPath;
                }
                catch (Exception ex)
                {
                    _logger.Error("خطا در ایجاد تصویر چرخش یافته", ex);
                    // Callers treat null or empty as "no rotated copy" and skip the rotated read.
                    return null;
                }
            });
        }
    }
}
