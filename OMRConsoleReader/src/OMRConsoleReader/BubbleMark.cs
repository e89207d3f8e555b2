using OpenCvSharp;

namespace OMRConsoleReader
{
    /// <summary>
    /// Represents a detected bubble position that the decoder considered active.
    /// </summary>
    public class BubbleMark
    {
        /// <summary>
        /// Integer pixel position, the same Point type SaveWithPoints draws.
        /// </summary>
        public OpenCvSharp.Point Center { get; set; }
        public int Option { get; set; }
        public bool Ambiguous { get; set; }
    }
}
