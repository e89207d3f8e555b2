/*
 * Estimates the paper brightness of a grayscale scan from a thin band along its border and turns
 * it into dark-pixel cutoffs. EstimateBackgroundBrightness takes the median of that band.
 * GetInitialThreshold maps the median onto a stepped cutoff, and GetPriorityThresholds puts that
 * cutoff first in a short candidate list. Every call samples the image again; no result is cached.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OMRConsoleReader
{
    /// <summary>
    /// Estimates background brightness and provides initial threshold suggestions.
    /// </summary>
    public class BrightnessEstimator
    {
        private Mat _grayImg;
        private DebugLogger _logger;

        public BrightnessEstimator(Mat grayImg)
        {
            _grayImg = grayImg;
            _logger = DebugLogger.Instance;
        }

        public int EstimateBackgroundBrightness()
        {
            int width = _grayImg.Cols;
            int height = _grayImg.Rows;

            // Sample the corners and edges, avoiding the page center where bubbles live.
            int cornerWidth = Math.Max(1, width * 3 / 100);
            int cornerHeight = Math.Max(1, height * 3 / 100);

            List<int> sampledPixels = new List<int>();

            // Top edge
            for (int y = 0; y < cornerHeight && y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    sampledPixels.Add(_grayImg.At<byte>(y, x));
                }
            }

            // Bottom edge
            for (int y = Math.Max(0, height - cornerHeight); y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    sampledPixels.Add(_grayImg.At<byte>(y, x));
                }
            }

            // Left edge (excluding corners)
            for (int y = cornerHeight; y < height - cornerHeight; y++)
            {
                for (int x = 0; x < cornerWidth && x < width; x++)
                {
                    sampledPixels.Add(_grayImg.At<byte>(y, x));
                }
            }

            // Right edge (excluding corners)
            for (int y = cornerHeight; y < height - cornerHeight; y++)
            {
                for (int x = Math.Max(0, width - cornerWidth); x < width; x++)
                {
                    sampledPixels.Add(_grayImg.At<byte>(y, x));
                }
            }

            // The list stays empty only when the image has zero width or height.
            if (sampledPixels.Count == 0)
            {
                return 200; // Default fallback
            }

            // Calculate median for robustness
            sampledPixels.Sort();
            // For an even count this takes the upper of the two middle values; 4 samples give
            // index 2.
            int medianIndex = sampledPixels.Count / 2;
            return sampledPixels[medianIndex];
        }

        public int GetInitialThreshold()
        {
            int backgroundBrightness = EstimateBackgroundBrightness();

            // Lower brightness means dimmer scans, so keep the cutoff lower.
            if (backgroundBrightness >= 240)
                return 210;
            if (backgroundBrightness >= 230)
                return 200;
            if (backgroundBrightness >= 220)
                return 190;
            if (backgroundBrightness >= 210)
                return 185;
            if (backgroundBrightness >= 200)
                return 180;
            if (backgroundBrightness >= 190)
                return 175;
            if (backgroundBrightness >= 180)
                return 170;
            if (backgroundBrightness >= 170)
                return 165;
            if (backgroundBrightness >= 160)
                return 160;

            return 150;
        }

        public int[] GetPriorityThresholds()
        {
            int initialThreshold = GetInitialThreshold();

            // Prioritize the estimate, then search nearby thresholds.
            List<int> thresholds = new List<int> { initialThreshold };

            // Keep a short list of common fallbacks.
            int[] commonValues = { 180, 200, 170, 190, 160, 210, 150 };
            foreach (int val in commonValues)
            {
                if (!thresholds.Contains(val) && Math.Abs(val - initialThreshold) > 5)
                {
                    thresholds.Add(val);
                }
            }

            // The list can reach seven entries; an estimate of 210 yields 210, 180, 200, 170, 190,
            // 160, 150, and the cap drops 150.
            return thresholds.Take(6).ToArray(); // Keep the top candidates.
        }
    }
}
