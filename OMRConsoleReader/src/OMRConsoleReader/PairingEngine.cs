/*
 * Pairs mark centers from a left column with those in a right column by vertical position, then
 * prunes pairs whose row gaps look wrong. PairLeftRightByClosestY sorts both sides by Y and uses
 * the median row gap to set a match tolerance. It then searches for the constant right-minus-left
 * Y offset that lines up the most points and fits a line so the offset can change with Y. With
 * that prediction it greedily matches each left point to its closest unused right point. The three
 * returned lists are index-aligned and ascend in left Y, the shape RemoveOutlierPairsBySpacing
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace OMRConsoleReader
{
    public class PairingEngine
    {
        /// <summary>
        /// Returns parallel lists where pairedLeft[k] goes with pairedRight[k], and yDifferences[k]
        /// is the distance from the right point to its skew-corrected expected Y, not the raw Y
        /// gap. Unmatched left points are dropped, so the lists can be shorter than either input.
        /// </summary>
        public (List<Point> pairedLeft, List<Point> pairedRight, List<double> yDifferences) PairLeftRightByClosestY(
            List<Point> leftCenters, List<Point> rightCenters, int maxYDifference = 50)
        {
            List<Point> pairedLeft = new List<Point>();
            List<Point> pairedRight = new List<Point>();
            List<double> yDifferences = new List<double>();

            // Returning early means the estimation helpers below only ever see points on both
            // sides.
            if (leftCenters.Count == 0 || rightCenters.Count == 0)
                return (pairedLeft, pairedRight, yDifferences);

            List<Point> sortedLeft = leftCenters.OrderBy(p => p.Y).ToList();
            List<Point> sortedRight = rightCenters.OrderBy(p => p.Y).ToList();
            // A plain Y array of the sorted right points is what the helpers binary-search.
            int[] rightYs = sortedRight.Select(p => p.Y).ToArray();

            // Dynamic tolerance and skew estimation
            double rowSpacing = EstimateRowSpacing(sortedLeft, sortedRight);
            // Tolerance is 40% of the median row gap with a floor of 3, so a gap of 25 gives 10
            // and a gap of 5 gives 3. When there are too few gaps to estimate, the maxYDifference
            // cap doubles as the tolerance.
            double tolerance = rowSpacing > 0 ? Math.Max(3, rowSpacing * 0.4) : maxYDifference;

            double constOffset = EstimateVerticalOffset(sortedLeft, rightYs, maxYDifference, tolerance);
            // The line starts as (constOffset, 0) and is replaced only when enough consistent
            // matches support a fit.
            FitLinearOffset(sortedLeft, rightYs, constOffset, tolerance, out double skewIntercept, out double skewSlope);

            DebugLogger.Instance.Debug($"Pairing: rowSpacing={rowSpacing:F1}, skewOffset={constOffset:F1}, linear a={skewIntercept:F2} b={skewSlope:F5}, tolerance={tolerance:F1}");

            // One-to-one greedy pairing on the corrected coordinate (closest unused right point within tolerance)
            var usedRight = new HashSet<int>();

            for (int i = 0; i < sortedLeft.Count; i++)
            {
                Point leftPt = sortedLeft[i];
                // The predicted right Y is leftY + a + b*leftY, so left Y 400 with a=5 and b=0.01
                // expects 409.
                double expectedRightY = leftPt.Y + skewIntercept + skewSlope * leftPt.Y;

                double bestDist = double.MaxValue;
                int bestIdx = -1;

                // usedRight keeps the pairing one-to-one, and because left points are visited in
                // ascending Y, an earlier left point claims a contested right point first.
                for (int j = 0; j < sortedRight.Count; j++)
                {
                    if (usedRight.Contains(j)) continue;
                    // The raw cap applies to the uncorrected gap, so a right point more than
                    // maxYDifference from the left Y is never taken, even when it sits close to
                    // the corrected prediction.
                    if (Math.Abs(leftPt.Y - sortedRight[j].Y) > maxYDifference) continue;

                    double dist = Math.Abs(expectedRightY - sortedRight[j].Y);
                    // The strict comparison keeps the lowest-Y right point when distances tie.
                    if (dist < bestDist && dist <= tolerance)
                    {
                        bestDist = dist;
                        bestIdx = j;
                    }
                }

                if (bestIdx != -1)
                {
                    pairedLeft.Add(leftPt);
                    pairedRight.Add(sortedRight[bestIdx]);
                    yDifferences.Add(bestDist);
                    usedRight.Add(bestIdx);
                }
            }

            return (pairedLeft, pairedRight, yDifferences);
        }

        /// <summary>
        /// Takes the median of the positive consecutive Y gaps from both sides; zero gaps from
        /// points on the same row are excluded. Returns 0, meaning no estimate, when fewer than two
        /// gaps remain. For example, gaps {20,21,0,19,22} become {19,20,21,22}, and index 2 gives
        /// 21, the upper median.
        /// </summary>
        private static double EstimateRowSpacing(List<Point> sortedLeft, List<Point> sortedRight)
        {
            List<double> spacings = new List<double>();
            for (int i = 1; i < sortedLeft.Count; i++)
                spacings.Add(sortedLeft[i].Y - sortedLeft[i - 1].Y);
            for (int i = 1; i < sortedRight.Count; i++)
                spacings.Add(sortedRight[i].Y - sortedRight[i - 1].Y);

            spacings = spacings.Where(d => d > 0).ToList();
            if (spacings.Count < 2) return 0;

            spacings.Sort();
            return spacings[spacings.Count / 2];
        }

        /// <summary>
        /// Tries every integer shift right.Y - left.Y and keeps the one that brings the most left
        /// points within tolerance of some right Y. Ties go to the smaller total residual, then to
        /// the offset nearest zero. Returns 0 when no shift lies within maxYDifference.
        /// </summary>
        private static double EstimateVerticalOffset(List<Point> sortedLeft, int[] sortedRightYs, int maxYDifference, double tolerance)
        {
            if (sortedLeft.Count == 0 || sortedRightYs.Length == 0)
                return 0;

            // Candidate offsets: all signed (right.Y - left.Y) within range
            var candidates = new SortedSet<int>();
            foreach (var lp in sortedLeft)
            {
                foreach (int ry in sortedRightYs)
                {
                    int diff = ry - lp.Y;
                    if (Math.Abs(diff) <= maxYDifference)
                        candidates.Add(diff);
                }
            }
            if (candidates.Count == 0) return 0;

            // Downsample candidates if too many
            if (candidates.Count > 100)
            {
                var reduced = new SortedSet<int>();
                foreach (var c in candidates)
                    reduced.Add(c / 2 * 2); // step of 2
                candidates = reduced;
            }

            double bestOffset = 0;
            // Starting at -1 makes sure the first candidate is accepted even when it matches
            // nothing.
            int bestMatchCount = -1;
            double bestResidual = double.MaxValue;

            foreach (var offset in candidates)
            {
                int matchCount = 0;
                double totalResidual = 0;

                foreach (var lp in sortedLeft)
                {
                    double expected = lp.Y + offset;
                    double dist = NearestDistance(sortedRightYs, expected);
                    if (dist <= tolerance)
                    {
                        matchCount++;
                        totalResidual += dist;
                    }
                }

                // The 1e-6 margin treats residual sums that differ only by floating-point noise as
                // equal, so the smaller-magnitude offset wins.
                if (matchCount > bestMatchCount || (matchCount == bestMatchCount && totalResidual < bestResidual - 1e-6)
                    || (matchCount == bestMatchCount && Math.Abs(totalResidual - bestResidual) <= 1e-6 && Math.Abs(offset) < Math.Abs(bestOffset)))
                {
                    bestMatchCount = matchCount;
                    bestResidual = totalResidual;
                    bestOffset = offset;
                }
            }
            return bestOffset;
        }

        /// <summary>
        /// Fits the residual r = rightY - leftY as a + b*leftY by least squares over the left
        /// points that match under the constant offset. The fit needs at least six matches, some
        /// spread in Y and |b| no more than 0.03 (3 units of drift per 100 of Y). Failing any check
        /// keeps the last accepted values.
        /// </summary>
        private static void FitLinearOffset(
            List<Point> sortedLeft,
            int[] sortedRightYs,
            double constOffset,
            double tolerance,
            out double a,
            out double b)
        {
            a = constOffset;
            b = 0.0;

            var xsY = new List<double>();
            var ysR = new List<double>();

            foreach (var lp in sortedLeft)
            {
                double yExp = lp.Y + constOffset;
                int idx = NearestIndex(sortedRightYs, yExp);
                if (idx < 0 || Math.Abs(sortedRightYs[idx] - yExp) > tolerance)
                    continue;

                xsY.Add(lp.Y);
                ysR.Add(sortedRightYs[idx] - lp.Y);
            }

            if (xsY.Count < 6)
                return; // small sheets: constant offset only

            // Two refinement iterations with linear fit
            for (int iter = 0; iter < 2; iter++)
            {
                double meanY = xsY.Average();
                double meanR = ysR.Average();

                double sxx = 0.0;
                double sxy = 0.0;

                for (int i = 0; i < xsY.Count; i++)
                {
                    sxx += (xsY[i] - meanY) * (xsY[i] - meanY);
                    sxy += (xsY[i] - meanY) * (ysR[i] - meanR);
                }

                // Matched points that all share one Y carry no slope information.
                if (sxx < 1e-6)
                    return;

                // This is ordinary least squares, and the line passes through the means. Points
                // (100,4) and (300,6) give means 200 and 5, b = 200/20000 = 0.01 and a = 5 - 2 =
                // 3.
                double bCandidate = sxy / sxx;
                double aCandidate = meanR - bCandidate * meanY;

                // Guardrail: reject lines with large skew
                if (Math.Abs(bCandidate) > 0.03)
                    return;

                a = aCandidate;
                b = bCandidate;

                // Re-filter inliers for next iteration
                if (iter == 0)
                {
                    // Only the first pass prunes, dropping points farther than max(2,
                    // 0.6*tolerance) from the first line; a tolerance of 10 keeps residuals within
                    // 6. The second pass then refits on the survivors.
                    var nextX = new List<double>();
                    var nextY = new List<double>();

                    for (int i = 0; i < xsY.Count; i++)
                    {
                        double predicted = a + b * xsY[i];
                        if (Math.Abs(ysR[i] - predicted) <= Math.Max(2.0, tolerance * 0.6))
                        {
                            nextX.Add(xsY[i]);
                            nextY.Add(ysR[i]);
                        }
                    }

                    // When fewer than six points survive, the first-pass line stays as the result.
                    if (nextX.Count < 6)
                        return;

                    xsY = nextX;
                    ysR = nextY;
                }
            }
        }

        /// <summary>
        /// A lower-bound binary search finds the first value not below target, then steps back one
        /// if the previous value is strictly closer. With {10,20,30}, target 12 returns index 0 and
        /// target 18 returns 1, while a target past the end returns the last index. An empty array
        /// returns -1.
        /// </summary>
        private static int NearestIndex(int[] sortedYs, double target)
        {
            if (sortedYs.Length == 0) return -1;

            int lo = 0, hi = sortedYs.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (sortedYs[mid] < target)
                    lo = mid + 1;
                else
                    hi = mid;
            }

            if (lo > 0 && Math.Abs(sortedYs[lo - 1] - target) < Math.Abs(sortedYs[lo] - target))
                return lo - 1;
            return lo;
        }

        /// <summary>
        /// Gives the distance from target to the nearest Y in the array and is used to score
        /// candidate offsets.
        /// </summary>
        private static double NearestDistance(int[] sortedYs, double target)
        {
            int idx = NearestIndex(sortedYs, target);
            double result = Math.Abs(sortedYs[idx] - target);
            if (idx > 0)
                result = Math.Min(result, Math.Abs(sortedYs[idx - 1] - target));
            return result;
        }

        // Remove pairs whose spacing to the previous pair is abnormal unless the pairing itself is tight
        public (List<Point> left, List<Point> right) RemoveOutlierPairsBySpacing(
            List<Point> leftCenters, List<Point> rightCenters, List<double> yDifferences)
        {
            // The inputs must be index-aligned as PairLeftRightByClosestY returns them, with
            // leftCenters ascending in Y and yDifferences[i] belonging to pair i. Fewer than three
            // pairs come back unchanged, as the same list instances.
            if (leftCenters.Count < 3)
                return (leftCenters, rightCenters);

            // Compute typical spacing from left centers
            List<double> spacings = new List<double>();
            for (int i = 1; i < leftCenters.Count; i++)
                spacings.Add(leftCenters[i].Y - leftCenters[i - 1].Y);
            if (spacings.Count == 0)
                return (leftCenters, rightCenters);

            spacings.Sort();
            // This is the upper median of consecutive left gaps. A gap counts as normal from 0.5x
            // to 1.8x of it, so a median of 20 allows 10 to 36.
            double medianSpacing = spacings[spacings.Count / 2];
            double minSp = medianSpacing * 0.5;
            double maxSp = medianSpacing * 1.8;

            // The first pair is always kept because it has no previous pair to measure against.
            List<Point> cleanLeft = new List<Point> { leftCenters[0] };
            List<Point> cleanRight = new List<Point> { rightCenters[0] };

            for (int i = 1; i < leftCenters.Count; i++)
            {
                // The gap is measured to the previous input point, not the previous kept one, so
                // dropping a pair does not shift the next pair's test.
                double localSp = leftCenters[i].Y - leftCenters[i - 1].Y;
                bool isLocalSpacingNormal = localSp >= minSp && localSp <= maxSp;
                // A pair whose corrected distance is within half the median gap survives even with
                // an abnormal gap; a median of 20 keeps any yDifference up to 10.
                bool isPairingTight = yDifferences[i] <= medianSpacing * 0.5;

                if (isLocalSpacingNormal || isPairingTight)
                {
                    cleanLeft.Add(leftCenters[i]);
                    cleanRight.Add(rightCenters[i]);
                }
                // Otherwise drop this pair as an outlier
            }

            return (cleanLeft, cleanRight);
        }
    }
}
