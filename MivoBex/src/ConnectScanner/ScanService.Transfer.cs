/*
 * Starts a TWAIN scan on a named source and writes each transferred page as a JPEG into the
 * configured output folder. StartScan stores the config and resets per-run state: the pause flag,
 * the accepted-page count, the re-enable counter and the session-keep flags. It then opens the
 * source, applies capabilities and enables it, in that order. Session_DataTransferred and
 * NextOutputPath both read currentConfig and _acceptedPages, so StartScan must set them before the
 * first transfer. TryOpenDriverSettingsUiOnce reuses OpenNamedSource to show the driver's own
 * dialog instead of scanning.
 */
using NTwain;
using NTwain.Data;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace ConnectScanner
{
    public partial class ScanService
    {
        /// <summary>اسکن را با منبع نام‌برده شروع می‌کند؛ صفحات در config.OutputPath ذخیره می‌شوند.</summary>
        public bool StartScan(string scannerName, ScanConfig config, nint parentHwnd)
        {
            try
            {
                currentConfig = config;
                lock (_pauseLock)
                    _isPaused = false;
                _acceptedPages = 0;
                _kodakEmptyReenable = 0;
                // The session is kept alive only for feeder scans not limited to one sheet; e.g.
                // UseADF true with PageCount 0 keeps it, while PageCount 1 does not.
                _keepSessionAlive = config.UseADF && config.PageCount != 1;
                _kodakContinuousAdf = _keepSessionAlive && ScannerCatalog.IsKodak(scannerName);
                // The folder must exist before the first page is written; CreateDirectory does
                // nothing if it already exists.
                Directory.CreateDirectory(config.OutputPath);

                if (!OpenNamedSource(scannerName))
                    return false;
                ConfigureScannerWithCapabilityCheck(source, config);
                return EnableSource(SourceEnableMode.NoUI, parentHwnd);
            }
            catch (Exception ex)
            {
                Log?.Invoke("StartScan error: " + ex.Message);
                Logger.Error(ex);
                return false;
            }
        }

        private bool OpenNamedSource(string scannerName)
        {
            // The source is reset and the session opened before the lookup. Names match ignoring
            // case, and the first match wins.
            ResetSourceForReuse();
            SafeSessionOpen(session);
            source = session.GetSources().FirstOrDefault(s =>
                string.Equals(s.Name, scannerName, StringComparison.OrdinalIgnoreCase));
            if (source == null)
            {
                Log?.Invoke("Scanner '" + scannerName + "' not found");
                return false;
            }
            return OpenSourceWithRetry();
        }

        private void Session_DataTransferred(object sender, DataTransferredEventArgs e)
        {
            try
            {
                using (var page = (Bitmap)e.GetNativeImage())
                {
                    NotifyRawImage(page);
                    string path = NextOutputPath();
                    // اول با نام موقت؛ ImageProcessor فایل نیمه‌نوشته را برنمی‌دارد
                    string temp = Path.Combine(Path.GetDirectoryName(path), "~" + Path.GetFileName(path) + ".tmp");
                    // A JpegQuality of zero or less falls back to 95.
                    ImageHelper.SaveBitmapAsJpeg(page, temp, currentConfig.JpegQuality > 0 ? currentConfig.JpegQuality : 95);
                    // If saving or moving throws, the catch logs the error and _acceptedPages is
                    // not incremented for that page.
                    File.Move(temp, path);
                    _acceptedPages++;
                    Log?.Invoke("📄 صفحه " + _acceptedPages + " ذخیره شد: " + Path.GetFileName(path));
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("DataTransferred error: " + ex.Message);
                Logger.Error(ex);
            }
        }

        private string NextOutputPath()
        {
            // When the rule has neither {Counter} nor {Time}, {Counter} is appended; e.g.
            // "{Date}_{Page}" becomes "{Date}_{Page}_{Counter}".
            string rule = string.IsNullOrWhiteSpace(currentConfig.FileNameRule) ? "{Date}_{Time}_{Counter}" : currentConfig.FileNameRule;
            if (!rule.Contains("{Counter}") && !rule.Contains("{Time}"))
                rule += "_{Counter}";   // بدون آن نام هر صفحه تکراری می‌شود
            // The counter starts one past the accepted pages and rises until the name is not on
            // disk. E.g. with 2 pages accepted, padding 4 and a file for 0003 already present, the
            // next name uses 0004. Padding below 1 is treated as 1, and {Scanner} has invalid
            // filename characters removed.
            for (int counter = _acceptedPages + 1; ; counter++)
            {
                string name = rule
                    .Replace("{Date}", DateTime.Now.ToString("yyyyMMdd"))
                    .Replace("{Time}", DateTime.Now.ToString("HHmmssfff"))
                    .Replace("{Counter}", counter.ToString().PadLeft(Math.Max(1, currentConfig.CounterPadding), '0'))
                    .Replace("{Page}", (_acceptedPages + 1).ToString())
                    .Replace("{Scanner}", string.Concat((currentConfig.ScannerName ?? "").Split(Path.GetInvalidFileNameChars())))
                    .Replace("{Resolution}", currentConfig.Resolution.ToString());
                string path = Path.Combine(currentConfig.OutputPath, name + ".jpg");
                if (!File.Exists(path))
                    return path;
            }
        }

        /// <summary>منبع را با UI خود درایور باز می‌کند و تا بسته شدن آن (غیرفعال شدن منبع) صبر می‌کند، حداکثر ۱۰ ثانیه.</summary>
        private bool TryOpenDriverSettingsUiOnce(string scannerName, IntPtr parentHwnd)
        {
            if (!OpenNamedSource(scannerName))
                return false;

            ReturnCode rc;
            // The guard suppresses system error boxes only while Enable runs.
            using (new ScannerMissingDialogGuard())
                rc = source.Enable(SourceEnableMode.ShowUI, showUI: true, parentHwnd);
            // On rejection, Cleanup runs before returning false.
            if (rc != ReturnCode.Success)
            {
                Log?.Invoke("Driver UI rejected: " + rc);
                Cleanup();
                return false;
            }

            // Waits while the session state is 5 or higher, pumping messages with DoEvents so the
            // driver dialog stays responsive. It still returns true if the 10 seconds pass with
            // the dialog open.
            DateTime until = DateTime.Now.AddSeconds(10);
            while (session.State >= 5 && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
