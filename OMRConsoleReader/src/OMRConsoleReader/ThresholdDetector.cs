using OpenCvSharp;

namespace OMRConsoleReader
{
    /// <summary>
    /// Adaptive threshold calculation for detecting filled bubbles.
    /// </summary>
    public class ThresholdDetector
    {
        private Mat _grayImg;
        private DebugLogger _logger;

        public ThresholdDetector(Mat grayImg)
        {
            _grayImg = grayImg;
            _logger = DebugLogger.Instance;
        }

        /// <summary>
        /// Automatically calculates an adaptive threshold based on the mean brightness of bubbles in the first row.
        /// </summary>
        public int AutoDetectThreshold(List<Point> centers, int cellW)
        {
            // The sampling box stays 2 px inside the cell; cellW=20 gives radius 8.
            int radius = (cellW / 2) - 2;
            var brightnesses = new List<int>();

            // 📊 محاسبه چگالی (میانگین روشنایی) دایره ها در ردیف اول
            foreach (var pt in centers)
            {
                brightnesses.Add(GetMeanBrightness(pt.X, pt.Y, radius));
            }

            // With no centres there is nothing to measure, so a fixed 150 is returned.
            if (brightnesses.Count == 0) return 150; // Default fallback

            // After sorting ascending, the 70th-percentile entry stands for the paper and the
            // front of the list holds the darkest bubbles. With 10 samples the paper value is
            // index 7.
            brightnesses.Sort();
            
            // تعریف بر اساس اصل "اختلاف کنتراست" (Differential Contrast)
            // ما نمی گوییم خطوط دقیقا چند تا پیکسل تمیز هستند. ما می گویم:
            // "بیشتر دایره ها خالی هستند و کاغذ همگی پیکسل های سفيد هستند،
            // کدامیک از این دایره ها تیره تر از استاندارد کاغذ هستند؟ 
            // اختلاف تیرگی شان با سفيدی کاغذ چقدر است؟"
            
            // 1. اندازه گیری رنگ کاغذ (استاندارد) بر اساس صدک 70 روشنایی دایره ها
            int backgroundBrightness = brightnesses[(int)(brightnesses.Count * 0.7)]; // روشنآرین 30% تعدادشان واقعا سفید هستند
            
            // 2. تمام دایره هایی که تیره تر از (کاغذ - 24 واحد) هستند، یعنی پر شده اند!
            // اختلاف کنتراست باید حداقل 24 واحد باشد
            int minContrast = 24;
            // A bubble counts as filled only when it is at least 24 levels darker than the paper
            // estimate.
            var darkMarks = brightnesses.Where(b => b < (backgroundBrightness - minContrast)).ToList();

            if (darkMarks.Count == 0)
            {
                _logger.Warning($"No filled bubbles detected based on contrast. Page is likely empty.");
                // اگر تیره ای نبود، آستانه را تقریبا 70 واحد کمتر از کاغذ قرار میدهیم تا اگر کسی فوق العاده ضعیف نشانه زده باشد دیده شود
                int highSensitivityThreshold = Math.Max(80, Math.Min(165, backgroundBrightness - 70));
                // For example, paper 220 gives 150, while paper 140 gives 70 and is raised to the
                // floor of 80.
                return highSensitivityThreshold;
            }

            // 3. دایره پر شده واقعي: مابين تعداد کل دایره های تیره، تیره ترین ها را میگیریم (تمیز ترین های گروه تیره)
            int darkestCount = Math.Max(3, (int)(darkMarks.Count * 0.3)); // تیره ترین 30 درصد
            // darkMarks inherits the ascending order, so Take picks the darkest. It is never empty
            // here, and Take returns all of them when fewer than 3 exist.
            double darkMean = darkMarks.Take(darkestCount).Average();

            // 4. مرز پاکسازی: وسط روشنایی کاغذ و میانگین 30% تیره ترین ها
            // این مرز همیشه پایین تر از کاغذ و بالاتر از دایره های پر شده است.
            int threshold = (int)(darkMean + (backgroundBrightness - darkMean) * 0.5);
            
            _logger.Debug($"Background: {backgroundBrightness}, DarkMean: {darkMean:F1}, Threshold: {threshold}");

            // The threshold is clamped to 80..165. For example, paper 220 with a dark mean of 60
            // gives 60+160*0.5=140.
            return Math.Max(80, Math.Min(165, threshold));
        }

        /// <summary>
        /// Gets mean brightness of a rectangular region.
        /// </summary>
        private int GetMeanBrightness(int cx, int cy, int radius)
        {
            // The box is widened by 2 px on each side horizontally. Empty or off-image boxes read
            // as 255, the same as white paper, so they never look filled.
            int x1 = Math.Max(0, cx - radius - 2);
            int y1 = Math.Max(0, cy - radius);
            int x2 = Math.Min(_grayImg.Cols, cx + radius + 2);
            int y2 = Math.Min(_grayImg.Rows, cy + radius);

            if (x1 >= x2 || y1 >= y2) return 255;
            
            using (var roi = new Mat(_grayImg, new Rect(x1, y1, x2 - x1, y2 - y1)))
            {
                if (roi.Total() == 0) return 255;
                return (int)Cv2.Mean(roi).Val0;
            }
        }
    }
}
