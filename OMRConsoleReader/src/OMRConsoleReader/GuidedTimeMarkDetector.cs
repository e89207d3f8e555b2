/*
 * Locates the matching timing marks down the left and right page margins that serve as row
 * references for reading answers. A detector is built once per page and GetTargetReferenceLines
 * may be called again with other thresholds. Each call searches two vertical bands around the
 * template's expected X positions, cleans the found rectangles with RectangleDetector, then pairs
 * and filters them with PairingEngine. The leading pairs are dropped and the result is accepted
 * only when it matches the template's row count.
 */
using OpenCvSharp;

namespace OMRConsoleReader
{
    public class GuidedTimeMarkDetector
    {
        private TemplateData _template;
        /// <summary>
        /// Built once from the constructor image, so every threshold attempt searches that image
        /// rather than the cv_img later passed in.
        /// </summary>
        private RectangleDetector _rectDetector;
        private PairingEngine _pairingEngine;
        private DebugLogger _logger;
        
        // Search width around template positions (percentage of image width)
        private const double SEARCH_WIDTH_PERCENT = 4.0;
        
        public GuidedTimeMarkDetector(Mat img, TemplateData template)
        {
            _template = template;
            _logger = DebugLogger.Instance;
            _rectDetector = new RectangleDetector(img);
            _pairingEngine = new PairingEngine();
        }
        
        /// <summary>
        /// Fills targetLefts and targetRights so that index i of each list forms one row, and
        /// returns true only when the row count equals the template's num_rows; on false the out
        /// lists still hold whatever was found.
        /// </summary>
        public bool GetTargetReferenceLines(Mat cv_img, out List<Point> targetLefts, out List<Point> targetRights, int threshold = 180)
        {
            targetLefts = new List<Point>();
            targetRights = new List<Point>();
            
            int width = cv_img.Width;
            int height = cv_img.Height;
            
            // Get expected X positions from template
            double leftCenterPercent = _template.left_rect_x_percent;
            double rightCenterPercent = _template.right_rect_x_percent;
            
            // A zero percentage is treated as unset and replaced by a fixed default center for
            // that side.
            if (leftCenterPercent == 0) leftCenterPercent = 3.734939759036145;
            if (rightCenterPercent == 0) rightCenterPercent = 96.26506024096385;
            
            // Define search regions (expand ±SEARCH_WIDTH_PERCENT around template)
            double leftStartPercent = Math.Max(0, leftCenterPercent - SEARCH_WIDTH_PERCENT);
            // A left center of 3.73% gives a band from Max(0, -0.27)=0% to 7.73%, and a right
            // center of 96.27% gives 92.27% to Min(100, 100.27)=100%, so clamping keeps both bands
            // inside the image.
            double leftEndPercent = Math.Min(100, leftCenterPercent + SEARCH_WIDTH_PERCENT);
            
            double rightStartPercent = Math.Max(0, rightCenterPercent - SEARCH_WIDTH_PERCENT);
            double rightEndPercent = Math.Min(100, rightCenterPercent + SEARCH_WIDTH_PERCENT);
            
            _logger.Info($"Guided search with threshold={threshold}");
            _logger.Info($"Left region: {leftStartPercent:F1}% - {leftEndPercent:F1}%");
            _logger.Info($"Right region: {rightStartPercent:F1}% - {rightEndPercent:F1}%");
            
            // Stage 1: Find raw rectangles in search regions
            _rectDetector.FindRectanglesInRegion(leftStartPercent, leftEndPercent, out List<Point> rawLefts, out List<double> leftAreas, threshold);
            _rectDetector.FindRectanglesInRegion(rightStartPercent, rightEndPercent, out List<Point> rawRights, out List<double> rightAreas, threshold);
            
            _logger.Debug($"Raw rectangles: Left={rawLefts.Count}, Right={rawRights.Count}");
            
            // Stage 2: Align X centers
            var alignedLefts = _rectDetector.AlignCentersX(rawLefts);
            var alignedRights = _rectDetector.AlignCentersX(rawRights);
            
            // Stage 3: Remove Y outliers
            var filteredLefts = _rectDetector.RemoveYOutliers(alignedLefts, 3.0);
            var filteredRights = _rectDetector.RemoveYOutliers(alignedRights, 3.0);
            
            _logger.Debug($"After outlier removal: Left={filteredLefts.Count}, Right={filteredRights.Count}");
            
            // Stage 4: Pair left and right marks
            var (pairedLefts, pairedRights, yDiffs) = _pairingEngine.PairLeftRightByClosestY(
                filteredLefts, filteredRights, 50);
            
            _logger.Debug($"After pairing: {pairedLefts.Count} pairs");
            
            // Stage 5: Remove spacing outliers
            var (finalLefts, finalRights) = _pairingEngine.RemoveOutlierPairsBySpacing(
                pairedLefts, pairedRights, yDiffs);
            
            _logger.Debug($"After spacing filter: {finalLefts.Count} pairs");
            
            // Stage 6: Keep rows from row 5 onward.
            if (finalLefts.Count >= 5)
            {
                // Skip rows 1-4 and keep the rest
                int skipRows = 4;
                // With 30 final pairs, rows 5 to 30 remain (26 pairs). With 4 or fewer pairs
                // nothing is skipped, and the row-count check below decides whether that count is
                // accepted.
                targetLefts = finalLefts.Skip(skipRows).ToList();
                targetRights = finalRights.Skip(skipRows).ToList();
            }
            else
            {
                targetLefts = finalLefts;
                targetRights = finalRights;
            }
            
            // Equalize counts
            int totalMarks = Math.Min(targetLefts.Count, targetRights.Count);
            // Trimming both lists to the shorter length keeps them index-aligned as row pairs; for
            // example, 26 lefts and 25 rights become 25 each.
            targetLefts = targetLefts.Take(totalMarks).ToList();
            targetRights = targetRights.Take(totalMarks).ToList();
            
            _logger.Info($"After skipping first 4 rows: Left={targetLefts.Count}, Right={targetRights.Count}");
            
            // Returning false before the debug image is drawn lets the caller move on to its next
            // threshold.
            if (targetLefts.Count != _template.num_rows)
            {
                _logger.Warning($"Row count mismatch: expected={_template.num_rows}, got={targetLefts.Count}. Aborting read.");
                return false;
            }
            
            // Save debug image
            SaveDebugImage(cv_img, targetLefts, targetRights, 
                leftStartPercent, leftEndPercent, rightStartPercent, rightEndPercent, threshold);
            
            _logger.Info($"Success! Found {targetLefts.Count} rows.");
            
            return true;
        }
        
        /// <summary>
        /// Does nothing when logging is disabled. Any drawing or saving exception becomes a
        /// warning, so detection still reports success.
        /// </summary>
        private void SaveDebugImage(Mat img, List<Point> targetLefts, List<Point> targetRights,
            double leftStartPercent, double leftEndPercent, double rightStartPercent, double rightEndPercent, int threshold)
        {
            if (!_logger.EnableLogging) return;
            
            try
            {
                int width = img.Width;
                int height = img.Height;
                
                // Calculate pixel positions for visualization
                int leftStart = (int)(width * leftStartPercent / 100);
                int leftEnd = (int)(width * leftEndPercent / 100);
                int rightStart = (int)(width * rightStartPercent / 100);
                int rightEnd = (int)(width * rightEndPercent / 100);
                
                // Drawing on a clone leaves the caller's image untouched, and single-channel input
                // is converted to BGR so the colored overlays show.
                Mat vis = img.Clone();
                if (vis.Channels() == 1) Cv2.CvtColor(vis, vis, ColorConversionCodes.GRAY2BGR);
                
                // Draw search regions (blue/green rectangles)
                Cv2.Rectangle(vis, new Rect(leftStart, 0, leftEnd - leftStart, height), new Scalar(255, 0, 0), 2);
                Cv2.Rectangle(vis, new Rect(rightStart, 0, rightEnd - rightStart, height), new Scalar(0, 255, 0), 2);
                
                // Draw the final paired reference lines
                for (int i = 0; i < targetLefts.Count && i < targetRights.Count; i++)
                {
                    Cv2.Line(vis, targetLefts[i], targetRights[i], new Scalar(0, 0, 255), 1);
                    Cv2.Circle(vis, targetLefts[i], 4, new Scalar(0, 255, 255), -1);
                    Cv2.Circle(vis, targetRights[i], 4, new Scalar(0, 255, 255), -1);
                }
                
                // Add label
                Cv2.PutText(vis, $"Guided Search | Threshold: {threshold} | Rows: {targetLefts.Count}", 
                    new Point(10, 30), HersheyFonts.HersheySimplex, 0.6, new Scalar(255, 255, 255), 1);
                
                _logger.SaveImage(vis, $"guided_time_marks_th{threshold}", $"Guided search result - {targetLefts.Count} rows");
                vis.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to save debug image: {ex.Message}");
            }
        }
    }
}
