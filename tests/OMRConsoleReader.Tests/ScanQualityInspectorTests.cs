/*
 * Checks the scan quality inspector against sheets drawn by SheetDrawer: a clean sheet, one
 * rotated onto a dark background, and one with a painted vertical gray band. Each test saves its
 * image as a JPEG in its own temporary folder, inspects that file, and checks the flags and the
 * chosen folder name.
 */
using OpenCvSharp;
using OMRConsoleReader;
using Xunit;

namespace OMRConsoleReader.Tests
{
    public class ScanQualityInspectorTests : IDisposable
    {
        /// <summary>
        /// The random folder name keeps test instances apart, and Dispose deletes the folder and
        /// its files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "omr-quality-" + Guid.NewGuid().ToString("N"));

        public ScanQualityInspectorTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        private ScanQualityResult Inspect(Mat image, string name)
        {
            string path = Path.Combine(_dir, name);
            // The inspector reads from a path, so the image is saved first; the passed Mat is then
            // disposed and must not be used afterwards.
            Cv2.ImWrite(path, image);
            image.Dispose();
            return ScanQualityInspector.Inspect(path);
        }

        [Fact]
        public void CleanSheetPasses()
        {
            ScanQualityResult result = Inspect(SheetDrawer.Draw("1234567", SheetDrawer.SampleAnswers()), "clean.jpg");

            Assert.False(result.ShouldStop, result.Detail);
            Assert.Equal("01_OK", result.FolderName);
        }

        [Fact]
        public void SkewedPageIsFlagged()
        {
            using (Mat sheet = SheetDrawer.Draw("1234567", SheetDrawer.SampleAnswers()))
            {
                // The page lies 12 degrees askew on a dark scanner background.
                var canvas = new Mat();
                // A scale of 0.8 shrinks the page so more of the dark fill shows around it.
                Mat rotation = Cv2.GetRotationMatrix2D(new Point2f(sheet.Cols / 2f, sheet.Rows / 2f), 12, 0.8);
                Cv2.WarpAffine(sheet, canvas, rotation, sheet.Size(), InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(30, 30, 30));

                ScanQualityResult result = Inspect(canvas, "skewed.jpg");

                Assert.True(result.HasSkew, result.Detail);
                // The measured angle may differ from the applied 12 degrees by up to 4 either way.
                Assert.InRange(result.SkewDegrees, 8, 16);
                Assert.Equal("02_Skewed", result.FolderName);
            }
        }

        [Fact]
        public void VerticalScannerStreakIsFlagged()
        {
            Mat sheet = SheetDrawer.Draw("1234567", SheetDrawer.SampleAnswers());
            int x = sheet.Cols * 45 / 100;
            // A thickness of -1 fills a 12-pixel band down the full height at 45% of the width,
            // while the page stays straight.
            Cv2.Rectangle(sheet, new Rect(x, 0, 12, sheet.Rows), new Scalar(120, 120, 120), -1);

            ScanQualityResult result = Inspect(sheet, "streak.jpg");

            Assert.True(result.HasVerticalStreak, result.Detail);
            Assert.False(result.HasSkew, result.Detail);
            Assert.Equal("03_ScannerLine", result.FolderName);
        }
    }
}
