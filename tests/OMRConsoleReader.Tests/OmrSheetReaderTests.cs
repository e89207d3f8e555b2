/*
 * Draws answer sheets with SheetDrawer into a per-test temporary folder and checks
 * OmrSheetReader's classification, packed output, time-mark detection and preview on them. Decrypt
 * unpacks PackedOutput so each test can compare its plain text, the barcode, then '$', then the
 * answers, with what was drawn.
 */
using System.Security.Cryptography;
using System.Text;
using OpenCvSharp;
using OMRConsoleReader;
using Xunit;

namespace OMRConsoleReader.Tests
{
    public class OmrSheetReaderTests : IDisposable
    {
        private const string Candidate = "1234567";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, deleted again in
        /// Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "omr-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _answers = SheetDrawer.SampleAnswers();

        public OmrSheetReaderTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        private string Sheet(string name, string barcode, bool timeMarks = true)
        {
            string path = Path.Combine(_dir, name);
            SheetDrawer.Write(path, barcode, _answers, timeMarks);
            return path;
        }

        // The library's payload: one status char, then base64 AES-256-CBC (placeholder zero key and IV).
        private static string Decrypt(string packed)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = new byte[32];
                aes.IV = new byte[16];
                byte[] data = Convert.FromBase64String(packed.Substring(1));
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        [Fact]
        public void GoodSheetReadsBarcodeAndAnswers()
        {
            string path = Sheet("good.jpg", Candidate);

            OmrClassifyResult result = OmrSheetReader.ProcessClassified(path);

            Assert.Equal(OmrClassifyKind.Success, result.Kind);
            Assert.Equal(Candidate, result.Barcode);
            // A good read carries status character 1, and Process gives the same packed string as
            // ProcessClassified.
            Assert.StartsWith("1", result.PackedOutput);
            Assert.Equal(Candidate + "$" + _answers, Decrypt(result.PackedOutput));
            Assert.Equal(result.PackedOutput, OmrSheetReader.Process(path));
            // The decoder's description must differ from its fixed text, showing it recorded this
            // read.
            Assert.NotEqual("هنوز بارکدی خوانده نشده", ZbarBarcodeDecoder.DescribeLastSuccess());
        }

        [Fact]
        public void EmptyBarcodeRegionIsWhiteBarcode()
        {
            OmrClassifyResult result = OmrSheetReader.ProcessClassified(Sheet("white.png", null));

            Assert.Equal(OmrClassifyKind.WhiteBarcode, result.Kind);
            // An empty barcode region is packed with 0 in place of the barcode, while the answers
            // are still read.
            Assert.Equal("0$" + _answers, Decrypt(result.PackedOutput));
        }

        [Fact]
        public void SheetWithoutTimeMarksIsTimeMarkFailed()
        {
            OmrClassifyResult result = OmrSheetReader.ProcessClassified(Sheet("nomarks.jpg", Candidate, timeMarks: false));

            Assert.Equal(OmrClassifyKind.TimeMarkFailed, result.Kind);
            // Without time marks no answers are read: the packed text keeps the barcode and ends
            // right after the '$'.
            Assert.Equal(Candidate + "$", Decrypt(result.PackedOutput));
        }

        [Fact]
        public void SmartDetectorPairsTheMarksOfOneRowWhenOneIsMissing()
        {
            using (Mat sheet = SheetDrawer.Draw(Candidate, _answers, missingLeftMark: 30))
            {
                var detector = new SmartTimeMarkDetector(sheet, EmbeddedTemplate.Load());
                // One left mark is missing from the drawing, yet the detector still yields 49
                // pairs whose left and right marks differ by under 5 pixels in Y, so no pair joins
                // marks of different rows.
                Assert.True(detector.GetTargetReferenceLines(sheet, out var lefts, out var rights));
                Assert.Equal(49, lefts.Count);
                Assert.All(lefts.Zip(rights, (l, r) => Math.Abs(l.Y - r.Y)), dy => Assert.True(dy < 5));
            }
        }

        [Fact]
        public void PreviewReturnsOverlayAndAnswers()
        {
            OmrPreviewResult preview = OmrSheetReader.ProcessForPreview(Sheet("preview.jpg", Candidate));

            Assert.True(preview.Success, preview.Message);
            Assert.Equal(_answers, preview.Answers);
            // The overlay keeps the sheet's full drawn size, 830 by 1144 multiplied by
            // SheetDrawer.Scale.
            Assert.Equal(830 * SheetDrawer.Scale, preview.Overlay.Width);
            Assert.Equal(1144 * SheetDrawer.Scale, preview.Overlay.Height);
        }
    }
}
