/*
 * Finds small dark marks in a vertical strip of a scanned image and returns their centroids in
 * full-image coordinates. FindRectanglesInRegion crops the strip and binarizes it. It keeps
 * contours whose area is near the median area and whose shape is not too elongated, then caps the
 * count at 80. AlignCentersX and RemoveYOutliers take that list of centers to snap them to one
 * column or drop stray rows. SaveDebugImage draws the result only when logging is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace OMRConsoleReader
{
    public class RectangleDetector
    {
        /// <summary>
        /// Image scanned by FindRectanglesInRegion; SaveDebugImage draws on the image passed to it
        /// instead.
        /// </summary>
        private Mat _img;
        private DebugLogger _logger;

        public RectangleDetector(Mat img)
        {
            _img = img;
            _logger = DebugLogger.Instance;
        }

        /// <summary>
        /// Percents are of the image width. Both out lists are created on entry, so every early
        /// return hands the caller empty lists. The threshold is the gray level at or below which a
        /// pixel counts as ink.
        /// </summary>
        public void FindRectanglesInRegion(double xStartPercent, double xEndPercent, out List<Point> centers, out List<double> areas, int threshold = 180)
        {
            centers = new List<Point>();
            areas = new List<double>();

            int h = _img.Rows;
            int w = _img.Cols;

            // Values are truncated to int: with w = 2000, 2.5% gives x1 = 50 and 7.5% gives x2 =
            // 150, a 100-pixel-wide strip.
            int x1 = (int)(w * xStartPercent / 100.0);
            int x2 = (int)(w * xEndPercent / 100.0);

            _logger.Debug($"FindRectanglesInRegion: xStart={xStartPercent}%, xEnd={xEndPercent}%, " +
                         $"x1={x1}, x2={x2}, w={w}, h={h}, threshold={threshold}");

            // A zero or negative width would give an invalid Rect for the region below.
            if (x2 <= x1)
            {
                _logger.Warning($"Invalid region: x1={x1}, x2={x2}");
                return;
            }

            // The strip spans the full height from row 0, so Y coordinates found in it need no
            // offset later.
            using var roi = new Mat(_img, new Rect(x1, 0, x2 - x1, h));
            
            using var gray = new Mat();
            using var bin = new Mat();
            
            if (roi.Channels() == 3)
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
            else
                roi.CopyTo(gray);

            _logger.SaveImage(gray, $"roi_{xStartPercent}_{xEndPercent}_th{threshold}", "ROI region");

            // BinaryInv turns pixels at or below the threshold white (255) and brighter ones
            // black, so dark marks become the foreground that FindContours traces.
            Cv2.Threshold(gray, bin, threshold, 255, ThresholdTypes.BinaryInv);
            _logger.SaveImage(bin, $"binary_{xStartPercent}_{xEndPercent}_th{threshold}", "Binary image after threshold");

            // External mode keeps only outer outlines, so a hole inside a mark does not yield a
            // second contour.
            Cv2.FindContours(bin, out Point[][] contours, out HierarchyIndex[] hierarchy, 
                            RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            _logger.Debug($"Found {contours.Length} contours");

            // A very large contour count, typically from a noisy threshold, ends the call with
            // empty lists.
            if (contours.Length > 2500)
            {
                _logger.Warning($"Too many contours ({contours.Length}) in region — skip this threshold");
                return;
            }

            var candidateContours = new List<ContourInfo>();
            
            foreach (var contour in contours)
            {
                double area = Cv2.ContourArea(contour);

                // Specks under 15 pixels of area are dropped before the statistics so they do not
                // pull the median down.
                if (area < 15) continue;

                Rect boundingRect = Cv2.BoundingRect(contour);
                double width = boundingRect.Width;
                double height = boundingRect.Height;
                double aspectRatio = height > 0 ? width / height : 1.0;

                var moments = Cv2.Moments(contour);
                // A zero M00 would divide by zero in the centroid below.
                if (moments.M00 == 0) continue;

                // The centroid is in strip coordinates; adding x1 maps X back to the full image.
                int cx = x1 + (int)(moments.M10 / moments.M00);
                int cy = (int)(moments.M01 / moments.M00);

                candidateContours.Add(new ContourInfo
                {
                    Center = new Point(cx, cy),
                    Area = area,
                    Width = (int)width,
                    Height = (int)height,
                    AspectRatio = aspectRatio,
                    BoundingRect = boundingRect
                });

                _logger.Debug($"Candidate: area={area:F1}, w={width:F0}, h={height:F0}, aspect={aspectRatio:F2}, center=({cx},{cy})");
            }

            if (candidateContours.Count == 0)
            {
                _logger.Debug($"No candidates found in region {xStartPercent}%-{xEndPercent}%");
                return;
            }

            var areasList = candidateContours.Select(c => c.Area).OrderBy(a => a).ToList();
            // Index Count/2 picks the upper middle for even counts: areas 20, 30, 40, 100 give a
            // median of 40, so the window below is 20 to 80 and the 100 contour is rejected.
            double medianArea = areasList[areasList.Count / 2];

            double meanArea = areasList.Average();
            // Mean and standard deviation are only written to the log; the filter uses the median
            // alone.
            double stdArea = Math.Sqrt(areasList.Select(a => Math.Pow(a - meanArea, 2)).Average());

            double minArea = medianArea * 0.5;
            double maxArea = medianArea * 2.0;

            _logger.Debug($"Area stats: median={medianArea:F1}, mean={meanArea:F1}, std={stdArea:F1}");
            _logger.Debug($"Accepting areas between {minArea:F1} and {maxArea:F1}");

            foreach (var contour in candidateContours)
            {
                bool areaOk = contour.Area >= minArea && contour.Area <= maxArea;
                // Width over height between 0.2 and 5.0 accepts marks up to five times wider than
                // tall or taller than wide.
                bool aspectOk = contour.AspectRatio >= 0.2 && contour.AspectRatio <= 5.0;

                if (areaOk && aspectOk)
                {
                    centers.Add(contour.Center);
                    areas.Add(contour.Area);
                    _logger.Debug($"ACCEPTED: area={contour.Area:F1}, center=({contour.Center.X},{contour.Center.Y})");
                }
                else
                {
                    _logger.Debug($"REJECTED: area={contour.Area:F1} (areaOk={areaOk}, aspectOk={aspectOk})");
                }
            }

            _logger.Debug($"Region {xStartPercent}%-{xEndPercent}%: total contours={contours.Length}, " +
                         $"candidates={candidateContours.Count}, accepted={centers.Count}");

            if (centers.Count > 80)
            {
                // Out parameters cannot be captured in a lambda, so the list is copied to a local
                // reference first; pairing by index keeps each area with its center.
                var srcAreas = areas;
                // Keeps the 80 centers with the smallest Y, the topmost ones, and leaves both
                // lists in Y order; below the cap they stay in contour order.
                var top = centers
                    .Select((p, i) => new { P = p, A = srcAreas[i] })
                    .OrderBy(x => x.P.Y)
                    .Take(80)
                    .ToList();

                centers.Clear();
                areas.Clear();
                foreach (var t in top)
                {
                    centers.Add(t.P);
                    areas.Add(t.A);
                }

                _logger.Warning($"Capped time-mark candidates to {centers.Count}");
            }

            _logger.Debug($"Final: Found {centers.Count} centers in region {xStartPercent}%-{xEndPercent}%");
        }

        public List<Point> AlignCentersX(List<Point> centers)
        {
            if (centers.Count == 0) return new List<Point>();

            var xValues = centers.Select(p => p.X).OrderBy(x => x).ToList();
            // For an even count this takes the upper middle value.
            int commonX = xValues[xValues.Count / 2]; // Median

            _logger.Debug($"AlignCentersX: commonX={commonX}");

            // Every point gets the same X with its Y unchanged, so the output keeps the input's
            // count and order.
            return centers.Select(p => new Point(commonX, p.Y)).ToList();
        }

        public List<Point> RemoveYOutliers(List<Point> centers, double sigmaThreshold = 3.0)
        {
            // With fewer than three points the caller's own list is returned, not a copy.
            if (centers.Count < 3) return centers;

            var yValues = centers.Select(p => (double)p.Y).ToList();
            double meanY = yValues.Average();
            double stdDevY = Math.Sqrt(yValues.Select(y => Math.Pow(y - meanY, 2)).Average());

            // When all Y values are equal the deviation is 0 and every point passes, since each
            // distance is also 0.
            var filtered = centers.Where(p => Math.Abs(p.Y - meanY) <= sigmaThreshold * stdDevY).ToList();

            _logger.Debug($"RemoveYOutliers: {centers.Count} -> {filtered.Count} (meanY={meanY:F1}, stdDev={stdDevY:F1})");

            return filtered;
        }

        public void SaveDebugImage(Mat originalImg, List<Point> centers, string name)
        {
            if (!_logger.EnableLogging) return;

            try
            {
                // Drawing on a clone leaves the caller's image untouched; a gray image is
                // converted to BGR so the colored markers show.
                using var img = originalImg.Clone();
                
                if (img.Channels() == 1)
                    Cv2.CvtColor(img, img, ColorConversionCodes.GRAY2BGR);
                
                foreach (var p in centers)
                {
                    // Colors are BGR: a filled red dot of radius 4 inside a yellow ring of radius
                    // 6.
                    Cv2.Circle(img, p, 4, new Scalar(0, 0, 255), -1, LineTypes.Link8, 0);
                    Cv2.Circle(img, p, 6, new Scalar(0, 255, 255), 1, LineTypes.Link8, 0);
                }

                Cv2.PutText(img, $"Found {centers.Count} rectangles", new Point(10, 30),
                           HersheyFonts.HersheySimplex, 0.6, new Scalar(255, 255, 0), 1, LineTypes.Link8, false);
                
                _logger.SaveImage(img, name, $"Rectangle detection result - {centers.Count} rectangles");
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings, not thrown, so debug output cannot stop
                // detection.
                _logger.Warning($"Failed to save debug image: {ex.Message}");
            }
        }

        /// <summary>
        /// Per-contour measurements; only Center, Area and AspectRatio are read by the filter.
        /// </summary>
        private class ContourInfo
        {
            public Point Center { get; set; }
            public double Area { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public double AspectRatio { get; set; }
            public Rect BoundingRect { get; set; }
        }
    }
}
