using OpenCvSharp;

namespace OMRConsoleReader
{
    /// <summary>
    /// Detects OMR mark positions with flexible row support.
    /// Adaptive design: Works with any row count (1 row, 15 rows, 25 rows, etc.)
    /// </summary>
    public class TimeMarkDetector
    {
        private TemplateData _template;
        private RectangleDetector _rectDetector;
        private PairingEngine _pairingEngine;
        private DebugLogger _logger;

        public TimeMarkDetector(Mat img, TemplateData template)
        {
            _template = template;
            _logger = DebugLogger.Instance;
            _rectDetector = new RectangleDetector(img);
            _pairingEngine = new PairingEngine();
        }

        /// <summary>
        /// Gets all reference line center points (left and right).
        /// </summary>
        private void GetAllReferenceLines(Mat cv_img, double leftStartPercent, double leftEndPercent,
            double rightStartPercent, double rightEndPercent, out List<Point> leftCenters, out List<Point> rightCenters, int threshold = 180)
        {
            // Step 1: Find rectangles in left column (raw centers)
            _rectDetector.FindRectanglesInRegion(leftStartPercent, leftEndPercent,
                out List<Point> rawLeftCenters, out List<double> leftAreas, threshold);
            
            // Step 2: Find rectangles in right column (raw centers)
            _rectDetector.FindRectanglesInRegion(rightStartPercent, rightEndPercent,
                out List<Point> rawRightCenters, out List<double> rightAreas, threshold);

            _logger.Debug($"Raw rectangles: Left={rawLeftCenters.Count}, Right={rawRightCenters.Count}");

            // Step 3: Align X coordinates within each column (major outlier removal)
            List<Point> alignedLeftCenters = _rectDetector.AlignCentersX(rawLeftCenters);
            List<Point> alignedRightCenters = _rectDetector.AlignCentersX(rawRightCenters);

            // Step 4: Remove Y-outliers (static vertical tracks)
            var leftFiltered = _rectDetector.RemoveYOutliers(alignedLeftCenters, sigmaThreshold: 3.0);
            var rightFiltered = _rectDetector.RemoveYOutliers(alignedRightCenters, sigmaThreshold: 3.0);

            _logger.Debug($"After outlier removal: Left={leftFiltered.Count}, Right={rightFiltered.Count}");

            // Step 5: Advanced pairing by closest Y (handles gaps and missing points)
            var (pairedLefts, pairedRights, pairYDiffs) = 
                _pairingEngine.PairLeftRightByClosestY(leftFiltered, rightFiltered, maxYDifference: 50);

            _logger.Debug($"After pairing: {pairedLefts.Count} pairs");

            // Step 6: Remove outlier pairs by spacing
            var (finalLefts, finalRights) = 
                _pairingEngine.RemoveOutlierPairsBySpacing(pairedLefts, pairedRights, pairYDiffs);

            _logger.Debug($"After spacing filter: {finalLefts.Count} pairs");

            leftCenters = finalLefts;
            rightCenters = finalRights;
        }

        /// <summary>
        /// Get target reference lines (center rows matching template rows).
        /// </summary>
        public bool GetTargetReferenceLines(Mat cv_img, out List<Point> targetLefts, out List<Point> targetRights, int threshold = 180)
        {
            // Returns true only when at least 3 points survive on each side and, if num_rows is
            // positive, the row count after skipping equals it exactly.
            targetLefts = new List<Point>();
            targetRights = new List<Point>();

            // With template defaults the bands are 0-5% and 95-100% of the page.
            double leftStartPercent = _template.left_column_start_percent;
            double leftEndPercent = _template.left_column_end_percent;
            double rightStartPercent = _template.right_column_start_percent;
            double rightEndPercent = _template.right_column_end_percent;
            
            // A num_rows of 0 or less turns off the exact row-count check below.
            int expectedRows = _template.num_rows;

            _logger.Info($"Searching with threshold={threshold}, Left region={leftStartPercent}%-{leftEndPercent}%, Right region={rightStartPercent}%-{rightEndPercent}%");

            // Find all reference rectangles
            GetAllReferenceLines(cv_img, leftStartPercent, leftEndPercent, rightStartPercent, rightEndPercent,
                out List<Point> allLefts, out List<Point> allRights, threshold);

            // This check runs before skipping, so the left side always keeps at least one row
            // after the skip.
            if (allLefts.Count < 3 || allRights.Count < 3)
            {
                _logger.Warning($"Not enough points: Left={allLefts.Count}, Right={allRights.Count}");
                return false;
            }

            // Skip the first rows (up to 4); they might be slightly off or corrupted
            int skipCount = Math.Min(4, allLefts.Count - 1);
            targetLefts = allLefts.Skip(skipCount).ToList();
            targetRights = allRights.Skip(skipCount).ToList();

            // Rows are matched by index, and the longer side is trimmed so both lists end with
            // equal length.
            int paired = Math.Min(targetLefts.Count, targetRights.Count);
            targetLefts = targetLefts.Take(paired).ToList();
            targetRights = targetRights.Take(paired).ToList();

            _logger.Info($"After skipping first {skipCount} rows: Left={targetLefts.Count}, Right={targetRights.Count}");

            // اگر تعداد نقاط دقیقا برابر با تعداد خطوط مرجع در تمپلیت نباشد، به جای مقاومت و خواندن گرچ و پرچ
            // تشخیص را باطل می کنیم تا اسکن دستکاری نشود
            if (expectedRows > 0 && targetLefts.Count != expectedRows)
            {
                _logger.Warning($"Row count mismatch: expected={expectedRows}, got={targetLefts.Count}. Aborting read.");
                return false;
            }

            // The debug image is saved only on success; failed reads produce none from this
            // method.
            SaveDebugImage(cv_img, targetLefts, targetRights, threshold);
            _logger.Info($"Success! Found {targetLefts.Count} rows.");
            return true;
        }

        /// <summary>
        /// Saves debug image with all detected reference lines.
        /// </summary>
        private void SaveDebugImage(Mat img, List<Point> targetLefts, List<Point> targetRights, int threshold)
        {
            // Drawing only happens when logging is enabled, always on a clone. Any exception
            // becomes a warning.
            if (!_logger.EnableLogging) return;
            
            try
            {
                // Create color copy for visualization
                var debugImg = img.Clone();
                if (debugImg.Channels() == 1)
                {
                    var color = new Mat();
                    Cv2.CvtColor(debugImg, color, ColorConversionCodes.GRAY2BGR);
                    debugImg.Dispose();
                    debugImg = color;
                }

                // Draw lines between matched L/R row pairs
                for (int i = 0; i < targetLefts.Count && i < targetRights.Count; i++)
                {
                    var L = targetLefts[i];
                    var R = targetRights[i];
                    Cv2.Line(debugImg, L, R, new Scalar(0, 0, 255), 1);
                    Cv2.Circle(debugImg, L, 4, new Scalar(0, 255, 255), -1);
                    Cv2.Circle(debugImg, R, 4, new Scalar(0, 255, 255), -1);
                }

                // Draw text with metadata
                Cv2.PutText(debugImg, $"TimeMark Detection | Threshold: {threshold} | Rows: {targetLefts.Count}", 
                    new Point(10, 30), HersheyFonts.HersheySimplex, 0.6, new Scalar(255, 255, 0), 1);

                // The threshold goes into the image name, so runs at different thresholds can be
                // told apart.
                _logger.SaveImage(debugImg, $"time_marks_th{threshold}", 
                    $"Time marks detection result - {targetLefts.Count} rows");
                debugImg.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to save debug image: {ex.Message}");
            }
        }
    }
}
