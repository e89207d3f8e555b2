/*
 * Repairs the timing marks along the left and right edges of a scanned answer-sheet bitmap,
 * modifying the bitmap in place. RepairCore loads the embedded template, turns its percentage
 * positions into pixel centres for each column, finds dark blobs in a strip on each side, and
 * refines the expected mark size from those blobs. It then picks repair targets either by checking
 * each template position against the detected blobs, or by closeness to a user click. Each target
 * is wiped white and redrawn as a red, standard-size rectangle, and those rectangles are returned
 * so CommitBlack can later fill them near-black.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace OMRConsoleReader
{
    /// <summary>
    /// ترمیم تایم‌مارک‌هایی که در قرائت اتوماتیک پیدا نشدند.
    /// تنها ناحیه مربوط به هر تایم‌مارک با استاندارد الگو پاک و مجدداً ترسیم می‌شود.
    /// </summary>
    public static class TimeMarkPatcher
    {
        /// <summary>
        /// اسکن کل دو نوار و گزارش تایم‌مارک‌های ناقص برای ترمیم خودکار.
        /// </summary>
        public static TimeMarkRepairResult AutoRepair(Bitmap bmp) => RepairCore(bmp, null);

        /// <summary>
        /// ترمیم تایم‌مارکی که کاربر روی برگه کلیک کرده است.
        /// </summary>
        public static TimeMarkRepairResult RepairAtClick(Bitmap bmp, System.Drawing.Point click) => RepairCore(bmp, click);

        /// <summary>
        /// رنگ‌آمیزی مستطیل‌های قرمز روی تصویر اصل به رنگ مشکی.
        /// </summary>
        public static bool CommitBlack(Bitmap bmp, List<Rectangle> redRects)
        {
            // Returns false when there is nothing to paint, so the caller can tell that the bitmap
            // was left unchanged.
            if (bmp == null || redRects == null || redRects.Count == 0) return false;
            using (Graphics g = Graphics.FromImage(bmp))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(12, 12, 12)))
            {
                // Anti-aliasing is off, so filled edges stay hard and do not blend into the
                // surrounding pixels.
                g.SmoothingMode = SmoothingMode.None;
                foreach (var r in redRects)
                {
                    // Skips degenerate rectangles, such as ones that ClampCvRect shrank to zero
                    // size at an image border.
                    if (r.Width <= 0 || r.Height <= 0) continue;
                    g.FillRectangle(b, r);
                }
            }
            // Returns true even if every rectangle was skipped.
            return true;
        }

        /// <summary>
        /// A null click means automatic mode. Each early failure return sets only Message and
        /// leaves Ok untouched.
        /// </summary>
        private static TimeMarkRepairResult RepairCore(Bitmap bmp, System.Drawing.Point? click)
        {
            TimeMarkRepairResult res = new TimeMarkRepairResult();
            if (bmp == null) { res.Message = "تصویری برای ترمیم وجود ندارد."; return res; }

            TemplateData tpl = null;
            // Any exception from loading is swallowed and treated the same as a missing template.
            try { tpl = EmbeddedTemplate.Load(); } catch { }
            if (tpl == null) { res.Message = "قالب پاسخنامه بارگذاری نشد."; return res; }

            int imgW = bmp.Width;
            int imgH = bmp.Height;

            // Fallback template dimensions apply when the template reports zero or a negative
            // value.
            int tplW = (tpl.image_width > 0) ? tpl.image_width : 830;
            int tplH = (tpl.image_height > 0) ? tpl.image_height : 1144;

            double leftXPct = tpl.left_rect_x_percent > 0 ? tpl.left_rect_x_percent : 3.73;
            double rightXPct = tpl.right_rect_x_percent > 0 ? tpl.right_rect_x_percent : 96.27;

            // Column centres are clamped to [8, imgW-9]. For example, with imgW 830, 3.73% gives
            // 30.96, which rounds to 31, and 96.27% gives 799.
            int leftCx = Clamp((int)Math.Round(imgW * leftXPct / 100.0), 8, imgW - 9);
            int rightCx = Clamp((int)Math.Round(imgW * rightXPct / 100.0), 8, imgW - 9);

            // Uses the percentage width when present; otherwise it scales the template's pixel
            // cell width. For example, cell_w 20 with tplW 830 and imgW 1660 gives 40. The minimum
            // is 8.
            int expectedW = (tpl.cell_w_percent > 0)
                ? Math.Max(8, (int)Math.Round(imgW * tpl.cell_w_percent / 100.0))
                : Math.Max(8, (int)Math.Round(tpl.cell_w * imgW / (double)tplW));

            // For example, imgH 1144 at 1.195% gives 13.67, which rounds to 14 px between rows.
            // The minimum is 6.
            int spacingPx = (tpl.median_y_spacing_percent > 0)
                ? Math.Max(6, (int)Math.Round(imgH * tpl.median_y_spacing_percent / 100.0))
                : Math.Max(6, (int)Math.Round(imgH * 1.195 / 100.0));

            // ارتفاع اولیه خانه از فاصله ردیف‌های الگو به‌دست می‌آید.
            int expectedH = Math.Max(4, (int)Math.Round(spacingPx * 0.42));

            // ابتدا مراکز مستطیل‌های تشخیص، سپس مراکز سلول.
            List<double> leftYs = tpl.left_rect_center_y_percent;
            List<double> rightYs = tpl.right_rect_center_y_percent;
            // Each side falls back on its own, so the left column may use rectangle centres while
            // the right column uses target centres.
            if (leftYs == null || leftYs.Count == 0) leftYs = tpl.target_left_y_percent;
            if (rightYs == null || rightYs.Count == 0) rightYs = tpl.target_right_y_percent;
            // Both columns must have positions, even in click mode where only one column is used.
            if (leftYs == null || leftYs.Count == 0 || rightYs == null || rightYs.Count == 0)
            {
                res.Message = "موقعیت تایم‌مارک‌ها در قالب موجود نیست.";
                return res;
            }

            // The converted Mat is owned and disposed by this using block.
            using (Mat bgr = BitmapConverter.ToMat(bmp))
            {
                if (bgr.Empty()) { res.Message = "تبدیل تصویر ناموفق بود."; return res; }

                // For 3-channel input, canvas aliases bgr. For 1- or 4-channel input, it is a
                // converted copy, and disposeCanvas marks the copy as owned here so bgr is not
                // disposed twice.
                Mat canvas = bgr;
                bool disposeCanvas = false;
                if (bgr.Channels() == 1)
                {
                    canvas = new Mat();
                    Cv2.CvtColor(bgr, canvas, ColorConversionCodes.GRAY2BGR);
                    disposeCanvas = true;
                }
                else if (bgr.Channels() == 4)
                {
                    canvas = new Mat();
                    Cv2.CvtColor(bgr, canvas, ColorConversionCodes.BGRA2BGR);
                    disposeCanvas = true;
                }

                try
                {
                    // The strip width is at least four mark widths or 6% of the image width. For
                    // example, with imgW 830 and expectedW 17, it is max(68, 49) = 68.
                    int stripW = Math.Max(expectedW * 4, (int)(imgW * 0.06));
                    Rect leftStrip = new Rect(0, 0, Math.Min(stripW, imgW), imgH);
                    Rect rightStrip = new Rect(Math.Max(0, imgW - stripW), 0, Math.Min(stripW, imgW), imgH);

                    List<Rect> foundL = FindMarkRects(canvas, leftStrip);
                    List<Rect> foundR = FindMarkRects(canvas, rightStrip);

                    // Must run before targets are collected, because the match thresholds and the
                    // clearing size both depend on expectedW and expectedH.
                    RefineExpectedSize(foundL, foundR, ref expectedW, ref expectedH);

                    List<OpenCvSharp.Point> bad = new List<OpenCvSharp.Point>();
                    if (click.HasValue)
                        CollectClickCenters(click.Value, leftYs, rightYs, leftCx, rightCx, imgH, spacingPx, bad);
                    else
                    {
                        CollectBadCenters(foundL, leftYs, leftCx, imgH, expectedW, expectedH, bad);
                        CollectBadCenters(foundR, rightYs, rightCx, imgH, expectedW, expectedH, bad);
                    }

                    // Nothing to repair counts as success, and the bitmap is left untouched.
                    if (bad.Count == 0)
                    {
                        res.Ok = true;
                        res.Message = click.HasValue
                            ? "در ناحیه کلیک موقعیت تایم‌مارک پیدا نشد."
                            : "همه تایم‌مارک‌ها اندازه و موقعیت مناسب دارند.";
                        return res;
                    }

                    // ترمیم: ماسک پاک‌کردن بزرگ‌تر از ناحیه قبلی تا تیکه مجاور پاک شود.
                    int clearW = expectedW * 2;
                    // For example, with expectedW 17, expectedH 6 and spacingPx 14, the wiped area
                    // is 34×14, so it is at least one row tall.
                    int clearH = Math.Max(expectedH * 2, spacingPx);

                    foreach (var p in bad)
                    {
                        // A thickness of -1 fills the rectangle, so this whites out any fragments
                        // around the target.
                        Rect clearR = ClampCvRect(new Rect(p.X - clearW / 2, p.Y - clearH / 2, clearW, clearH), imgW, imgH);
                        Cv2.Rectangle(canvas, clearR, new Scalar(255, 255, 255), -1);

                        Rect markR = ClampCvRect(new Rect(p.X - expectedW / 2, p.Y - expectedH / 2, expectedW, expectedH), imgW, imgH);
                        // Scalar is in BGR order, so (0,0,220) is red. The clamped rectangle is
                        // also what CommitBlack fills later.
                        Cv2.Rectangle(canvas, markR, new Scalar(0, 0, 220), -1);
                        res.RedRects.Add(new System.Drawing.Rectangle(markR.X, markR.Y, markR.Width, markR.Height));
                    }

                    // The whole canvas, not just the repaired regions, is drawn back over the
                    // original bitmap.
                    using (Bitmap composited = BitmapConverter.ToBitmap(canvas))
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.DrawImage(composited, 0, 0, imgW, imgH);

                    res.Ok = true;
                    res.Message = click.HasValue
                        ? res.RedRects.Count + " تایم‌مارک در ناحیه کلیک با اندازه استاندارد (قرمز) ترمیم شد. تأیید کنید تا مشکی شود."
                        : res.RedRects.Count + " تایم‌مارک نامناسب با اندازه استاندارد (قرمز) ترمیم شد. تأیید کنید تا مشکی شود و قرائت انجام شود.";
                    return res;
                }
                finally
                {
                    // Runs on every exit from the try block, including the early success return,
                    // so the converted copy is always released.
                    if (disposeCanvas) canvas.Dispose();
                }
            }
        }

        /// <summary>
        /// نوار نزدیک‌تر به محل کلیک انتخاب می‌شود و تایم‌مارک‌هایی از آن نوار که در فاصله
        /// عمودی مجاز از کلیک قرار دارند (یا در نبود آن‌ها نزدیک‌ترین تایم‌مارک) برای ترمیم افزوده می‌شوند.
        /// </summary>
        private static void CollectClickCenters(System.Drawing.Point click, List<double> leftYs, List<double> rightYs,
            int leftCx, int rightCx, int h, int spacingPx, List<OpenCvSharp.Point> targets)
        {
            // Picks the column whose centre is horizontally nearer to the click. A tie goes to the
            // left column.
            bool useRight = Math.Abs(click.X - rightCx) < Math.Abs(click.X - leftCx);
            int cx = useRight ? rightCx : leftCx;
            List<double> yPercents = useRight ? rightYs : leftYs;
            if (yPercents == null || yPercents.Count == 0) return;

            // For example, spacingPx 14 gives a range of 17 px, so a click usually covers one to
            // three neighbouring rows.
            int clickRangePx = Math.Max((int)Math.Round(spacingPx * 1.2), 12);
            int nearestIdx = -1;
            int bestDy = int.MaxValue;
            List<int> cys = new List<int>();
            for (int i = 0; i < yPercents.Count; i++)
            {
                int cy = Clamp((int)Math.Round(h * yPercents[i] / 100.0), 0, h - 1);
                cys.Add(cy);
                int dy = Math.Abs(cy - click.Y);
                if (dy < bestDy) { bestDy = dy; nearestIdx = i; }
            }
            for (int i = 0; i < cys.Count; i++)
                if (Math.Abs(cys[i] - click.Y) <= clickRangePx)
                    targets.Add(new OpenCvSharp.Point(cx, cys[i]));
            // The nearest mark is used as a fallback only when none fell within range and it lies
            // within two row spacings. RepairCore passes an empty list, so the Count check means
            // nothing was added above.
            if (targets.Count == 0 && nearestIdx >= 0 && bestDy <= spacingPx * 2)
                targets.Add(new OpenCvSharp.Point(cx, cys[nearestIdx]));
        }

        /// <summary>
        /// اندازه خانه قرائت را از کل تایم‌مارک‌های (معمولاً سالم) این برگه به‌دست می‌آورد تا
        /// کانتورهای سیاهِ بلندِ متن سؤال (که در strip پیدا می‌شوند) دیگر نقش مبنا را بازی نکنند.
        /// </summary>
        private static void RefineExpectedSize(List<Rect> left, List<Rect> right, ref int markW, ref int markH)
        {
            List<Rect> all = left.Concat(right).ToList();
            // With fewer than six blobs, the template-derived sizes are kept unchanged.
            if (all.Count < 6) return;
            List<int> ws = all.Select(r => r.Width).OrderBy(v => v).ToList();
            List<int> hs = all.Select(r => r.Height).OrderBy(v => v).ToList();
            // Takes the upper median, Count/2. For example, widths 3,15,16,16,17,40 give medW 16.
            int medW = ws[ws.Count / 2];
            int medH = hs[hs.Count / 2];
            // Keeps values within 55–145% of the median. In the example that range is 8.8–23.2,
            // which leaves 15,16,16,17, and the result is plausW[2] = 16. Widths and heights are
            // filtered separately, so they may come from different blobs.
            List<int> plausW = ws.Where(v => v >= medW * 0.55 && v <= medW * 1.45).ToList();
            List<int> plausH = hs.Where(v => v >= medH * 0.55 && v <= medH * 1.45).ToList();
            if (plausW.Count >= 4) markW = Math.Max(6, plausW[plausW.Count / 2]);
            if (plausH.Count >= 4) markH = Math.Max(4, plausH[plausH.Count / 2]);
        }

        private static void CollectBadCenters(List<Rect> found, List<double> yPercents, int columnX,
            int imageH, int markW, int markH, List<OpenCvSharp.Point> bad)
        {
            // Area is kept at least 1 so the ratio test below stays meaningful.
            int expectedArea = Math.Max(1, markW * markH);
            // The search window is ±2 mark widths horizontally and ±2 mark heights vertically
            // around the expected centre.
            int maxX = Math.Max(markW, markW * 2);
            int maxY = Math.Max(markH, markH * 2);

            foreach (double yPct in yPercents)
            {
                int targetY = Clamp((int)Math.Round(imageH * yPct / 100.0), 0, imageH - 1);
                OpenCvSharp.Point target = new OpenCvSharp.Point(columnX, targetY);

                Rect? matched = null;
                int bestDist = int.MaxValue;
                foreach (var r in found)
                {
                    int cx = r.X + r.Width / 2;
                    int cy = r.Y + r.Height / 2;
                    int dx = Math.Abs(cx - columnX);
                    int dy = Math.Abs(cy - targetY);
                    if (dx <= maxX && dy <= maxY)
                    {
                        // Among blobs inside the window, the one with the smallest Manhattan
                        // distance to the target is chosen.
                        int dist = dx + dy;
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            matched = r;
                        }
                    }
                }

                // A position with no blob in the window is flagged as bad.
                bool isBad = !matched.HasValue;
                if (matched.HasValue)
                {
                    Rect r = matched.Value;
                    // With markW 16 and markH 6, a blob fails if it is wider than 26.4 or taller
                    // than 9.9, or if its area exceeds 211.2. A blob inside the search window can
                    // still fail the tighter offset checks: horizontal offset over markW, or
                    // vertical offset over 1.3×markH.
                    int area = r.Width * r.Height;
                    // بزرگ‌تر از اندازه مرجع
                    if (r.Width > markW * 1.65 || r.Height > markH * 1.65)
                        isBad = true;
                    // تیکه‌دار: مساحت چشمگیراً بیشتر از مرجع
                    else if (area > expectedArea * 2.2)
                        isBad = true;
                    // خانه بعدی یا قبلی سؤال به‌اشتباه تایم‌مارک پنداشته شده
                    else if (Math.Abs(r.X + r.Width / 2 - columnX) > markW)
                        isBad = true;
                    else if (Math.Abs(r.Y + r.Height / 2 - targetY) > markH * 1.3)
                        isBad = true;
                }
                // The template position, not the blob centre, is queued, so the redraw lands where
                // the template expects the mark.
                if (isBad)
                    bad.Add(target);
            }
        }

        private static List<Rect> FindMarkRects(Mat bgr, Rect strip)
        {
            List<Rect> result = new List<Rect>();
            // If the clamped strip is under 8 px on either side, an empty list is returned.
            strip = ClampCvRect(strip, bgr.Width, bgr.Height);
            if (strip.Width < 8 || strip.Height < 8) return result;

            using (Mat roi = new Mat(bgr, strip))
            using (Mat gray = new Mat())
            {
                if (roi.Channels() == 3)
                    Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                else
                    roi.CopyTo(gray);

                // The three thresholds are tried in order. A blob from a later threshold is kept
                // only if it overlaps no blob already found, so the darkest threshold's bounding
                // box wins.
                foreach (int thresh in new[] { 160, 180, 200 })
                {
                    using (Mat bin = new Mat())
                    {
                        // BinaryInv turns pixels at or below the threshold white, making dark ink
                        // the foreground for contour finding.
                        Cv2.Threshold(gray, bin, thresh, 255, ThresholdTypes.BinaryInv);
                        Cv2.FindContours(bin, out OpenCvSharp.Point[][] contours, out _,
                            RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                        foreach (var contour in contours)
                        {
                            double area = Cv2.ContourArea(contour);
                            // Contour area must be between 8 and 4000. The bounding box then needs
                            // width of at least 3 and height between 2 and 60.
                            if (area < 8 || area > 4000) continue;

                            Rect r = Cv2.BoundingRect(contour);
                            if (r.Width < 3 || r.Height < 2 || r.Height > 60) continue;

                            // Contours are relative to the strip, so the strip origin is added to
                            // get full-image coordinates.
                            Rect abs = new Rect(r.X + strip.X, r.Y + strip.Y, r.Width, r.Height);
                            if (!result.Any(e => Overlap(e, abs)))
                                result.Add(abs);
                        }
                    }
                }
            }
            return result;
        }

        private static bool Overlap(Rect a, Rect b)
        {
            int ix = Math.Max(a.X, b.X);
            int iy = Math.Max(a.Y, b.Y);
            int ix2 = Math.Min(a.X + a.Width, b.X + b.Width);
            int iy2 = Math.Min(a.Y + a.Height, b.Y + b.Height);
            // Rectangles count as overlapping only when they share more than 2 px on both axes, so
            // boxes that merely touch stay separate.
            return ix2 - ix > 2 && iy2 - iy > 2;
        }

        private static Rect ClampCvRect(Rect r, int w, int h)
        {
            // The origin is pulled inside the image and the far edge is cut at the border. For
            // example, x=-50 with width 30 becomes x=0 with width 0.
            int x = Clamp(r.X, 0, w - 1);
            int y = Clamp(r.Y, 0, h - 1);
            int width = Math.Max(0, Math.Min(r.X + r.Width, w) - x);
            int height = Math.Max(0, Math.Min(r.Y + r.Height, h) - y);
            return new Rect(x, y, width, height);
        }

        private static int Clamp(int v, int min, int max)
        {
            // Expects min ≤ max.
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }
    }
}
