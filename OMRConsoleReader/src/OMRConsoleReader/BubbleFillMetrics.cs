/*
 * Holds seven darkness and offset measurements of one bubble as plain settable doubles; the struct
 * computes nothing, so every value comes from whoever fills it.
 */
namespace OMRConsoleReader
{
    /// <summary>
    /// Darkness measurements of one bubble (see BubbleFillerChecker.Measure).
    /// </summary>
    public struct BubbleFillMetrics
    {
        public double InnerMean { get; set; }
        public double CoreMean { get; set; }
        public double RingMean { get; set; }
        public double DarkRatio { get; set; }
        public double OffsetX { get; set; }
        public double FillScore { get; set; }
        public double Quality { get; set; }
    }
}
