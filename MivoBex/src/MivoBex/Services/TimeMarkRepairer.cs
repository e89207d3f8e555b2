/*
 * A thin static layer over OMRConsoleReader's TimeMarkPatcher. Each method passes its bitmap and
 * arguments straight through and returns the patcher's result unchanged.
 */
using OMRConsoleReader;

namespace MivoBex.Services
{
    public static class TimeMarkRepairer
    {
        public static TimeMarkRepairResult AutoRepair(Bitmap bmp)
        {
            return TimeMarkPatcher.AutoRepair(bmp);
        }

        public static TimeMarkRepairResult RepairAtClick(Bitmap bmp, Point click)
        {
            return TimeMarkPatcher.RepairAtClick(bmp, click);
        }

        public static bool CommitBlack(Bitmap bmp, List<Rectangle> redRects)
        {
            return TimeMarkPatcher.CommitBlack(bmp, redRects);
        }
    }
}
