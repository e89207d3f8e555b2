/*
 * Classifies a scanned answer-sheet image by checking for tilt and for a dark, full-height
 * vertical band, and records the verdict plus diagnostic numbers in one shared ScanQualityResult.
 * Inspect loads the image and shrinks it to a working copy. It then runs skew detection, streak
 * detection and message building in that order on the same result. Skew detection tries a
 * corner-darkness test first, then falls back to choosing between a paper-rectangle angle and a
 * median text-line angle. Streak detection finds runs of columns darker than their local median
 * and verifies the strongest one at the top, middle and bottom. BuildMessage maps the two flags to
 * a folder name, while a missing file, an unreadable image or an exception yields "05_Error".
 */
using OpenCvSharp;

namespace OMRConsoleReader;

/// <summary>
/// بازرسی کیفیت اسکن برگهٔ پاسخنامه قبل از قرائت گزینه‌ها.
/// دسته‌ها:
///   01_OK        — برگه سالم، خطی روی آن نیست.
///   02_Skewed    — برگه بیش از ۸ درجه کج روی شیشهٔ اسکنر است؛ گزینه‌ها خوانده نمی‌شوند.
///   03_ScannerLine — خط عمودی پررنگ و تمام‌قد، کثیفی/خراش هد اسکنر است.
///   04_Skewed_And_Line — هر دو شرط.
///   05_Error     — فایل یا تصویر خوانده نشد.
/// </summary>
public static class ScanQualityInspector
{
    /// <summary>
    /// Limit for the fallback path in DetectSkew: an estimated angle at or above it sets HasSkew.
    /// The corner path accepts angles from 4 degrees instead.
    /// </summary>
    private const double SkewHaltDegrees = 8.0;
    /// <summary>
    /// Longest side of the working image, so every pixel-based size below works on at most this
    /// many pixels per axis; for example a 2800x2000 scan gets scale 0.5 and becomes 1400x1000.
    /// </summary>
    private const int WorkMaxSide = 1400;

    /// <summary>
    /// Errors raised while reading or analysing are caught and reported as 05_Error rather than
    /// propagated, so callers always get a result with FolderName set.
    /// </summary>
    public static ScanQualityResult Inspect(string imagePath)
    {
        var result = new ScanQualityResult();
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            result.FolderName = "05_Error";
            result.Detail = "فایل یافت نشد.";
            result.Message = result.Detail;
            return result;
        }

        Mat? source = null;
        Mat? work = null;
        try
        {
            source = Cv2.ImRead(imagePath, ImreadModes.Color);
            // OpenCV's imread signals an undecodable file with an empty Mat rather than an
            // exception, so emptiness is checked explicitly.
            if (source == null || source.Empty())
            {
                result.FolderName = "05_Error";
                result.Detail = "خواندن تصویر ناموفق بود.";
                result.Message = result.Detail;
                return result;
            }

            // The order matters: DetectSkew may write Detail first, DetectVerticalStreak may
            // overwrite it, and BuildMessage reads both flags and fills Detail only if it is still
            // empty.
            work = Downscale(source);
            DetectSkew(work, result);
            DetectVerticalStreak(work, result);
            BuildMessage(result);
            return result;
        }
        catch (Exception ex)
        {
            result.FolderName = "05_Error";
            result.Detail = "خطا: " + ex.Message;
            result.Message = result.Detail;
            return result;
        }
        finally
        {
            // Downscale returns a new Mat in both of its branches, so the identity check only
            // prevents disposing the same object twice.
            if (work != null && work != source)
            {
                work.Dispose();
            }

            source?.Dispose();
        }
    }

    /// <summary>
    /// Scales proportionally so the longer side becomes WorkMaxSide, keeping each side at least 80
    /// pixels. For example, 4000x1000 becomes 1400x350, and 10000x100 becomes 1400x80 rather than
    /// 1400x14.
    /// </summary>
    private static Mat Downscale(Mat src)
    {
        int side = Math.Max(src.Cols, src.Rows);
        if (side <= WorkMaxSide)
        {
            // Returns a copy even when no resize is needed, so Inspect can dispose source and work
            // uniformly.
            return src.Clone();
        }

        double scale = WorkMaxSide / (double)side;
        var resized = new Mat();
        Cv2.Resize(src, resized, new OpenCvSharp.Size(Math.Max(80, (int)(src.Cols * scale)), Math.Max(80, (int)(src.Rows * scale))), 0, 0, InterpolationFlags.Linear);
        return resized;
    }

    private static void DetectSkew(Mat bgr, ScanQualityResult result)
    {
        // Both estimates are computed and stored for diagnostics even when the corner test decides
        // the outcome.
        double skewPaper = EstimateSkewFromPaper(bgr, out double paperFrac);
        double skewLines = EstimateSkewFromLines(bgr);

        result.PaperFraction = paperFrac;
        result.SkewFromPaper = skewPaper;
        result.SkewFromLines = skewLines;

        // The corner summary string is written into Detail whether or not the corner test
        // succeeds.
        bool cornerSkew = EstimateSkewFromCornerBlack(bgr, out double skewCorner, out string cornerDetail);
        if (!string.IsNullOrEmpty(cornerDetail))
        {
            result.Detail = cornerDetail;
        }
        if (cornerSkew)
        {
            result.SkewDegrees = skewCorner;
            result.HasSkew = true;
            return;
        }

        // در حالت عادی زاویهٔ مستطیلِ برگه معیار اصلی است.
        // اگر برگه قطع شده (کاغذ خیلی کوچک) خطوط متن اعتمادپذیرترند.
        double skew = paperFrac > 0.25 && paperFrac < 0.9 ? skewPaper : skewLines;
        // With paperFrac strictly between 0.25 and 0.9 the paper angle is used; at 0.6 the paper
        // angle applies, while at 0.95 or 0.2 the text-line angle applies.
        result.SkewDegrees = skew;
        result.HasSkew = skew >= SkewHaltDegrees;
    }

    /// <summary>
    /// کج واقعی برگه: دو گوشهٔ قطری مقابل هم مشکی می‌مانند و دو گوشهٔ دیگر روشن‌اند.
    /// </summary>
    private static bool EstimateSkewFromCornerBlack(Mat bgr, out double degrees, out string detail)
    {
        degrees = 0;
        detail = null;
        using var gray = new Mat();
        using var dark = new Mat();
        using var eroded = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        // Inverted binary threshold: gray values of 55 or less become 255, so dark marks
        // near-black pixels.
        Cv2.Threshold(gray, dark, 55, 255, ThresholdTypes.BinaryInv);
        // The kernel grows with image size and is forced odd so the element has a centre; a
        // 1400x1000 image gives 1000/90 = 11. Erosion removes dark regions narrower than the
        // kernel, leaving only broad dark areas.
        int kernel = Math.Max(7, Math.Min(gray.Cols, gray.Rows) / 90);
        if ((kernel & 1) == 0)
        {
            kernel++;
        }

        using (var structure = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(kernel, kernel)))
        {
            Cv2.Erode(dark, eroded, structure);
        }

        int cols = gray.Cols;
        int rows = gray.Rows;
        // Each corner patch is one eighth of the width and height, at least 28 pixels; 1400x1000
        // gives 175x125 patches.
        int cw = Math.Max(28, cols / 8);
        int ch = Math.Max(28, rows / 8);
        double tl = DarkFrac(eroded, 0, 0, cw, ch);
        double tr = DarkFrac(eroded, cols - cw, 0, cols, ch);
        double bl = DarkFrac(eroded, 0, rows - ch, cw, rows);
        double br = DarkFrac(eroded, cols - cw, rows - ch, cols, rows);
        detail = $"corners tl={tl:0.00} tr={tr:0.00} bl={bl:0.00} br={br:0.00}";

        double leftMin = Math.Min(tr, bl);
        double rightMin = Math.Min(tl, br);
        double leftMax = Math.Max(tl, br);
        double rightMax = Math.Max(tr, bl);
        // tilt requires top-right and bottom-left to be at least 18% dark, the darker of the other
        // two corners to be at most 45% of the weaker of that pair, and the pair sums to differ by
        // at least 0.22. For example, tr=0.5, bl=0.4, tl=0.1, br=0.05 passes, since 0.1 <= 0.18
        // and 0.9 >= 0.37.
        bool tilt = leftMin >= 0.18 && leftMax <= leftMin * 0.45 && tr + bl >= tl + br + 0.22;
        bool tiltOpposite = rightMin >= 0.18 && rightMax <= rightMin * 0.45 && tl + br >= tr + bl + 0.22;
        if (!tilt && !tiltOpposite)
        {
            return false;
        }

        // The flag picks which top corner the edge walk starts from.
        degrees = EstimateCornerSkewDegrees(eroded, tilt);
        // Corner evidence below 4 degrees is discarded, and DetectSkew falls back to the paper and
        // line estimates.
        if (degrees < 4)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fraction of nonzero pixels in the half-open box [x0,x1) x [y0,y1) after clamping to the
    /// image; a box that clamps to nothing yields 0.
    /// </summary>
    private static double DarkFrac(Mat binary, int x0, int y0, int x1, int y1)
    {
        x0 = Math.Max(0, x0);
        y0 = Math.Max(0, y0);
        x1 = Math.Min(binary.Cols, x1);
        y1 = Math.Min(binary.Rows, y1);
        int w = x1 - x0;
        int h = y1 - y0;
        if (w <= 0 || h <= 0)
        {
            return 0;
        }

        using var patch = new Mat(binary, new Rect(x0, y0, w, h));
        return Cv2.CountNonZero(patch) / (double)(w * h);
    }

    /// <summary>
    /// Walks single columns inward from the right edge (top-right/bottom-left case) or the left
    /// edge, along a top band of h/80 rows, while more than half the band is dark. The run length
    /// over the height gives the angle; with h=1000 and a run of 100, atan2(100,1000) is about 5.7
    /// degrees.
    /// </summary>
    private static double EstimateCornerSkewDegrees(Mat dark, bool topRightBottomLeft)
    {
        int w = dark.Cols;
        int h = dark.Rows;
        int band = Math.Max(2, h / 80);
        int shift = 0;
        if (topRightBottomLeft)
        {
            for (int x = w - 1; x >= 0; x--)
            {
                if (DarkFrac(dark, x, 0, x + 1, band) <= 0.5)
                {
                    break;
                }

                shift++;
            }
        }
        else
        {
            for (int x = 0; x < w; x++)
            {
                if (DarkFrac(dark, x, 0, x + 1, band) <= 0.5)
                {
                    break;
                }

                shift++;
            }
        }

        // The run is capped at a quarter of the width; at 1400x1000 that is 350 columns, or about
        // 19.3 degrees at most.
        shift = Math.Min(shift, Math.Max(1, w / 4));
        return Math.Atan2(shift, Math.Max(1, h)) * 180.0 / Math.PI;
    }

    /// <summary>
    /// برگه تقریباً روی کل شیشه می‌افتد؛ زاویهٔ مستطیل محاطی همان کج‌بودن برگه است.
    /// </summary>
    private static double EstimateSkewFromPaper(Mat bgr, out double paperFrac)
    {
        paperFrac = 0;
        using var gray = new Mat();
        using var blurred = new Mat();
        using var mask = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.GaussianBlur(gray, blurred, new OpenCvSharp.Size(5, 5), 0);
        // With the Otsu flag the passed threshold 0 is ignored and a global threshold is computed
        // from the histogram; brighter pixels become 255, and the largest external contour of that
        // mask is taken as the paper.
        Cv2.Threshold(blurred, mask, 0, 255, ThresholdTypes.Otsu);
        Cv2.FindContours(mask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        if (contours == null || contours.Length == 0)
        {
            return 0;
        }

        double area = (double)bgr.Cols * bgr.Rows;
        int best = -1;
        double bestArea = 0;
        for (int i = 0; i < contours.Length; i++)
        {
            double a = Cv2.ContourArea(contours[i]);
            if (a > bestArea)
            {
                bestArea = a;
                best = i;
            }
        }

        paperFrac = bestArea / area;
        // paperFrac is still reported to the caller when the contour is too small and the angle is
        // returned as 0.
        if (best < 0 || paperFrac < 0.28)
        {
            return 0;
        }

        var rect = Cv2.MinAreaRect(contours[best]);
        // The rectangle angle is folded to its distance from the nearest axis, so a rectangle
        // reported at 88 degrees reads as 2.
        return AxisDeviation(rect.Angle);
    }

    /// <summary>
    /// خطوط افقی متن داخل برگه را با HoughLinesP پیدا می‌کند و میانه زاویه‌شان را
    /// نسبت به محور افقی برمی‌گرداند.
    /// </summary>
    private static double EstimateSkewFromLines(Mat bgr)
    {
        using var gray = new Mat();
        using var edges = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.Canny(gray, edges, 50, 150);
        int minLen = Math.Max(40, (int)(Math.Min(bgr.Cols, bgr.Rows) * 0.32));
        // Probabilistic Hough with 1-pixel and 1-degree resolution, accumulator threshold 80,
        // minimum length minLen (32% of the shorter side, at least 40) and a maximum gap of 18
        // pixels.
        var lines = Cv2.HoughLinesP(edges, 1, Math.PI / 180, 80, minLen, 18);
        if (lines == null || lines.Length < 6)
        {
            return 0;
        }

        var angles = new List<double>(lines.Length);
        foreach (var l in lines)
        {
            double dx = l.P2.X - l.P1.X;
            double dy = l.P2.Y - l.P1.Y;
            if (Math.Sqrt(dx * dx + dy * dy) < minLen)
            {
                continue;
            }

            // The angle is mapped into [-90,90] and then its magnitude is taken; a 175-degree
            // segment becomes -5 and then 5.
            double a = Math.Abs(Normalize180(Math.Atan2(dy, dx) * 180.0 / Math.PI));
            if (a > 90)
            {
                a = 180 - a;
            }

            // فقط خطوط نزدیک به افقی (خطوط عمودی جدول/قاب برگه کنار گذاشته می‌شوند)
            if (a <= 12)
            {
                angles.Add(a);
            }
        }

        if (angles.Count < 6)
        {
            return 0;
        }

        angles.Sort();
        // Upper median of the sorted magnitudes; with 8 angles, index 4 is returned. Only
        // magnitude is kept, so the direction of tilt is not reported.
        return angles[angles.Count / 2];
    }

    /// <summary>
    /// Shifts by whole 180-degree steps into [-90,90]; 135 becomes -45 and -100 becomes 80.
    /// </summary>
    private static double Normalize180(double angle)
    {
        while (angle > 90)
        {
            angle -= 180;
        }

        while (angle < -90)
        {
            angle += 180;
        }

        return angle;
    }

    /// <summary>
    /// Distance to the nearest axis, in [0,45]: -80 gives mod 80 and then min(80,10) = 10.
    /// </summary>
    private static double AxisDeviation(double angle)
    {
        double mod = Math.Abs(angle) % 180;
        if (mod > 90)
        {
            mod = 180 - mod;
        }

        return Math.Min(mod, 90 - mod);
    }

    /// <summary>
    /// خط عمودی کثیفی هد: نوار تیرهٔ باریک و تمام‌قد که در بالا، وسط و پایین برگه
    /// از دو طرف خود تیره‌تر است.
    /// </summary>
    private static void DetectVerticalStreak(Mat bgr, ScanQualityResult result)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        int w = gray.Cols;
        int h = gray.Rows;
        if (w < 80 || h < 80)
        {
            return;
        }

        // ناحیهٔ امتحان: حذف حاشیه‌های برگه
        int gridLeft = (int)(w * 0.18);
        int gridRight = (int)(w * 0.82);
        int contentTop = (int)(h * 0.06);
        int contentBottom = (int)(h * 0.94);
        // Rows are sampled every evalStep rows; h=1000 gives a step of 2.
        int evalStep = Math.Max(1, h / 480);

        // Mean brightness per column over the content rows; only grid columns are filled, and only
        // grid columns are read later.
        var profile = new double[w];
        for (int x = gridLeft; x < gridRight; x++)
        {
            double sum = 0;
            int n = 0;
            for (int y = contentTop; y < contentBottom; y += evalStep)
            {
                sum += gray.At<byte>(y, x);
                n++;
            }

            profile[x] = n == 0 ? 255 : sum / n;
        }

        // The background for each column is the median of profile within ±half columns, excluding
        // the column itself and 4 columns either side. At w=1400, half is 20, and deviation is
        // positive where the column is darker than that median.
        int half = Math.Max(18, w / 70);
        var deviation = new double[w];
        for (int x = gridLeft; x < gridRight; x++)
        {
            var neighbours = new List<double>(half * 2);
            for (int i = x - half; i <= x + half; i++)
            {
                if (i < gridLeft || i >= gridRight || Math.Abs(i - x) <= 4)
                {
                    continue;
                }

                neighbours.Add(profile[i]);
            }

            if (neighbours.Count == 0)
            {
                continue;
            }

            neighbours.Sort();
            double background = neighbours[neighbours.Count / 2];
            deviation[x] = background - profile[x];
        }

        // At w=1400 an accepted cluster must be 7 to 63 columns wide.
        int minStreakWidth = Math.Max(5, w / 180);
        int maxStreakWidth = Math.Max(18, w / 22);
        var clusters = new List<StreakCluster>();
        int xi = gridLeft;
        while (xi < gridRight)
        {
            // Consecutive columns with deviation of at least 14 form one cluster, whose mean and
            // peak deviation are recorded.
            if (deviation[xi] < 14)
            {
                xi++;
                continue;
            }

            int start = xi;
            double sumDev = 0;
            double peakDev = 0;
            while (xi < gridRight && deviation[xi] >= 14)
            {
                sumDev += deviation[xi];
                if (deviation[xi] > peakDev)
                {
                    peakDev = deviation[xi];
                }

                xi++;
            }

            int width = xi - start;
            clusters.Add(new StreakCluster
            {
                Start = start,
                Width = width,
                Mean = sumDev / Math.Max(1, width),
                Peak = peakDev
            });
        }

        // The raw cluster count is stored even if no cluster passes the later checks.
        result.StreakClusterCount = clusters.Count;
        if (clusters.Count == 0)
        {
            if (string.IsNullOrEmpty(result.Detail))
            {
                result.Detail = "خط عمودی پهن و ممتد پیدا نشد.";
            }

            return;
        }

        StreakCluster? best = null;
        double bestScore = 0;
        foreach (var c in clusters)
        {
            if (c.Width < minStreakWidth || c.Width > maxStreakWidth)
            {
                continue;
            }

            if (c.Start < w * 0.18 || c.Start + c.Width > w * 0.82)
            {
                continue;
            }

            // Darkness is measured in three separate height bands; all three must pass, along with
            // at least 70% row continuity, before a cluster is scored.
            double top = BandDarkness(gray, c.Start, c.Start + c.Width, (int)(h * 0.07), (int)(h * 0.28), w);
            double mid = BandDarkness(gray, c.Start, c.Start + c.Width, (int)(h * 0.38), (int)(h * 0.62), w);
            double bot = BandDarkness(gray, c.Start, c.Start + c.Width, (int)(h * 0.72), (int)(h * 0.93), w);
            double continuity = YContinuity(gray, c.Start, c.Start + c.Width, contentTop, contentBottom, w);
            c.Top = top;
            c.Mid = mid;
            c.Bot = bot;
            if (top < 12 || mid < 14 || bot < 12 || continuity < 0.7)
            {
                continue;
            }

            // The score is the weakest band times the width; top 20, mid 30, bottom 16 and width
            // 10 give 160.
            double score = Math.Min(top, Math.Min(mid, bot)) * c.Width;
            if (score > bestScore)
            {
                bestScore = score;
                best = c;
            }
        }

        if (best == null)
        {
            // With no accepted cluster, the widest raw one (first on ties) is reported for
            // diagnostics, Detail is replaced, and HasVerticalStreak stays false.
            var first = clusters[0];
            foreach (var c in clusters)
            {
                if (c.Width > first.Width)
                {
                    first = c;
                }
            }

            result.StreakPeak = first.Peak;
            result.StreakWidthPx = first.Width;
            result.Detail = "رد شد: نوار تیره تمام‌قد با پهنای کافی نیست. width=" + first.Width + " minW=" + minStreakWidth;
            return;
        }

        result.StreakPeak = best.Peak;
        result.StreakWidthPx = best.Width;
        result.StreakTopCoverage = best.Top;
        result.StreakBottomCoverage = best.Bot;
        result.HasVerticalStreak = true;
        result.Detail = "خط هد: peak=" + best.Peak.ToString("0.0") + " width=" + best.Width
            + " top=" + best.Top.ToString("0.0") + " mid=" + best.Mid.ToString("0.0") + " bottom=" + best.Bot.ToString("0.0");
    }

    /// <summary>سهم ردیف‌هایی که میانگین نوار در آن‌ها دست‌کم ۱۲ واحد تیره‌تر از پس‌زمینهٔ دو طرف نوار است</summary>
    private static double YContinuity(Mat gray, int x0, int x1, int y0, int y1, int w)
    {
        // Compares the band mean on each sampled row (about 160 rows) with the average of two
        // single reference pixels beside the band, counting rows at least 12 darker.
        if (x1 <= x0 || y1 <= y0)
        {
            return 0;
        }

        // The reference pixels sit 12 columns outside each band edge, clamped to the image.
        int bgL = Math.Max(0, x0 - 12);
        int bgR = Math.Min(w - 1, x1 + 11);
        int rowStep = Math.Max(1, (y1 - y0) / 160);
        int dark = 0;
        int checkedRows = 0;
        for (int y = y0; y < y1; y += rowStep)
        {
            checkedRows++;
            double bandSum = 0;
            int n = 0;
            for (int x = x0; x < x1; x++)
            {
                bandSum += gray.At<byte>(y, x);
                n++;
            }

            double bg = (gray.At<byte>(y, bgL) + gray.At<byte>(y, bgR)) / 2.0;
            if (n > 0 && bg - bandSum / n >= 12)
            {
                dark++;
            }
        }

        if (checkedRows == 0)
        {
            return 0;
        }

        return dark / (double)checkedRows;
    }

    /// <summary>
    /// A class, not a struct, so assigning Top, Mid and Bot inside the foreach changes the listed
    /// instance. Start is inclusive, Mean and Peak are deviations, and Top/Mid/Bot are filled only
    /// for clusters passing the width and position checks.
    /// </summary>
    private sealed class StreakCluster
    {
        public int Start;
        public int Width;
        public double Mean;
        public double Peak;
        public double Top;
        public double Mid;
        public double Bot;
    }

    /// <summary>تیرگی میانگین باند عمودی نسبت به دو بازوی بیرون آن</summary>
    private static double BandDarkness(Mat gray, int x0, int x1, int y0, int y1, int w)
    {
        if (x1 <= x0 || y1 <= y0)
        {
            return 0;
        }

        // Each arm is three times the band width (at least 8), separated from the band by a
        // 3-pixel gap. A band over columns 10 to 20 gives a left arm [0,7) and a right arm
        // [23,50).
        int width = Math.Max(8, (x1 - x0) * 3);
        int left0 = Math.Max(0, x0 - width);
        int left1 = Math.Max(left0 + 1, x0 - 3);
        int right0 = Math.Min(w - 1, x1 + 3);
        int right1 = Math.Min(w, x1 + width);

        double peakSum = 0;
        double bgSum = 0;
        int peakN = 0;
        int bgN = 0;
        // Samples up to about 50 rows of the band.
        int rowStep = Math.Max(1, (y1 - y0) / 50);
        for (int y = y0; y < y1; y += rowStep)
        {
            for (int x = x0; x < x1; x++)
            {
                peakSum += gray.At<byte>(y, x);
                peakN++;
            }

            for (int x = left0; x < left1; x++)
            {
                bgSum += gray.At<byte>(y, x);
                bgN++;
            }

            for (int x = right0; x < right1; x++)
            {
                bgSum += gray.At<byte>(y, x);
                bgN++;
            }
        }

        if (peakN == 0 || bgN == 0)
        {
            return 0;
        }

        // Positive when the band is darker than its arms.
        return bgSum / bgN - peakSum / peakN;
    }

    /// <summary>
    /// The streak verdict takes precedence over skew alone, both together give 04, and only the OK
    /// path fills an empty Detail.
    /// </summary>
    private static void BuildMessage(ScanQualityResult result)
    {
        if (result.HasVerticalStreak && result.HasSkew)
        {
            result.FolderName = "04_Skewed_And_Line";
            result.Message = "برگه کج اسکن شده و خط عمودی هد کثیف اسکنر روی پاسخنامه افتاده است. اسکن متوقف شد.";
            return;
        }

        if (result.HasVerticalStreak)
        {
            result.FolderName = "03_ScannerLine";
            result.Message = "خط عمودی روی پاسخنامه دیده شد (معمولاً به‌خاطر کثیفی هد اسکنر). اسکن متوقف شد. هد را تمیز کنید و دوباره اسکن بگیرید.";
            return;
        }

        if (result.HasSkew)
        {
            result.FolderName = "02_Skewed";
            result.Message = $"برگه حدود {result.SkewDegrees:0.0} درجه کج اسکن شده و گزینه‌ها ممکن است خوانده نشوند. اسکن متوقف شد. برگه را صاف بگذارید.";
            return;
        }

        result.FolderName = "01_OK";
        if (string.IsNullOrEmpty(result.Detail))
        {
            result.Detail = "سالم: کجی و خط هد تشخیص داده نشد.";
        }

        result.Message = "سالم";
    }
}
