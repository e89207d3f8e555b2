using System;
using System.IO;
using System.Net;
using System.Text;

namespace MivoBex.Utilities
{
    /// <summary>
    /// تنظیمات سازگاری محیط اجرا در شروع برنامه
    /// </summary>
    internal static class WindowsCompatibility
    {
        public static void Configure()
        {
            // ثبت code page های قدیمی
            try
            {
                // This makes Encoding.GetEncoding accept legacy code pages that are not built in.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch
            {
            }

            // افزودن پوشهٔ برنامه به ابتدای PATH برای پیدا شدن DLL های بومی
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // This is a substring test, so repeated calls do not prepend the folder again.
                // Only this process's PATH changes.
                if (path.IndexOf(baseDir, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // BaseDirectory ends with a separator, so "C:\App\" becomes "C:\App" followed
                    // by ";" and the old PATH.
                    Environment.SetEnvironmentVariable("PATH",
                        baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.PathSeparator.ToString() + path);
                }
            }
            catch
            {
            }

            // تنظیمات شبکه
            try
            {
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.DefaultConnectionLimit = 20;
                // This assigns TLS 1.2 alone rather than adding it to the enabled protocols.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }
    }
}
