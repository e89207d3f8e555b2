/*
 * Writes intermediate images as JPEG files into one output folder through a single shared
 * instance. Callers enable it through IsEnabled. Save writes a named file, SaveAuto builds a
 * numbered, time-stamped name, and SaveWithPoints draws markers on a color copy before saving.
 * Every saved path is recorded so PrintStatistics can report the count and folder.
 */
using OpenCvSharp;
using System.Collections.Generic;
using System.IO;
using System;
using System.Runtime.CompilerServices;

namespace OMRConsoleReader
{
    /// <summary>
    /// Saves debug images to a chosen output folder.
    /// </summary>
    public class DebugImageWriter
    {
        private static DebugImageWriter _instance;
        private static readonly object _lock = new object();
        private List<string> _savedFiles;
        private int _autoCounter = 0;

        public static DebugImageWriter Instance
        {
            get
            {
                // Double-checked locking creates the instance once even when several threads ask
                // for it at the same time.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DebugImageWriter();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Starts false, so nothing is written until a caller turns it on.
        /// </summary>
        public bool IsEnabled { get; set; }
        public string OutputDirectory { get; private set; }
        public int JpegQuality { get; set; } = 90;

        private DebugImageWriter()
        {
            _savedFiles = new List<string>();
            // The default folder is OMR_Debug under the process's current directory, and it is
            // created on construction.
            string defaultPath = Path.Combine(Directory.GetCurrentDirectory(), "OMR_Debug");
            SetOutputDirectory(defaultPath);
        }

        public void SetOutputDirectory(string directoryPath)
        {
            OutputDirectory = directoryPath;
            if (!Directory.Exists(OutputDirectory))
            {
                try
                {
                    Directory.CreateDirectory(OutputDirectory);
                }
                catch
                {
                    // A folder that cannot be created turns saving off, which also overrides an
                    // earlier enable.
                    IsEnabled = false; // Disable if we can't create the directory
                }
            }
        }

        public void ResetCounter()
        {
            _autoCounter = 0;
        }

        public bool Save(Mat image, string fileName, [CallerMemberName] string caller = "")
        {
            if (!IsEnabled || image == null || image.Empty())
            {
                return false;
            }

            try
            {
                // The .jpg extension is always appended, so fileName should be given without an
                // extension.
                string filePath = System.IO.Path.Combine(OutputDirectory, fileName + ".jpg");

                ImageEncodingParam compressionParams = new ImageEncodingParam(ImwriteFlags.JpegQuality, JpegQuality);

                Cv2.ImWrite(filePath, image, compressionParams);
                // Only files that were written without an exception are recorded for
                // PrintStatistics.
                _savedFiles.Add(filePath);
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SaveAuto(Mat image, string stageName, [CallerMemberName] string caller = "")
        {
            if (!IsEnabled || image == null || image.Empty())
            {
                return false;
            }

            // The counter is padded to three digits and followed by the stage and the current
            // hour, minute and second. Counter 3 with stage "edges" starts "003_edges_". The
            // counter advances only when saving is enabled, and ResetCounter restarts it at zero.
            string fileName = $"{_autoCounter++:D3}_{stageName}_{DateTime.Now:HHmmss}";
            return Save(image, fileName, caller);
        }

        public bool SaveWithPoints(Mat image, string fileName, List<OpenCvSharp.Point> points, Scalar? color = null, int radius = 3)
        {
            if (!IsEnabled || image == null || image.Empty())
            {
                return false;
            }

            try
            {
                // Markers are drawn on a copy so the caller's image is left as it was. A
                // single-channel copy is converted to BGR so that colored markers remain visible.
                Mat imgWithPoints = image.Clone();

                if (imgWithPoints.Channels() == 1)
                {
                    Mat colorImg = new Mat();
                    Cv2.CvtColor(imgWithPoints, colorImg, ColorConversionCodes.GRAY2BGR);
                    imgWithPoints.Dispose();
                    imgWithPoints = colorImg;
                }

                // Scalar values are in BGR order, so (0, 0, 255) is red.
                Scalar pointColor = color ?? new Scalar(0, 0, 255); // Red by default

                foreach (var pt in points)
                {
                    // Each point gets a filled dot plus a one-pixel outline two pixels wider.
                    Cv2.Circle(imgWithPoints, pt, radius, pointColor, -1);
                    Cv2.Circle(imgWithPoints, pt, radius + 2, pointColor, 1);
                }

                // The file is saved under fileName with the suffix "_with_points".
                bool result = Save(imgWithPoints, fileName + "_with_points");
                imgWithPoints.Dispose();

                return result;
            }
            catch
            {
                return false;
            }
        }

        public void PrintStatistics()
        {
            if (!IsEnabled) return;

            Console.WriteLine($"[DebugImageWriter] Files saved: {_savedFiles.Count}");
            Console.WriteLine($"[DebugImageWriter] Output directory: {OutputDirectory}");
        }
    }
}
