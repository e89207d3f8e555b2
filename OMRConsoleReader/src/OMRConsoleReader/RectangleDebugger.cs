/*
 * Saves numbered JPEG snapshots of each stage of finding dark marks in a vertical strip of an
 * image, and of left-right pairing and final row lines, into a RectangleDebug folder under the
 * shared logger's directory. Each public method returns at once when the logger's EnableLogging is
 * off. One per-instance counter prefixes every saved file, so files sort in the order the calls
 * ran, whether they come from DebugRegion for each side, DebugPairing or DebugTargetLines. Drawing
 * is done on clones converted to BGR, so coloured marks show on grayscale input and the caller's
 * Mat is not drawn on.
 */
using OpenCvSharp;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OMRConsoleReader
{
    /// <summary>
    /// ابزار دیباگ برای مستطیلهای سمت راست و چپ - نمایش مرحله به مرحله
    /// </summary>
    public class RectangleDebugger
    {
        private DebugLogger _logger;
        private string _sessionFolder;
        /// <summary>
        /// Counts saved files across all methods of this instance and is never reset, so a second
        /// DebugRegion call continues the numbering; if the left side saved seven files, the right
        /// side starts at 008.
        /// </summary>
        private int _stepCounter;

        public RectangleDebugger()
        {
            _logger = DebugLogger.Instance;
            _sessionFolder = Path.Combine(_logger.LogDirectory, "RectangleDebug");
            _stepCounter = 0;

            // The folder is created only if logging is on when the constructor runs.
            if (_logger.EnableLogging && !Directory.Exists(_sessionFolder))
            {
                Directory.CreateDirectory(_sessionFolder);
            }
        }

        /// <summary>
        /// ذخیره هر مرحله با نام مشخص و ترتیب عددی
        /// </summary>
        private void SaveStep(Mat image, string stepName, string description = null)
        {
            if (!_logger.EnableLogging || image == null) return;
            
            // The counter advances only when a file is actually written, because the early return
            // above skips it.
            _stepCounter++;
            // D3 pads to three digits: the seventh save with step name 05_left_contours becomes
            // 007_05_left_contours.jpg.
            string filename = $"{_stepCounter:D3}_{stepName}.jpg";
            string path = Path.Combine(_sessionFolder, filename);
            
            Cv2.ImWrite(path, image);
            _logger.Debug($"RectangleDebug: {filename} - {description ?? stepName}");
        }

        /// <summary>
        /// ذخیره تصویر با نقاط مشخص شده
        /// </summary>
        private void SaveWithPoints(Mat image, string stepName, List<Point> points, Scalar color, string description = null)
        {
            if (!_logger.EnableLogging || image == null) return;

            // Cloned and turned into three channels so the coloured circles are visible and the
            // caller's image is left as it was.
            Mat display = image.Clone();
            if (display.Channels() == 1)
            {
                Mat colored = new Mat();
                Cv2.CvtColor(display, colored, ColorConversionCodes.GRAY2BGR);
                display.Dispose();
                display = colored;
            }

            foreach (var pt in points)
            {
                // Each point is drawn as a filled dot of radius 3 plus a ring of radius 5 and
                // thickness 2.
                Cv2.Circle(display, pt, 3, color, -1);
                Cv2.Circle(display, pt, 5, color, 2);
            }

            SaveStep(display, stepName, description);
            display.Dispose();
        }

        /// <summary>
        /// دیباگ ROI با تقسیم مراحل جداگانه
        /// </summary>
        public void DebugRegion(Mat originalImg, int xStartPercent, int xEndPercent, int threshold, string side)
        {
            if (!_logger.EnableLogging) return;

            int width = originalImg.Width;
            int height = originalImg.Height;
            // The percentages are turned into pixel columns and truncated: width 1000 with 5 to 15
            // gives xStart 50, xEnd 150 and a strip 100 pixels wide.
            int xStart = (int)(width * xStartPercent / 100.0);
            int xEnd = (int)(width * xEndPercent / 100.0);

            _logger.Debug($"========== Debugging {side} region (x={xStartPercent}%-{xEndPercent}%, threshold={threshold}) ==========");

            // مرحله 1: تصویر اصلی با کادر منطقه
            Mat originalWithBox = originalImg.Clone();
            if (originalWithBox.Channels() == 1)
            {
                Mat colored = new Mat();
                Cv2.CvtColor(originalWithBox, colored, ColorConversionCodes.GRAY2BGR);
                originalWithBox.Dispose();
                originalWithBox = colored;
            }
            // The green box spans the full image height because the strip always starts at row 0.
            Cv2.Rectangle(originalWithBox, new Rect(xStart, 0, xEnd - xStart, height), new Scalar(0, 255, 0), 2);
            Cv2.PutText(originalWithBox, $"{side} Region ({xStartPercent}%-{xEndPercent}%)", 
                        new Point(xStart + 5, 30), HersheyFonts.HersheySimplex, 0.6, new Scalar(0, 255, 0), 2);
            SaveStep(originalWithBox, $"01_{side}_region_highlight", $"Region {xStartPercent}%-{xEndPercent}% highlighted");
            originalWithBox.Dispose();

            // مرحله 2: ROI جدا شده
            using Mat roi = new Mat(originalImg, new Rect(xStart, 0, xEnd - xStart, height));
            // The ROI built from originalImg and a Rect shares pixel data with the original rather
            // than copying it, and it is disposed by the using declaration when the method ends.
            SaveStep(roi, $"02_{side}_roi", $"ROI cropped from {xStartPercent}%-{xEndPercent}%");

            // مرحله 3: خاکستری
            Mat gray = new Mat();
            // Three-channel input is converted to gray; any other channel count is copied
            // unchanged.
            if (roi.Channels() == 3)
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
            else
                roi.CopyTo(gray);
            SaveStep(gray, $"03_{side}_gray", "Grayscale conversion");

            // مرحله 4: باینری (threshold)
            Mat binary = new Mat();
            // BinaryInv sets pixels above the threshold to 0 and the rest to 255, so dark marks
            // become white foreground, which FindContours treats as objects.
            Cv2.Threshold(gray, binary, threshold, 255, ThresholdTypes.BinaryInv);
            SaveStep(binary, $"04_{side}_binary_th{threshold}", $"Binary after threshold={threshold} (inverted: dark=white)");

            // مرحله 5: کانتورها روی باینری
            Cv2.FindContours(binary, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            // RetrievalModes.External keeps only outermost contours, so holes inside a filled mark
            // are not counted as extra contours.
            _logger.Debug($"Found {contours.Length} contours in {side} region");

            Mat contoursImg = roi.Clone();
            if (contoursImg.Channels() == 1)
            {
                Mat colored = new Mat();
                Cv2.CvtColor(contoursImg, colored, ColorConversionCodes.GRAY2BGR);
                contoursImg.Dispose();
                contoursImg = colored;
            }

            // رسم کانتورها با رنگهای متفاوت
            Scalar[] colors = { new Scalar(0, 0, 255), new Scalar(0, 255, 0), new Scalar(255, 0, 0), 
                                new Scalar(0, 255, 255), new Scalar(255, 0, 255), new Scalar(255, 255, 0) };
            
            int colorIdx = 0;
            int validCount = 0;
            foreach (var cnt in contours)
            {
                double area = Cv2.ContourArea(cnt);
                // Contours under 20 square pixels are dropped as specks; step 6 applies the same
                // cut so its list covers the same marks.
                if (area < 20) continue;
                
                validCount++;
                // The six colours repeat, so the seventh kept contour reuses red.
                var color = colors[colorIdx % colors.Length];
                Cv2.DrawContours(contoursImg, new[] { cnt }, -1, color, 2);
                
                var M = Cv2.Moments(cnt);
                // The centroid is M10/M00 and M01/M00; the M00 check avoids dividing by zero for a
                // degenerate contour.
                if (M.M00 != 0)
                {
                    int cx = (int)(M.M10 / M.M00);
                    int cy = (int)(M.M01 / M.M00);
                    Cv2.Circle(contoursImg, new Point(cx, cy), 3, color, -1);
                    Cv2.PutText(contoursImg, $"{validCount}", new Point(cx + 5, cy - 5), 
                                HersheyFonts.HersheySimplex, 0.4, color, 1);
                }
                colorIdx++;
            }
            Cv2.PutText(contoursImg, $"Contours: {validCount} (area>=20)", new Point(10, 30), 
                        HersheyFonts.HersheySimplex, 0.6, new Scalar(255, 255, 255), 1);
            SaveStep(contoursImg, $"05_{side}_contours", $"{validCount} valid contours");
            contoursImg.Dispose();

            // مرحله 6: نقاط مرکز خام (قبل از align)
            List<Point> rawCenters = new List<Point>();
            List<double> rawAreas = new List<double>();
            List<int> rawIDs = new List<int>();
            int counter = 0;

            foreach (var cnt in contours)
            {
                double area = Cv2.ContourArea(cnt);
                if (area < 20) continue;

                var M = Cv2.Moments(cnt);
                if (M.M00 != 0)
                {
                    // xStart is added to move the centroid from ROI coordinates to full-image
                    // coordinates; y needs no shift since the ROI starts at row 0.
                    int cx = xStart + (int)(M.M10 / M.M00);
                    int cy = (int)(M.M01 / M.M00);
                    rawCenters.Add(new Point(cx, cy));
                    rawAreas.Add(area);
                    // IDs are 1-based and rise only for contours that got a centre.
                    rawIDs.Add(counter + 1);
                    counter++;
                }
            }

            // نمایش مراکز خام
            Mat rawViz = originalImg.Clone();
            if (rawViz.Channels() == 1)
            {
                Mat colored = new Mat();
                Cv2.CvtColor(rawViz, colored, ColorConversionCodes.GRAY2BGR);
                rawViz.Dispose();
                rawViz = colored;
            }

            for (int i = 0; i < rawCenters.Count; i++)
            {
                var color = colors[i % colors.Length];
                Cv2.Circle(rawViz, rawCenters[i], 4, color, -1);
                Cv2.PutText(rawViz, rawIDs[i].ToString(), 
                            new Point(rawCenters[i].X + 5, rawCenters[i].Y - 5), 
                            HersheyFonts.HersheySimplex, 0.4, color, 1);
            }
            Cv2.PutText(rawViz, $"Raw Centers: {rawCenters.Count}", new Point(10, 30), 
                        HersheyFonts.HersheySimplex, 0.6, new Scalar(0, 255, 255), 1);
            SaveStep(rawViz, $"06_{side}_raw_centers", $"{rawCenters.Count} raw centers before alignment");
            rawViz.Dispose();

            // مرحله 7: align عمودی
            if (rawCenters.Count > 0)
            {
                // The common x is the median of the centre x values, taking the upper middle for
                // even counts: [98, 101, 103, 140] gives index 2, so 103. With no centres this
                // whole step is skipped and the counter does not advance.
                var xs = rawCenters.Select(p => p.X).OrderBy(x => x).ToList();
                int commonX = xs[xs.Count / 2];
                // Every centre keeps its own y but takes commonX, so one stray x such as 140 does
                // not move the column.
                var aligned = rawCenters.Select(p => new Point(commonX, p.Y)).ToList();

                Mat alignedViz = originalImg.Clone();
                if (alignedViz.Channels() == 1)
                {
                    Mat colored = new Mat();
                    Cv2.CvtColor(alignedViz, colored, ColorConversionCodes.GRAY2BGR);
                    alignedViz.Dispose();
                    alignedViz = colored;
                }

                for (int i = 0; i < aligned.Count; i++)
                {
                    var color = colors[i % colors.Length];
                    Cv2.Circle(alignedViz, aligned[i], 4, color, -1);
                    Cv2.Circle(alignedViz, aligned[i], 6, color, 1);
                    Cv2.PutText(alignedViz, (i + 1).ToString(), 
                                new Point(aligned[i].X + 5, aligned[i].Y - 5), 
                                HersheyFonts.HersheySimplex, 0.4, color, 1);
                }
                // A cyan vertical line marks commonX over the full image height.
                Cv2.Line(alignedViz, new Point(commonX, 0), new Point(commonX, height), 
                         new Scalar(255, 255, 0), 1);
                Cv2.PutText(alignedViz, $"Aligned Centers (commonX={commonX})", new Point(10, 30), 
                            HersheyFonts.HersheySimplex, 0.6, new Scalar(0, 255, 255), 1);
                SaveStep(alignedViz, $"07_{side}_aligned_centers", $"{aligned.Count} centers after X alignment");
                alignedViz.Dispose();
            }

            // gray and binary are released here; roi is released by its using declaration.
            gray.Dispose();
            binary.Dispose();
        }

        /// <summary>
        /// دیباگ تطابق چپ و راست
        /// </summary>
        public void DebugPairing(Mat originalImg, List<Point> leftCenters, List<Point> rightCenters, 
                                  List<Point> pairedLeft, List<Point> pairedRight)
        {
            // Returns before cloning, so nothing is allocated while logging is off.
            if (!_logger.EnableLogging) return;

            Mat pairingViz = originalImg.Clone();
            if (pairingViz.Channels() == 1)
            {
                Mat colored = new Mat();
                Cv2.CvtColor(pairingViz, colored, ColorConversionCodes.GRAY2BGR);
                pairingViz.Dispose();
                pairingViz = colored;
            }

            // رسم تمام چپها با رنگ سبز
            foreach (var pt in leftCenters)
            {
                // All left centres are filled green and all right centres filled blue (Scalar is
                // in BGR order), whether or not they were paired.
                Cv2.Circle(pairingViz, pt, 4, new Scalar(0, 255, 0), -1);
            }

            // رسم تمام راستها با رنگ آبی
            foreach (var pt in rightCenters)
            {
                Cv2.Circle(pairingViz, pt, 4, new Scalar(255, 0, 0), -1);
            }

            // رسم خطوط تطابق با رنگ قرمز
            for (int i = 0; i < pairedLeft.Count && i < pairedRight.Count; i++)
            {
                Cv2.Line(pairingViz, pairedLeft[i], pairedRight[i], new Scalar(0, 0, 255), 1);
                // Paired points also get a yellow ring, which tells them apart from unpaired ones.
                Cv2.Circle(pairingViz, pairedLeft[i], 5, new Scalar(0, 255, 255), 1);
                Cv2.Circle(pairingViz, pairedRight[i], 5, new Scalar(0, 255, 255), 1);
            }

            // The Paired figure is pairedLeft.Count, whatever the length of pairedRight.
            Cv2.PutText(pairingViz, $"Left: {leftCenters.Count}, Right: {rightCenters.Count}, Paired: {pairedLeft.Count}", 
                        new Point(10, 30), HersheyFonts.HersheySimplex, 0.6, new Scalar(255, 255, 255), 1);
            // The fixed step name means each call makes a new file that differs only in its
            // counter prefix.
            SaveStep(pairingViz, "08_pairing_result", "Left-Right pairing result");
            pairingViz.Dispose();
        }

        /// <summary>
        /// دیباگ خطوط هدف
        /// </summary>
        public void DebugTargetLines(Mat originalImg, List<Point> targetLefts, List<Point> targetRights)
        {
            // Returns before cloning when logging is off.
            if (!_logger.EnableLogging) return;

            Mat targetViz = originalImg.Clone();
            if (targetViz.Channels() == 1)
            {
                Mat colored = new Mat();
                Cv2.CvtColor(targetViz, colored, ColorConversionCodes.GRAY2BGR);
                targetViz.Dispose();
                targetViz = colored;
            }

            // رسم خطوط هدف با رنگ سبز
            for (int i = 0; i < targetLefts.Count && i < targetRights.Count; i++)
            {
                Cv2.Line(targetViz, targetLefts[i], targetRights[i], new Scalar(0, 255, 0), 2);
                Cv2.Circle(targetViz, targetLefts[i], 5, new Scalar(0, 0, 255), -1);
                Cv2.Circle(targetViz, targetRights[i], 5, new Scalar(0, 0, 255), -1);
                // The 1-based row number is placed 20 pixels left of the row's left endpoint.
                Cv2.PutText(targetViz, (i + 1).ToString(), 
                            new Point(targetLefts[i].X - 20, targetLefts[i].Y), 
                            HersheyFonts.HersheySimplex, 0.4, new Scalar(0, 255, 255), 1);
            }

            // The caption counts targetLefts, even if targetRights is shorter.
            Cv2.PutText(targetViz, $"Target Lines: {targetLefts.Count} rows", new Point(10, 30), 
                        HersheyFonts.HersheySimplex, 0.6, new Scalar(0, 255, 255), 1);
            // The fixed name 09_target_lines always sorts after the pairing image from the same
            // run, because the counter prefix keeps growing.
            SaveStep(targetViz, "09_target_lines", $"Final {targetLefts.Count} target rows");
            targetViz.Dispose();
        }
    }
}
