/*
 * Turns a resized page image into an answer string. It converts the page to grayscale, then tries
 * a fixed list of thresholds with one GuidedTimeMarkDetector until one yields the template's row
 * count. The resulting left/right row references go, with the gray image, to AnswerReader. The two
 * result classes only hold values.
 */
using OpenCvSharp;

namespace OMRConsoleReader
{
    public class OmrClassifyResult
    {
        public OmrClassifyKind Kind { get; set; }
        public string PackedOutput { get; set; }
        public string Answers { get; set; }
        public string Barcode { get; set; }
    }

    public class OmrPreviewResult
    {
        public bool BarcodeFound { get; set; }
        public string Barcode { get; set; }
        public bool AnswersFound { get; set; }

        /// <summary>
        /// True only when both detection flags are set and Barcode is neither null nor empty.
        /// </summary>
        public bool Success => BarcodeFound && AnswersFound
                               && !string.IsNullOrEmpty(Barcode);

        public string Answers { get; set; }

        // Annotated copy of the input page.
        public System.Drawing.Bitmap Overlay { get; set; }

        // Human-readable, single-line summary (for logging / stderr).
        public string Message { get; set; }
    }


    public class OMRProcessor
    {
        private TemplateData _template;
        private DebugLogger _logger;

        public OMRProcessor(TemplateData template)
        {
            _template = template;
            _logger = DebugLogger.Instance;
        }

        /// <summary>
        /// Returns null when no threshold succeeds; otherwise it returns AnswerReader's result.
        /// marks is passed straight to ReadAnswers. The input must be three-channel BGR for the
        /// BGR2GRAY conversion.
        /// </summary>
        public string ProcessImage(Mat resizedImg, List<BubbleMark> marks = null)
        {
            _logger.Step(10, "OMRProcessor.ProcessImage");
            _logger.StartTimer("ProcessImage");
            
            Mat gray = new Mat();
            Cv2.CvtColor(resizedImg, gray, ColorConversionCodes.BGR2GRAY);
            _logger.SaveImage(gray, "grayscale", "Converted to grayscale");

            var timeMarkDetector = new GuidedTimeMarkDetector(resizedImg, _template);
            // The thresholds are tried in this order and the loop stops at the first success, so
            // 180 is preferred and the later values are fallbacks. Every attempt reuses the same
            // detector and image.
            int[] thresholds = new int[] { 180, 160, 220, 150, 170 };
            bool found = false;
            List<Point> targetLefts = null;
            List<Point> targetRights = null;

            foreach (int th in thresholds)
            {
                _logger.Debug($"Trying threshold: {th}");
                if (timeMarkDetector.GetTargetReferenceLines(resizedImg, out targetLefts, out targetRights, th))
                {
                    found = true;
                    _logger.Info($"Success with threshold: {th}, found {targetLefts.Count} rows");
                    break;
                }
            }

            if (!found)
            {
                _logger.Error("Failed to detect time marks with all thresholds");
                gray.Dispose();
                return null;
            }

            // The out lists from the successful attempt are the ones passed here, and the reader
            // works on the grayscale copy rather than the color image.
            var answerReader = new AnswerReader(gray, _template, targetLefts, targetRights);
            string answersResult = answerReader.ReadAnswers(marks);

            // Dispose heavy Mat to release unmanaged memory
            gray.Dispose();

            double totalMs = _logger.EndTimer("ProcessImage");
            _logger.Info($"Processing completed in {totalMs:F2} ms");

            return answersResult;
        }


    }
}
