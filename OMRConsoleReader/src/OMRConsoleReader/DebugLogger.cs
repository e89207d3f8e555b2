/*
 * Keeps one process-wide logger: callers reach it through Instance, call Initialize to open a
 * timestamped session folder, then send messages, timers and images. Each message goes through
 * Write, which drops anything above LogLevel and sends the rest to the console, the text file, or
 * both, as the switches say. Images get a running three-digit prefix so their files sort in save
 * order.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace OMRConsoleReader
{
    /// <summary>
    /// Session logger of the OMR pipeline: text log and numbered debug images.
    /// Every call does nothing while EnableLogging is false.
    /// LogLevel: 0 = errors, 1 = + warnings, 2 = + info/steps, 3 = + debug/variables.
    /// </summary>
    public class DebugLogger
    {
        /// <summary>
        /// The private constructor makes Instance the only logger, so settings, timers and the
        /// image counter are shared by every caller.
        /// </summary>
        public static DebugLogger Instance { get; } = new DebugLogger();

        private readonly Dictionary<string, Stopwatch> _timers = new Dictionary<string, Stopwatch>();
        private string _logFile;
        private int _imageCounter;

        public bool EnableLogging { get; set; }
        public string LogDirectory { get; private set; } = "";
        public int LogLevel { get; set; } = 3;
        public bool SaveImages { get; set; }
        public bool SaveTextLog { get; set; }
        public bool LogToConsole { get; set; }

        private DebugLogger()
        {
        }

        /// <summary>
        /// Creates a new session folder under outputBasePath for this run.
        /// </summary>
        public void Initialize(string outputBasePath)
        {
            // Milliseconds in the folder name keep two sessions started within the same second in
            // separate folders.
            LogDirectory = Path.Combine(outputBasePath, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(LogDirectory);
            _logFile = Path.Combine(LogDirectory, "omr_log.txt");
            // Resetting the counter restarts image numbering at 001 for each session.
            _imageCounter = 0;
        }

        public void Step(int stepNumber, string title) => Write(2, $"===== Step {stepNumber}: {title} =====");
        public void Debug(string message) => Write(3, "[DEBUG] " + message);
        public void Info(string message) => Write(2, "[INFO] " + message);
        public void Warning(string message) => Write(1, "[WARN] " + message);
        public void Error(string message) => Write(0, "[ERROR] " + message);
        public void Var(string name, object value) => Write(3, $"[VAR] {name} = {value}");

        public void StartTimer(string name)
        {
            if (!EnableLogging) return;
            _timers[name] = Stopwatch.StartNew();
        }

        /// <summary>Elapsed milliseconds since StartTimer(name); 0 when off or unknown.</summary>
        public double EndTimer(string name)
        {
            // EndTimer removes the entry, so a second EndTimer for the same name returns 0; a
            // repeated StartTimer replaces the earlier stopwatch.
            if (!EnableLogging || !_timers.TryGetValue(name, out Stopwatch sw)) return 0;
            _timers.Remove(name);
            double ms = sw.Elapsed.TotalMilliseconds;
            Write(3, $"[TIMER] {name}: {ms:F2} ms");
            return ms;
        }

        public void SaveImage(Mat image, string name, string description)
        {
            if (!EnableLogging || !SaveImages || image == null || image.Empty()) return;
            // Pre-increment numbers the first image 001, so the tenth image saved as "gray"
            // becomes 010_gray.png.
            string fileName = $"{++_imageCounter:D3}_{name}.png";
            Cv2.ImWrite(Path.Combine(LogDirectory, fileName), image);
            Debug($"Image {fileName}: {description}");
        }

        public void SaveImageWithPoints(Mat image, string name, List<Point> points, Scalar color, int radius)
        {
            if (!EnableLogging || !SaveImages || image == null || image.Empty()) return;
            using (Mat vis = new Mat())
            {
                // Gray input is expanded to three channels so the circles show in colour; other
                // input is copied so the caller's image stays unmarked.
                if (image.Channels() == 1)
                    Cv2.CvtColor(image, vis, ColorConversionCodes.GRAY2BGR);
                else
                    image.CopyTo(vis);
                foreach (var p in points)
                    Cv2.Circle(vis, p, radius, color, -1);
                SaveImage(vis, name, $"{points.Count} points");
            }
        }

        private void Write(int level, string message)
        {
            // With LogLevel 1, for example, Error (0) and Warning (1) pass while Info and Step (2)
            // and Debug, Var and timers (3) are dropped.
            if (!EnableLogging || level > LogLevel) return;
            string line = $"{DateTime.Now:HH:mm:ss.fff} {message}";
            if (LogToConsole) Console.WriteLine(line);
            // _logFile is null until Initialize runs, so earlier lines reach only the console.
            if (SaveTextLog && _logFile != null) File.AppendAllText(_logFile, line + Environment.NewLine);
        }
    }
}
