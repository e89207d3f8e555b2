/*
 * Hands out named loggers that all append timestamped lines to one log file, created per run in a
 * Logs folder beside the executable. The single LoggerManager, built lazily under a lock, picks
 * that file path once in its constructor. GetLogger then caches one Logger per name and passes the
 * path to it. Each Logger formats a line with time, name, level, message and optional exception
 * details, then appends it under a static lock that every Logger shares. LoggerHelper is a
 * shortcut to the singleton's GetLogger.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Text;

namespace MivoBex.Classes
{
    /// <summary>
    /// مدیریت گرفتن Logger ها
    /// </summary>
    public class LoggerManager
    {
        /// <summary>
        /// Lazily created singleton, read and written only inside the lock in Instance.
        /// </summary>
        private static LoggerManager? _instance;
        private static readonly object _lock = new object();
        private readonly ConcurrentDictionary<string, ILogger> _loggers;
        /// <summary>
        /// Set once by SetupRootLogger and handed to every Logger made afterwards; it stays null if
        /// building the folder or path threw.
        /// </summary>
        private string? _currentLogFilePath;

        /// <summary>
        /// The member name is written verbatim into each log line, for example "WARNING".
        /// </summary>
        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARNING,
            ERROR,
            CRITICAL
        }

        private LoggerManager()
        {
            _loggers = new ConcurrentDictionary<string, ILogger>();
            SetupRootLogger();
        }

        public static LoggerManager Instance
        {
            get
            {
                // The whole check-and-create runs under the lock, so two threads cannot each build
                // a manager with its own timestamped file.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new LoggerManager();
                    }
                    return _instance;
                }
            }
        }

        private void SetupRootLogger()
        {
            try
            {
                string logDir = Path.Combine(System.Windows.Forms.Application.StartupPath, "Logs");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                
                // The timestamp has one-second resolution, giving one app_log_yyyyMMdd_HHmmss.log
                // per process start.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                _currentLogFilePath = Path.Combine(logDir, $"app_log_{timestamp}.log");
            }
            catch (Exception ex)
            {
                // The error is shown rather than rethrown, so the constructor still completes and
                // GetLogger keeps working.
                System.Windows.Forms.MessageBox.Show($"خطا در راه‌اندازی سیستم لاگینگ: {ex.Message}", "خطا", 
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public ILogger GetLogger(string? name = null)
        {
            // A null or empty name maps to "DefaultLogger", so GetLogger() and GetLogger("")
            // return the same instance.
            if (string.IsNullOrEmpty(name)) name = "DefaultLogger";
            // Under contention the factory may run more than once, but GetOrAdd stores and returns
            // only one Logger per name.
            return _loggers.GetOrAdd(name, key => new Logger(key, _currentLogFilePath));
        }
        
        public string? GetLogFilePath() => _currentLogFilePath;
    }

    public class Logger : ILogger
    {
        private readonly string _name;
        private readonly string? _logFilePath;
        private static readonly object _fileLock = new object();   // one lock for all loggers: they share one file

        public Logger(string name, string? logFilePath)
        {
            _name = name;
            _logFilePath = logFilePath;
        }

        private void WriteLog(LoggerManager.LogLevel level, string message, Exception? ex = null)
        {
            string exDetails = "";
            if (ex != null)
            {
                // Exception details start on new lines, so one entry can span several lines of the
                // file.
                exDetails = $"\nException: {ex.Message}\nStackTrace: {ex.StackTrace}";
            }

            // Produces lines like "yyyy-MM-dd HH:mm:ss - ReportGenerator - INFO - text".
            string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {_name} - {level} - {message}{exDetails}";

            lock (_fileLock)
            {
                try
                {
                    // Any exception from the append is caught and dropped, so a logging call does
                    // not throw out to its caller.
                    File.AppendAllText(_logFilePath!, logMessage + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception) { }
            }
        }

        public void Debug(string message) => WriteLog(LoggerManager.LogLevel.DEBUG, message);
        public void Info(string message) => WriteLog(LoggerManager.LogLevel.INFO, message);
        public void Warning(string message) => WriteLog(LoggerManager.LogLevel.WARNING, message);
        public void Error(string message) => WriteLog(LoggerManager.LogLevel.ERROR, message);
        public void Error(string message, Exception ex) => WriteLog(LoggerManager.LogLevel.ERROR, message, ex);
        public void Critical(string message) => WriteLog(LoggerManager.LogLevel.CRITICAL, message);
        public void Critical(string message, Exception ex) => WriteLog(LoggerManager.LogLevel.CRITICAL, message, ex);
        public void Log(LoggerManager.LogLevel level, string message) => WriteLog(level, message);
    }

    /// <summary>
    /// Lets code obtain a named logger without touching LoggerManager.Instance directly.
    /// </summary>
    public static class LoggerHelper
    {
        public static ILogger GetLogger(string? name = null)
        {
            return LoggerManager.Instance.GetLogger(name);
        }
    }
}
