/*
 * Holds the outcome of a scan-quality check: the skew and vertical-streak flags, the measurements
 * behind them, and text for reporting.
 */
namespace OMRConsoleReader
{
    public class ScanQualityResult
    {
        public bool HasSkew { get; set; }
        public bool HasVerticalStreak { get; set; }
        public double SkewDegrees { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
        public double PaperFraction { get; set; }
        public double SkewFromPaper { get; set; }
        public double SkewFromLines { get; set; }
        public int StreakClusterCount { get; set; }
        public double StreakPeak { get; set; }
        public int StreakWidthPx { get; set; }
        public double StreakTopCoverage { get; set; }
        public double StreakBottomCoverage { get; set; }
        public string FolderName { get; set; }

        /// <summary>
        /// Either problem alone is enough to make ShouldStop true.
        /// </summary>
        public bool ShouldStop => HasSkew || HasVerticalStreak;
        
        public string IssueType
        {
            get
            {
                // A streak takes precedence, so a page with both issues reports ScannerLine; null
                // means neither flag is set.
                if (HasVerticalStreak && HasSkew) return "ScannerLine";
                if (HasVerticalStreak) return "ScannerLine";
                if (HasSkew) return "Skewed";
                return null;
            }
        }
    }
}
