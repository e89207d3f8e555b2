using System.Runtime.InteropServices;

namespace ConnectScanner
{
    /// <summary>
    /// در مدت باز کردن منبع TWAIN پنجره‌های خطای سیستم (مثل CreateFileW وقتی اسکنر وصل نیست) را خاموش می‌کند.
    /// </summary>
    public sealed class ScannerMissingDialogGuard : IDisposable
    {
        private const uint SEM_FAILCRITICALERRORS = 0x0001, SEM_NOOPENFILEERRORBOX = 0x8000;
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private readonly uint _previous;

        /// <summary>
        /// Keeps the mode that SetErrorMode replaces so Dispose can restore it. Wrap the TWAIN open
        /// in a using block so the suppression also ends on exceptions. Off Windows, nothing is
        /// changed.
        /// </summary>
        public ScannerMissingDialogGuard()
        {
            if (IsWindows)
                _previous = SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOOPENFILEERRORBOX);
        }

        public void Dispose()
        {
            if (IsWindows)
                SetErrorMode(_previous);
        }

        [DllImport("kernel32.dll")]
        private static extern uint SetErrorMode(uint mode);
    }

    public static class Logger
    {
        public static void Error(Exception ex) =>
            MivoBex.Classes.LoggerHelper.GetLogger("Scanner").Error(ex.Message, ex);
    }
}
