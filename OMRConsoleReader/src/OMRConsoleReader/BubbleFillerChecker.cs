/*
 * Measures how filled one bubble is by sampling a small window of the grayscale image around its
 * center. Measure builds three circular masks: an inner disc, a smaller core disc and a thin ring
 * just outside the inner disc. It then combines their mean brightness, the share of inner pixels
 * at or below the dark cutoff, and how far the dark centroid sits from center into a single
 * Quality score. IsBubbleFilled applies fixed limits to that result.
 */
using OpenCvSharp;
using System;

namespace OMRConsoleReader
{
    /// <summary>
    /// Checks if a specific bubble position is marked (filled).
    /// </summary>
    public class BubbleFillerChecker
    {
        private readonly Mat _grayImg;

        public BubbleFillerChecker(Mat grayImg)
        {
            _grayImg = grayImg;
        }

        /// <summary>
        /// The radius limit is half the cell width, and the bubble counts as filled only when
        /// Quality is at least 26 and at least 28% of the inner disc is dark.
        /// </summary>
        public bool IsBubbleFilled(int cx, int cy, int cellW, int threshold)
        {
            BubbleFillMetrics metrics = Measure(cx, cy, cellW, threshold, cellW / 2);
            return metrics.Quality >= 26 && metrics.DarkRatio >= 0.28;
        }

        public BubbleFillMetrics Measure(int cx, int cy, int cellW, int darkCutoff, int maxRadius)
        {
            // The kernel radius is capped by both half the cell width minus one and maxRadius,
            // with a floor of 3. For cellW 30 and maxRadius 11 it is 11, giving innerR 9, midR 5
            // and ringInnerR 11.
            int r_kernel = Math.Max(3, Math.Min(cellW / 2 - 1, maxRadius));

            // Dynamic masks based on definite template boundaries.
            int innerR = Math.Max(3, r_kernel - 2);
            int midR = Math.Max(2, (int)(r_kernel * 0.5));
            int ringInnerR = Math.Max(innerR + 1, r_kernel);

            // The window is clipped to the image, so a bubble at the edge is sampled with a
            // smaller, off-center window.
            int x1 = Math.Max(0, cx - r_kernel);
            int y1 = Math.Max(0, cy - r_kernel);
            int x2 = Math.Min(_grayImg.Cols, cx + r_kernel);
            int y2 = Math.Min(_grayImg.Rows, cy + r_kernel);

            int roiW = x2 - x1;
            int roiH = y2 - y1;

            BubbleFillMetrics fallback = new BubbleFillMetrics
            {
                InnerMean = 255,
                CoreMean = 255,
                RingMean = 255,
                DarkRatio = 0.0,
                OffsetX = 0.0,
                FillScore = 0.0,
                Quality = 0.0
            };

            // Windows smaller than 4 pixels on a side return the fallback, which reads as a blank
            // white bubble with zero Quality.
            if (roiW < 4 || roiH < 4)
            {
                return fallback;
            }

            using (Mat roi = new Mat(_grayImg, new Rect(x1, y1, roiW, roiH)))
            using (Mat innerMask = new Mat(roi.Size(), MatType.CV_8UC1, Scalar.Black))
            using (Mat coreMask = new Mat(roi.Size(), MatType.CV_8UC1, Scalar.Black))
            using (Mat ringMask = new Mat(roi.Size(), MatType.CV_8UC1, Scalar.Black))
            {
                // The circles are drawn in window coordinates, so the center is shifted by the
                // window's origin.
                Point center = new Point(cx - x1, cy - y1);

                // Build filled inner and core masks plus a ring mask around the inner area.
                Cv2.Circle(innerMask, center, innerR, Scalar.White, -1);
                Cv2.Circle(coreMask, center, midR, Scalar.White, -1);
                Cv2.Circle(ringMask, center, ringInnerR, Scalar.White, -1);
                // Drawing the inner disc in black over the larger white disc leaves a ring between
                // radii innerR and ringInnerR.
                Cv2.Circle(ringMask, center, innerR, Scalar.Black, -1);

                int innerPixels = Cv2.CountNonZero(innerMask);
                int ringPixels = Cv2.CountNonZero(ringMask);

                if (innerPixels == 0)
                {
                    return fallback;
                }

                double innerMean = Cv2.Mean(roi, innerMask).Val0;
                double coreMean = Cv2.CountNonZero(coreMask) > 0 ? Cv2.Mean(roi, coreMask).Val0 : innerMean;
                double ringMean = ringPixels > 0 ? Cv2.Mean(roi, ringMask).Val0 : innerMean;

                using (Mat darkMask = new Mat())
                {
                    // BinaryInv sets pixels at or below darkCutoff to 255, so the masked mean
                    // divided by 255 is the dark fraction of the inner disc.
                    Cv2.Threshold(roi, darkMask, darkCutoff, 255, ThresholdTypes.BinaryInv);
                    double darkRatio = Cv2.Mean(darkMask, innerMask).Val0 / 255.0;

                    using (Mat weightedDark = new Mat())
                    {
                        darkMask.CopyTo(weightedDark, innerMask);

                        Moments moments = Cv2.Moments(weightedDark, true);
                        double offsetX = 0.0;
                        if (moments.M00 > 1.0)
                        {
                            // The centroid of dark inner pixels is taken relative to the center
                            // and divided by innerR, so 0.5 means the ink sits half a radius to
                            // the right. With almost no dark pixels the offset stays 0.
                            offsetX = ((moments.M10 / moments.M00) - center.X) / innerR;
                        }

                        // A bubble that is darker on the ring than in the core is likely a border hit, not a fill.
                        double coreRingCoverage = 1.0;
                        // The ring must be more than 8 levels darker than the core to trigger the
                        // 0.55 factor.
                        if (ringMean + 8 < coreMean)
                        {
                            coreRingCoverage = 0.55;
                        }

                        // A bubble whose core is clearly darker than its ring gets a small boost.
                        double ringBoundaryPenalty = coreMean + 10 < ringMean ? 1.06 : 1.0;

                        // Slight penalty when the visible fill is offset to one side of the bubble.
                        double offsetPenalty = 1.0 - Math.Min(0.65, Math.Abs(offsetX) * 1.15);

                        // For example, innerMean 100 and darkRatio 0.6 give 155 × 0.55 + 66 =
                        // 151.25. An offset of 0.2 with no other factors then gives a Quality of
                        // 151.25 × 0.77 ≈ 116.5.
                        double fillScore = (255 - innerMean) * 0.55 + darkRatio * 110.0;
                        double quality = fillScore * coreRingCoverage * ringBoundaryPenalty * offsetPenalty;

                        return new BubbleFillMetrics
                        {
                            InnerMean = innerMean,
                            CoreMean = coreMean,
                            RingMean = ringMean,
                            DarkRatio = darkRatio,
                            OffsetX = offsetX,
                            FillScore = fillScore,
                            Quality = quality
                        };
                    }
                }
            }
        }
    }
}
