/*
 * Holds a success flag, a message text and a list of System.Drawing rectangles.
 */
using System.Drawing;

namespace OMRConsoleReader
{
    public class TimeMarkRepairResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public List<Rectangle> RedRects { get; set; } = new();
    }
}
