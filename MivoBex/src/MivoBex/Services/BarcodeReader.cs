using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using MivoBex.Classes;

using OMRConsoleReader;

namespace MivoBex.Services
{
    /// <summary>
    /// تنظیمات و توابع BarcodeReader
    /// </summary>
    public static class BarcodeReader
    {
        private static readonly MivoBex.Classes.ILogger _logger = MivoBex.Classes.LoggerHelper.GetLogger("BarcodeReader");

        /// <summary>
        /// تنظیم رجیستری ScandAll 21 برای اسکن خودکار
        /// </summary>
        /// <param name="savePath">مسیر ذخیره فایل‌ها</param>
        /// <returns>True در صورت موفقیت</returns>
        public static bool SetScandAllSettings(string savePath)
        {
            try
            {
                // مسیر رجیستری ScandAll 21
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Fujitsu\ScandAll 21\File"))
                {
                    if (key != null)
                    {
                        // Written under the current user only. The numeric codes are passed to
                        // ScandAll exactly as given.
                        key.SetValue("Prefix", "mrk", RegistryValueKind.String);
                        key.SetValue("Path", savePath, RegistryValueKind.String);
                        key.SetValue("Start", 2, RegistryValueKind.DWord);
                        key.SetValue("FileType", 3, RegistryValueKind.DWord);
                        key.SetValue("Quality", 4, RegistryValueKind.DWord);
                        key.SetValue("Digit", 5, RegistryValueKind.DWord);

                        _logger.Info("تنظیمات ScandAll با موفقیت اعمال شد!");
                        return true;
                    }
                }

                // Reached only when CreateSubKey returns null.
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در تنظیم ScandAll: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// قرائت کامل پاسخنامه (شماره پایه + محل، پاسخ‌های معلم و داوطلب) با تشخیص خودکار صفحه اضافه.
        /// کتابخانه OMRConsoleReader را مستقیم صدا می‌زند (از طریق ارجاع به پروژه کتابخانه).
        /// </summary>
        /// <param name="imagePath">مسیر تصویر پاسخنامه</param>
        /// <returns>نتیجه قرائت شامل پاسخ‌ها (پایه#پاسخ‌ها$پاسخ‌های کارت آزمون) و کد خطا در صورت شکست</returns>
        public static Task<string> GetFullResultAsync(string imagePath)
        {
            // The synchronous OMR call runs on the thread pool so the UI thread is not blocked.
            return Task.Run(() =>
            {
                try
                {
                    // Null from this method means a missing file or an exception. That keeps it
                    // distinct from output produced by the library.
                    if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                    {
                        _logger.Error("فایل تصویر وجود ندارد: " + imagePath);
                        return null;
                    }

                    // پردازش OMR: خروجی = پایه#پاسخ‌های معلم$پاسخ‌های داوطلب — صفحه اضافه با SideRef خودکار تشخیص داده می‌شود
                    string result = OmrSheetReader.Process(imagePath);

                    // Empty output or "null$null" is returned untrimmed, as the library produced
                    // it. Callers must handle these forms themselves.
                    if (string.IsNullOrWhiteSpace(result) || result == "null$null")
                    {
                        // برگردان همان خروجی خام کتابخانه تا در پنل نمایش داده شود
                        return result;
                    }

                    return result.Trim();
                }
                catch (Exception ex)
                {
                    // لاگ کردن خطا
                    _logger.Error("خطای غیرمنتظره در قرائت پاسخنامه: " + ex.Message, ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// همان قرائت OMR + طبقه\u200cبندی قطعی خروجی (بارکد‌نبود در کسری از ثانیه).
        /// </summary>
        public static Task<OMRConsoleReader.OmrClassifyResult> GetClassifiedAsync(string imagePath)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                    {
                        _logger.Error("فایل تصویر وجود ندارد: " + imagePath);
                        // Never returns null. Any failure is reported as Kind = Error.
                        return new OMRConsoleReader.OmrClassifyResult { Kind = OMRConsoleReader.OmrClassifyKind.Error };
                    }
                    return OmrSheetReader.ProcessClassified(imagePath);
                }
                catch (Exception ex)
                {
                    _logger.Error("خطا در طبقه\u200cبندی قرائت: " + ex.Message, ex);
                    return new OMRConsoleReader.OmrClassifyResult { Kind = OMRConsoleReader.OmrClassifyKind.Error };
                }
            });
        }

        /// <summary>
        /// قرائت فقط پاسخ\u200cها از ناحیه گزینه\u200cها بدون بارکد/OCR (اسکن گروهی برگه ساده).
        /// خروجی: پایه#فقط ستون اول — یا null در صورت خطا.
        /// </summary>
        public static Task<string> GetAnswersOnlyAsync(string imagePath)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                    {
                        _logger.Error("فایل تصویر وجود ندارد: " + imagePath);
                        return null;
                    }
                    // Null is returned for a missing file or an exception; otherwise the library
                    // result is passed through unchanged.
                    return OmrSheetReader.ProcessAnswersOnly(imagePath);
                }
                catch (Exception ex)
                {
                    _logger.Error("خطا در قرائت گزینه\u200cها بدون بارکد: " + ex.Message, ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Blocks the caller until OMR finishes. This is not expected to deadlock on the UI thread,
        /// because the work runs in Task.Run without the caller's context.
        /// </summary>
        public static string GetFullResult(string imagePath) => GetFullResultAsync(imagePath).GetAwaiter().GetResult();

        /// <summary>
        /// تست اینکه آیا BarcodeReader کار می‌کند
        /// </summary>
        /// <returns>True در صورت موفقیت</returns>
        public static bool TestBarcodeReader()
        {
            // The relative name resolves against the current working directory. If the file is
            // missing the test reports false.
            string testImage = "test_barcode.jpg"; // فایل تست

            if (File.Exists(testImage))
            {
                string result = GetFullResult(testImage);
                return result != null;
            }

            return false;
        }

        /// <summary>
        /// بررسی اینکه آیا پروسه در حال اجرا است
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            try
            {
                // GetProcessesByName expects a name without extension, so "FImage.exe" becomes
                // "FImage".
                string name = Path.GetFileNameWithoutExtension(processName);
                Process[] processes = Process.GetProcessesByName(name);
                return processes.Length > 0;
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در بررسی پروسه {processName}: " + ex.Message, ex);
            }

            return false;
        }

        public static bool RunScandAll()
        {
            // Checked in order, and the first existing file wins.
            List<string> possiblePaths = new List<string>
            {
                @"C:\Program Files (x86)\ScandAll 21\FImage.exe",
                @"C:\Program Files\ScandAll 21\FImage.exe",
                @"C:\Program Files (x86)\Fujitsu\ScandAll 21\FImage.exe",
                @"C:\Program Files\Fujitsu\ScandAll 21\FImage.exe"
            };

            string scandAllPath = null;
            foreach (string path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    scandAllPath = path;
                    break;
                }
            }

            // The install path is checked before the running check, so the method returns false
            // when no copy is found even if one is running.
            if (string.IsNullOrEmpty(scandAllPath))
            {
                _logger.Error("فایل FImage.exe پیدا نشد!");
                return false;
            }

            // An instance already running counts as success and no second copy is started.
            if (IsProcessRunning("FImage.exe"))
            {
                _logger.Info("ScandAll 21 در حال اجراست!");
                return true;
            }

            try
            {
                _logger.Info("در حال اجرای ScandAll 21...");

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = scandAllPath,
                    UseShellExecute = true,
                    CreateNoWindow = false
                };

                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در اجرای ScandAll: " + ex.Message, ex);
                return false;
            }
        }

        // ==================== توابع اضافی (اختیاری) ====================

        /// <summary>
        /// اجرای ScandAll به‌عنوان اسکنر برنامه
        /// </summary>
        public static void RunScandAllSimple()
        {
            RunScandAll();
        }

        /// <summary>
        /// تابع کمکی برای گرفتن بارکد با مدیریت خطاهای بیشتر
        /// </summary>
        /// <param name="imagePath">مسیر تصویر</param>
        /// <returns>شیء BarcodeResult حاوی اطلاعات کامل</returns>
        public static BarcodeResult ReadBarcodeWithDetails(string imagePath)
        {
            BarcodeResult result = new BarcodeResult();

            if (!File.Exists(imagePath))
            {
                result.Success = false;
                result.ErrorMessage = $"فایل تصویر {imagePath} وجود ندارد";
                return result;
            }

            string rawOutput = GetFullResult(imagePath);

            // Null means only a missing file or an exception. "null$null" output still counts as
            // Success.
            if (rawOutput == null)
            {
                result.Success = false;
                result.ErrorMessage = "خطا در خواندن بارکد";
                return result;
            }

            result.Success = true;
            result.RawOutput = rawOutput;

            // تلاش برای پارس کردن عدد
            if (OmPayloadParser.TryExtractDav(rawOutput, out int barcode))
            {
                result.Barcode = barcode;
            }
            else
            {
                // When no number can be extracted, Success stays true, Barcode is 0 and Warning
                // says why.
                result.Barcode = 0;
                result.Warning = "خروجی قابل تبدیل به عدد نیست";
            }

            return result;
        }
    }

    /// <summary>
    /// کلاس نتیجه BarcodeReader
    /// </summary>
    public class BarcodeResult
    {
        public bool Success { get; set; }
        public int Barcode { get; set; }
        public string RawOutput { get; set; }
        public string ErrorMessage { get; set; }
        public string Warning { get; set; }
    }
}
