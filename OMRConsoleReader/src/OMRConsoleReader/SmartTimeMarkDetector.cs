/*
 * Finds the paired dark reference markers on the left and right edges of a scanned page by
 * searching small windows around positions the template gives as percentages of page size.
 * GetTargetReferenceLines turns those percentages into pixel guesses and calls
 * FindRectangleInRegion once per expected row on each side. It keeps only rows found on both sides
 * and snaps each column to its median X. It then optionally saves an annotated image through
 * SaveDebugImage. It accepts the result when the row count is within two of the template's
 * num_rows.
 */
using OpenCvSharp;

namespace OMRConsoleReader
{
    /// <summary>
    /// Smart detection for reference lines using approximate Y positions from template.
    /// </summary>
    public class SmartTimeMarkDetector
    {
        private TemplateData _template;
        private DebugLogger _logger;
        private RectangleDetector _rectDetector;
        
        // Search margins (±2 cell width, ±1.5 cell height)
        private const double SEARCH_MARGIN_X = 2.0;
        private const double SEARCH_MARGIN_Y = 1.5;

        public SmartTimeMarkDetector(Mat img, TemplateData template)
        {
            _template = template;
            _logger = DebugLogger.Instance;
            _rectDetector = new RectangleDetector(img);
        }

        /// <summary>
        /// Find reference markers near the template's approximate positions.
        /// </summary>
        public bool GetTargetReferenceLines(Mat cv_img, out List<Point> targetLefts, out List<Point> targetRights, int threshold = 180)
        {
            targetLefts = new List<Point>();
            targetRights = new List<Point>();

            // The image size converts every template percentage to pixels and also clamps each
            // search window to the image bounds.
            int W = cv_img.Width;
            int H = cv_img.Height;
            
            // Approximate X position of the left and right reference columns
            int approxLeftX = (int)(W * _template.left_rect_x_percent / 100.0);
            // The cast truncates. For example, a width of 2000 and right_rect_x_percent 95 give
            // 1900.
            int approxRightX = (int)(W * _template.right_rect_x_percent / 100.0);
            
            var approxLeftYs = new List<int>();
            var approxRightYs = new List<int>();

            // ترجیح استفاده از محل تلاقی واقعی X
            if (_template.target_left_y_percent != null && _template.target_left_y_percent.Count > 0)
            {
                // Explicit target Y percentages win over the marker-center percentages. Each side
                // chooses its source on its own, so the left side can use targets while the right
                // side uses centers.
                foreach (var y_pct in _template.target_left_y_percent)
                    approxLeftYs.Add((int)(H * y_pct / 100.0));
            }
            else if (_template.left_rect_center_y_percent != null && _template.left_rect_center_y_percent.Count > 0)
            {
                foreach (var y_pct in _template.left_rect_center_y_percent)
                    approxLeftYs.Add((int)(H * y_pct / 100.0));
            }

            // The right side follows the same preference as the left, independent of which list
            // the left side used.
            if (_template.target_right_y_percent != null && _template.target_right_y_percent.Count > 0)
            {
                foreach (var y_pct in _template.target_right_y_percent)
                    approxRightYs.Add((int)(H * y_pct / 100.0));
            }
            else if (_template.right_rect_center_y_percent != null && _template.right_rect_center_y_percent.Count > 0)
            {
                foreach (var y_pct in _template.right_rect_center_y_percent)
                    approxRightYs.Add((int)(H * y_pct / 100.0));
            }

            // Both sides need at least one guessed row, or no window can be searched.
            if (approxLeftYs.Count == 0 || approxRightYs.Count == 0)
            {
                _logger.Error("No approximate Y positions found in template!");
                return false;
            }

            _logger.Info($"Using template guidance: LeftX={approxLeftX}, RightX={approxRightX}, {approxLeftYs.Count} rows");

            int cell_w = _template.cell_w;
            int cell_h = _template.cell_h;
            
            // Non-positive cell sizes fall back to 15 and 8 so the search windows never collapse
            // to zero size.
            if (cell_w <= 0) cell_w = 15;
            if (cell_h <= 0) cell_h = 8;
            
            // Small search window around each approximate position
            int marginX = (int)(cell_w * SEARCH_MARGIN_X);
            // With the template defaults cell_w 20 and cell_h 5, marginX is 40 and marginY is
            // (int)7.5 = 7. Each window is then about 80 by 14 pixels.
            int marginY = (int)(cell_h * SEARCH_MARGIN_Y);
            
            _logger.Debug($"Search margins: marginX={marginX}, marginY={marginY}");

            // Nullable entries keep one slot per template row, so index i on the left and index i
            // on the right always refer to the same row even when a marker is missing.
            var foundLeftDots = new List<Point?>();
            var foundRightDots = new List<Point?>();

            // Find left reference markers
            for (int i = 0; i < approxLeftYs.Count; i++)
            {
                int approxY = approxLeftYs[i];
                int yMin = Math.Max(0, approxY - marginY);
                // For example, approxY 10 and marginY 7 give the rows 3 to 17. Near the top, yMin
                // clamps to 0 and the window gets shorter.
                int yMax = Math.Min(H, approxY + marginY);
                
                // X range around the approximate left X position
                int xMin = Math.Max(0, approxLeftX - marginX);
                int xMax = Math.Min(W, approxLeftX + marginX);
                
                // The returned point is already in full-image coordinates, not window coordinates.
                var found = FindRectangleInRegion(cv_img, xMin, xMax, yMin, yMax, threshold);
                
                if (found.HasValue)
                {
                    foundLeftDots.Add(found.Value);
                    _logger.Debug($"Left row {i+1}: found at ({found.Value.X}, {found.Value.Y})");
                }
                else
                {
                    foundLeftDots.Add(null);
                    _logger.Warning($"Left row {i+1}: NOT found near Y={approxY}");
                }
            }

            // Find right reference markers
            for (int i = 0; i < approxRightYs.Count; i++)
            {
                int approxY = approxRightYs[i];
                int yMin = Math.Max(0, approxY - marginY);
                int yMax = Math.Min(H, approxY + marginY);
                
                // X range around the approximate right X position
                int xMin = Math.Max(0, approxRightX - marginX);
                int xMax = Math.Min(W, approxRightX + marginX);
                
                var found = FindRectangleInRegion(cv_img, xMin, xMax, yMin, yMax, threshold);
                
                if (found.HasValue)
                {
                    foundRightDots.Add(found.Value);
                    _logger.Debug($"Right row {i+1}: found at ({found.Value.X}, {found.Value.Y})");
                }
                else
                {
                    foundRightDots.Add(null);
                    _logger.Warning($"Right row {i+1}: NOT found near Y={approxY}");
                }
            }

            // Keep only the rows whose marker both sides have
            int totalPairs = Math.Min(foundLeftDots.Count, foundRightDots.Count);
            // Rows pair by index, not by nearest Y. Only the first min(left, right) guesses are
            // considered, and a row is dropped if either side is null.
            var pairedRows = Enumerable.Range(0, totalPairs).Where(r => foundLeftDots[r].HasValue && foundRightDots[r].HasValue).ToList();
            targetLefts = pairedRows.Select(r => foundLeftDots[r].Value).ToList();
            targetRights = pairedRows.Select(r => foundRightDots[r].Value).ToList();

            // Align each column to its median X
            if (targetLefts.Count > 0)
            {
                var leftXs = targetLefts.Select(p => p.X).OrderBy(x => x).ToList();
                // The median is taken, with the upper middle used for even counts. For example, Xs
                // of 100, 102 and 130 give 102, so one stray center cannot skew the column. Each
                // point keeps its own Y.
                int commonLeftX = leftXs[leftXs.Count / 2];
                targetLefts = targetLefts.Select(p => new Point(commonLeftX, p.Y)).ToList();
            }

            if (targetRights.Count > 0)
            {
                var rightXs = targetRights.Select(p => p.X).OrderBy(x => x).ToList();
                int commonRightX = rightXs[rightXs.Count / 2];
                targetRights = targetRights.Select(p => new Point(commonRightX, p.Y)).ToList();
            }

            _logger.Info($"Final result: Left={targetLefts.Count}, Right={targetRights.Count}");

            // The image is saved before the row-count check, so it is written even when the method
            // then returns false.
            SaveDebugImage(cv_img, targetLefts, targetRights, approxLeftX, approxRightX, marginX, marginY);

            // A small difference from the template's row count is tolerated
            if (targetLefts.Count != _template.num_rows)
            {
                _logger.Warning($"Row count mismatch: expected={_template.num_rows}, got={targetLefts.Count}");
                // For example, with num_rows 25, counts from 23 to 27 pass while 22 fails. The
                // count can never exceed the number of guessed rows.
                if (Math.Abs(targetLefts.Count - _template.num_rows) > 2)
                    return false;
            }

            // After pairing, both lists have the same length, so this only rejects an empty
            // result, which the tolerance check lets through when num_rows is 2 or less.
            return targetLefts.Count > 0 && targetRights.Count > 0;
        }

        /// <summary>
        /// The window is thresholded inverted, so pixels at or below the threshold become
        /// foreground. Only outer contours are kept, so holes inside a marker don't count. The
        /// centroid of the largest contour of area 20 or more wins, and null means nothing
        /// qualified.
        /// </summary>
        private Point? FindRectangleInRegion(Mat img, int xMin, int xMax, int yMin, int yMax, int threshold)
        {
            // An empty window occurs when the approximate position lies outside the image after
            // clamping.
            if (xMax <= xMin || yMax <= yMin) return null;
            
            int w = xMax - xMin;
            int h = yMax - yMin;
            
            // All three Mats are disposed when the block exits, including on early return. Images
            // with a channel count other than 3 are copied as they are.
            using (var roi = new Mat(img, new Rect(xMin, yMin, w, h)))
            using (var gray = new Mat())
            using (var thresh = new Mat())
            {
                // Convert to grayscale if needed
                if (roi.Channels() == 3)
                    Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                else
                    roi.CopyTo(gray);
                
                // Threshold to find dark rectangles
                Cv2.Threshold(gray, thresh, threshold, 255, ThresholdTypes.BinaryInv);
                
                // Find contours
                Cv2.FindContours(thresh, out Point[][] contours, out _, 
                    RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                
                // Find best contour (prefer larger area for better center accuracy)
                Point? bestCenterPoint = null;
                double bestArea = 0;
                
                foreach (var contour in contours)
                {
                    double area = Cv2.ContourArea(contour);
                    // Contours under 20 square pixels are treated as specks and skipped.
                    if (area < 20) continue;
                    
                    var moments = Cv2.Moments(contour);
                    // A zero M00 would divide by zero in the centroid formula.
                    if (moments.M00 == 0) continue;
                    
                    // The centroid is offset by the window origin to give full-image coordinates.
                    int cx = xMin + (int)(moments.M10 / moments.M00);
                    int cy = yMin + (int)(moments.M01 / moments.M00);
                    
                    // The comparison is strictly greater, so on equal areas the first contour
                    // found is kept.
                    if (area > bestArea)
                    {
                        bestArea = area;
                        bestCenterPoint = new Point(cx, cy);
                    }
                }
                
                return bestCenterPoint;
            }
        }

        /// <summary>
        /// Drawing is skipped entirely unless logging is enabled. It works on a clone so the
        /// caller's image is never marked.
        /// </summary>
        private void SaveDebugImage(Mat img, List<Point> targetLefts, List<Point> targetRights, 
            int approxLeftX, int approxRightX, int marginX, int marginY)
        {
            if (!_logger.EnableLogging) return;
            
            try
            {
                var debugImg = img.Clone();
                // Grayscale input is converted to BGR so that the colored overlays are visible.
                if (debugImg.Channels() == 1)
                {
                    var color = new Mat();
                    Cv2.CvtColor(debugImg, color, ColorConversionCodes.GRAY2BGR);
                    debugImg.Dispose();
                    debugImg = color;
                }

                // Draw search regions for left (cyan)
                foreach (int y in targetLefts.Select(p => p.Y))
                {
                    // Boxes are centered on each found marker's Y and on the approximate column X,
                    // with the same margins the search used.
                    Cv2.Rectangle(debugImg, new Rect(approxLeftX - marginX, y - marginY, marginX * 2, marginY * 2), 
                        new Scalar(255, 255, 0), 1);
                }

                // Draw search regions for right (yellow)
                foreach (int y in targetRights.Select(p => p.Y))
                {
                    Cv2.Rectangle(debugImg, new Rect(approxRightX - marginX, y - marginY, marginX * 2, marginY * 2), 
                        new Scalar(0, 255, 255), 1);
                }
                
                // Draw found lines
                for (int i = 0; i < targetLefts.Count && i < targetRights.Count; i++)
                {
                    // Lines join rows by index: a red line, with green dots on both ends.
                    Cv2.Line(debugImg, targetLefts[i], targetRights[i], new Scalar(0, 0, 255), 1);
                    Cv2.Circle(debugImg, targetLefts[i], 3, new Scalar(0, 255, 0), -1);
                    Cv2.Circle(debugImg, targetRights[i], 3, new Scalar(0, 255, 0), -1);
                }

                Cv2.PutText(debugImg, $"Smart Detection: {targetLefts.Count} rows found", 
                    new Point(10, 30), HersheyFonts.HersheySimplex, 0.6, new Scalar(255, 255, 0), 1);
                
                _logger.SaveImage(debugImg, "smart_time_marks", 
                    "Smart detection result");
                debugImg.Dispose();
            }
            catch (Exception ex)
            {
                // Any drawing or saving error is logged as a warning, so a debug failure never
                // changes the detection result.
                _logger.Warning($"Failed to save debug image: {ex.Message}");
            }
        }
    }
}
