/*
 * Polls an input folder for scanned answer-sheet images and sorts each one into a folder tree
 * under the working directory's Azmon/<azmonId> path, saving one local result row per sheet
 * through DataManager. ProcessImagesAsync waits until each new file is fully written, runs quality
 * inspection and then rotation/barcode detection, and lets the first matching check pick the
 * destination folder, status code, SessionScanStats counter and progress message. The counter
 * picId comes from DataManager.GetNextPicId; it is refreshed after each successful save and also
 * names files moved by MovePicRn. Quality, low-resolution and white-sheet defects end the run
 * through ReportDefectAndStopAsync unless ContinueOnDefect is set, while upside-down and duplicate
 * sheets end it in every case. Pause and Resume set a flag that the loop polls, and batch ids are
 * resolved lazily through EnsureBatchId.
 */
using MivoBex.Classes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static MivoBex.Services.SessionScanStats;

namespace MivoBex.Services
{
    /// <summary>
    /// Holds per-run state: the pause flag, a lazily resolved batch id, and the UI events raised
    /// while the folder-polling loop runs.
    /// </summary>
    public class ImageProcessor
    {

        // ==================== پشتیبانی وقفه ====================

        private bool _isPaused = false;
        /// <summary>
        /// Guards _isPaused inside Pause, Resume and IsPaused.
        /// </summary>
        private readonly object _pauseLock = new object();
        /// <summary>
        /// Incremented when OMR output is empty and in the per-file exception handler.
        /// </summary>
        private int _unreadCount;
        /// <summary>
        /// Optional sink for short, user-facing progress lines, one or more per file; when null, no
        /// progress text is emitted.
        /// </summary>
        public Action<string>? ProgressLog;

        /// <summary>شناسهی جلسه اسکن فعلی (برای ردیابی GenScanResults حتی وقتی نتیجه به دلیل خطای شبکه یا served فقط ذخیره می\u200Cشود).</summary>
        public long CurrentBatchId { get; set; }

        /// <summary>
        ///   <para>وقتی <see cref="CurrentBatchId"/> = 0 است (اتصال شبکه قطع بوده) فراخوانده می\u200Cشود تا جلسه جدید بسازد و بعد از برقراری اتصال، ثبت به سرور هم نتیجه بدهد.</para>
        /// </summary>
        public Func<long>? EnsureBatchId { get; set; }

        /// <summary>در حالت «ادامه در صورت معیوب بودن»، اسکن با برگه‌های معیوب متوقف نمی‌شود (به‌جز برگه وارونه و تکراری).</summary>
        public bool ContinueOnDefect { get; set; }

        /// <summary>
        /// Returns CurrentBatchId when it is positive. Otherwise it calls EnsureBatchId and stores
        /// the result, so later calls reuse it. Example: with CurrentBatchId 0 and a factory
        /// returning 57, the first save triggers the call and every later save gets 57 without
        /// calling the factory again.
        /// </summary>
        private long ResolveBatchId()
        {
            if (CurrentBatchId > 0) return CurrentBatchId;
            if (EnsureBatchId != null)
            {
                // A throwing factory is ignored, so the save goes ahead with the current id and
                // the next save tries the factory again.
                try { CurrentBatchId = EnsureBatchId(); } catch { }
            }
            return CurrentBatchId;
        }

        /// <summary>
        /// گزارش دقیق اسکن معیوب (برای نمایش درخواست اسکنر / تأیید اسکن‌های سالم)
        /// </summary>
        public class ScanDefect
        {
            /// <summary>
            /// Path the image ended up at after its move, or the original path if the move failed.
            /// For duplicates it points to the earlier sheet's file when that path is known.
            /// </summary>
            public string ImagePath { get; set; } = "";
            public string Reason { get; set; } = "";
            /// <summary>
            /// One of the quality inspector's issue types, or "LowResolution", "White",
            /// "UpsideDown" or "Duplicate".
            /// </summary>
            public string IssueType { get; set; } = "";
            /// <summary>
            /// Passed to the handler only. The loop decides by itself whether to return after
            /// reporting: true for upside-down and duplicate, !ContinueOnDefect for the other
            /// defects.
            /// </summary>
            public bool HaltScan { get; set; } = false;
        }

        /// <summary>
        /// داوطلب تکراری: کاربر تصمیم می‌گیرد نتیجه تکراری کنار گذاشته نشود و نتیجه جدید جایگزین شود.
        /// </summary>
        public class DuplicateDavInfo
        {
            /// <summary>
            /// Built by ConfirmReplaceDuplicateAsync from the new sheet and the stored successful
            /// result for the same dav.
            /// </summary>
            public int Dav { get; set; }
            public int AzmonId { get; set; }
            public string NewImagePath { get; set; } = "";
            public string? ExistingImagePath { get; set; }
            /// <summary>
            /// State of the stored row. A value of 2 or more makes the replacement also delete the
            /// row from the server.
            /// </summary>
            public int ExistingState { get; set; }
            public int ExistingPicId { get; set; }
        }

        // Events برای ارتباط با UI
        public event Func<ScanDefect, Task>? OnScanDefectDetected;
        /// <summary>
        /// The handler returns true to replace the stored result. With no subscriber, the stored
        /// result is kept.
        /// </summary>
        public event Func<DuplicateDavInfo, Task<bool>>? OnDuplicateDavDetected;
        /// <summary>
        /// Raised with the numbered destination path and the saved code, for white-barcode sheets
        /// and for successful reads.
        /// </summary>
        public event Action<string, string>? OnSheetProcessed; // imagePath, barcodeResult

        public class ManualBarcodeResult
        {
            public bool UserConfirmed { get; set; } = false;
            public bool UserSkipped { get; set; } = false;
            public bool UserStopped { get; set; } = false;
            public string? ManualBarcode { get; set; }
        }

        public class LowResolutionResult
        {
            public bool UserConfirmed { get; set; } = false;
            public bool UserStopped { get; set; } = false;
            public bool WantToChangeSettings { get; set; } = false;
        }

        /// <summary>
        /// The loop sees the flag only at its next WaitIfPausedAsync check, which runs before each
        /// directory listing and before each file, so the file in progress is finished first.
        /// </summary>
        public void Pause()
        {
            lock (_pauseLock)
            {
                _isPaused = true;
                _logger.Info("⏸ پردازش تصاویر به حالت وقفه درآمد");
            }
        }

        /// <summary>
        /// Clearing the flag lets WaitIfPausedAsync return within about 500 ms.
        /// </summary>
        public void Resume()
        {
            lock (_pauseLock)
            {
                _isPaused = false;
                _logger.Info("▶️ پردازش تصاویر از حالت وقفه خارج شد");
            }
        }

        public bool IsPaused()
        {
            lock (_pauseLock)
            {
                return _isPaused;
            }
        }

        private readonly Classes.ILogger _logger = Classes.LoggerHelper.GetLogger("ImageProcessor");


        public ImageProcessor()
        {
        }

        /// <summary>
        /// Polls every 500 ms while paused. If the token is cancelled during the delay, Task.Delay
        /// throws an OperationCanceledException that propagates out of ProcessImagesAsync instead
        /// of a normal return.
        /// </summary>
        private async Task WaitIfPausedAsync(CancellationToken cancellationToken)
        {
            while (_isPaused && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(500, cancellationToken);
            }
        }

        /// <summary>
        /// Runs until the token is cancelled, the input directory is missing, or a halting defect
        /// returns. checkDav turns on the official-list range check. outOfRangeLimit is how many
        /// out-of-range candidates this call may count as valid; 0 means none.
        /// </summary>
        public async Task ProcessImagesAsync(
       int userId, int azmonId, string inputDir,
       bool checkDav, int vazp, int hozeId,
       CancellationToken cancellationToken,
       int outOfRangeLimit = 0)
        {
            _logger.Info("📂 شروع پردازش تصاویر از مسیر: " + inputDir);
            ProgressLog?.Invoke("📂 شروع قرائت از: " + inputDir);
            // Local to this call, so the out-of-range allowance starts over each time processing
            // is started.
            int outOfRangeUsed = 0; // تعداد داوطلب خارج از رنج که قبلاً قبول شده

            // Creates the exam folder tree before the input folder is checked, so the tree exists
            // even when the method returns early.
            MakeDirectory(azmonId);
            if (!Directory.Exists(inputDir))
            {
                _logger.Error("❌ دایرکتوری " + inputDir + " وجود ندارد");
                return;
            }

            // The first id is taken once. Each branch that saves a row moves to the next id only
            // after its save succeeds, so a failed save leaves the same id for the next sheet.
            int picId = DataManager.GetNextPicId();
            // Files are moved out once handled, so this set mainly stops re-reading files whose
            // move failed and are still in the input folder. A new file with a path already seen
            // is also skipped for the rest of this call.
            var processedPaths = new HashSet<string>();
            var rotationDetector = new ImageRotationDetector();

            while (!cancellationToken.IsCancellationRequested)
            {
                await WaitIfPausedAsync(cancellationToken);

                string[] files;
                try
                {
                    // Lists only the top level of the folder. Every pass handles whatever is
                    // present at that moment.
                    files = Directory.GetFiles(inputDir);
                }
                catch (Exception ex)
                {
                    _logger.Error("خطا در خواندن دایرکتوری: " + ex.Message, ex);
                    // Waits one second before listing again after a listing error.
                    if (!cancellationToken.IsCancellationRequested)
                        await Task.Delay(1000, cancellationToken);
                    continue;
                }

                foreach (var filePath in files)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.Info("🛑 درخواست توقف پردازش تصاویر دریافت شد");
                        return;
                    }

                    await WaitIfPausedAsync(cancellationToken);

                    // Compared in lowercase, so ".JPG" and ".Tif" are accepted.
                    string ext = Path.GetExtension(filePath).ToLowerInvariant();
                    if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp" && ext != ".tif" && ext != ".tiff")
                        continue;

                    if (processedPaths.Contains(filePath))
                        continue;

                    string filename = Path.GetFileName(filePath);
                    // Files that are not ready are not marked as seen, so they are retried on the
                    // next pass.
                    if (!await WaitUntilFileReadyAsync(filePath, cancellationToken))
                    {
                        ProgressLog?.Invoke("⏳ فایل هنوز کامل ذخیره نشده: " + filename);
                        continue;
                    }
                    // Marked before processing, so a file that throws is not picked up again on a
                    // later pass.
                    processedPaths.Add(filePath);
                    // Set by every numbered move (MovePicRn). The exception handler then records
                    // where the file actually is and does not move it a second time.
                    string movedPath = null;

                    try
                    {
                        ProgressLog?.Invoke("🔄 قرائت: " + filename);
                        _logger.Debug("🔄 در حال پردازش: " + filename);

                        // بررسی کیفیت تصویر قبل از OMR (خط هد، کجی) — سریع
                        OMRConsoleReader.ScanQualityResult? qualityResult = null;
                        try
                        {
                            // An inspection error is only logged, and the sheet continues as if it
                            // passed quality checks.
                            qualityResult = OMRConsoleReader.ScanQualityInspector.Inspect(filePath);
                        }
                        catch (Exception exq)
                        {
                            _logger.Warning("بررسی کیفیت اسکن ناموفق بود: " + exq.Message);
                        }

                        if (qualityResult != null && qualityResult.ShouldStop)
                        {
                            // A vertical streak goes to ScannerLine; any other stopping issue goes
                            // to Skewed.
                            string problemFolder = qualityResult.HasVerticalStreak ? "ScannerLine" : "Skewed";
                            // MovePic returns null on failure, so the row and the defect then
                            // point to the original input path.
                            string defectPath = MovePic(azmonId, filePath, problemFolder) ?? filePath;
                            string defectMsg = qualityResult.Message ?? (qualityResult.HasVerticalStreak ? "خط هد اسکنر" : "برگه کج");
                            try
                            {
                                // Status 4 marks a sheet that was not read. The text prefix
                                // ("QUALITY:", "WHITE:", "FAIL:", "ERR:") records which kind of
                                // failure it was.
                                DataManager.SaveResultInLocal(azmonId, 0, "QUALITY:" + defectMsg, vazp, picId, hozeId, defectPath, userId, 4, ResolveBatchId());
                                picId = DataManager.GetNextPicId();
                            }
                            catch (Exception exDb)
                            {
                                _logger.Warning("ذخیره برگه کیفیت‌نامناسب ناموفق: " + exDb.Message);
                            }
                            SessionScanStats.AddUnread(defectMsg);
                            ProgressLog?.Invoke((ContinueOnDefect ? "⚠️ " : "🛑 ") + defectMsg + " → نخوانده‌ها | " + filename);
                            await ReportDefectAndStopAsync(new ScanDefect
                            {
                                ImagePath = defectPath,
                                IssueType = qualityResult.IssueType,
                                Reason = defectMsg,
                                HaltScan = !ContinueOnDefect
                            });
                            // In continue-on-defect mode the loop goes on to the next file after
                            // the UI handler finishes; otherwise the whole method ends.
                            if (ContinueOnDefect) continue;
                            return;
                        }

                      
                        // The order of the checks below matters. Low resolution comes first, then
                        // white barcode, white image, upside-down, unreadable barcode, failed time
                        // mark and empty output, and a sheet with several flags is handled by the
                        // first one that matches.
                        ImageRotationDetector.DetectionResult detectionResult = await rotationDetector.DetectAndHandleRotationAsync(filePath);

                        // رزولوشن پایین — مثل برگه وارونه ممکن نیست باید نامعتبر شوند
                        if (detectionResult.IsLowResolution)
                        {
                            string lowResPath = MovePicToLowResolutionFolder(azmonId, filePath, filename);
                            // The fallback text names the detected DPI and a minimum of 150.
                            string reason = detectionResult.Message ?? ("وضوح پایین: " + detectionResult.CurrentResolution + " DPI (حداقل ۱۵۰)");
                            try
                            {
                                DataManager.SaveResultInLocal(azmonId, 0, "QUALITY:" + reason, vazp, picId, hozeId, lowResPath, userId, 4, ResolveBatchId());
                                picId = DataManager.GetNextPicId();
                            }
                            catch (Exception exDb) { _logger.Warning("ذخیره برگه وضوح‌پایین ناموفق: " + exDb.Message); }
                            ProgressLog?.Invoke("⚠️ " + reason + " → نخوانده‌ها | " + filename);
                            SessionScanStats.AddUnread(reason);
                            await ReportDefectAndStopAsync(new ScanDefect
                            {
                                ImagePath = lowResPath,
                                IssueType = "LowResolution",
                                Reason = reason,
                                HaltScan = !ContinueOnDefect
                            });
                            if (ContinueOnDefect) continue;
                            return;
                        }

                        // بارکد سفید — ثبت با PicId جدید، داوطلب خالی (بدون OMR)
                        if (detectionResult.IsWhiteBarcode)
                        {
                            string whiteRaw = detectionResult.BarcodeResult ?? "";
                            // Drops the first character, which is the status code, and keeps a
                            // one-character string unchanged. Example: "3ABC" becomes "ABC", while
                            // "3" stays "3".
                            string newIdCode = whiteRaw.Length > 1 ? whiteRaw.Substring(1) : whiteRaw;
                            // The chained assignment also records the numbered path for the
                            // exception handler.
                            string newIdPath = movedPath = MovePicRn(azmonId, picId.ToString(), filePath);
                            if (!string.IsNullOrEmpty(newIdPath))
                            {
                                // Saved with dav 0, the literal 3 in place of vazp, and status 1.
                                // Unlike the other branches, this save is not wrapped in its own
                                // try, so a failure goes to the outer handler.
                                DataManager.SaveResultInLocal(azmonId, 0, newIdCode, 3, picId, hozeId, newIdPath, userId, 1, ResolveBatchId());
                                picId = DataManager.GetNextPicId();
                                OnSheetProcessed?.Invoke(newIdPath, newIdCode);
                            }
                            else
                            {
                                // If the numbered move failed, the image goes to New and no row is
                                // saved for it.
                                MovePic(azmonId, filePath, "New");
                            }
                            ProgressLog?.Invoke("◎ شماره جدید (بارکد سفید) — قرائت شد، داوطلب خالی: " + filename);
                            SessionScanStats.AddNewNumber();
                            continue;
                        }

                        if (detectionResult.IsWhiteImage)
                        {
                            string whitePath = MovePicToWhiteImageFolder(azmonId, filePath, filename);
                            string reason = detectionResult.Message ?? "تصویر سفید است و بارکد خوانده نشد.";
                            try
                            {
                                // Also passes the literal 3 in place of vazp, with status 4 and a
                                // "WHITE:" prefix.
                                DataManager.SaveResultInLocal(azmonId, 0, "WHITE:" + reason, 3, picId, hozeId, whitePath, userId, 4, ResolveBatchId());
                                picId = DataManager.GetNextPicId();
                            }
                            catch (Exception exDb) { _logger.Warning("ذخیره برگ سفید ناموفق: " + exDb.Message); }
                            ProgressLog?.Invoke("🛑 برگ سفید — " + reason + " | " + filename);
                            SessionScanStats.AddWhite();
                            await ReportDefectAndStopAsync(new ScanDefect
                            {
                                ImagePath = whitePath,
                                IssueType = "White",
                                Reason = reason,
                                HaltScan = !ContinueOnDefect
                            });
                            if (ContinueOnDefect) continue;
                            return;
                        }

                        // وارونه: اسکن متوقف می‌شود تا برگه صحیح اسکن شود
                        if (detectionResult.NeedsRotation && detectionResult.IsUpsideDown)
                        {
                            // Returns the source path if the move fails, so the defect still
                            // points to a real file.
                            string upsidePath = MovePicToUpsideDownFolder(azmonId, filePath, filename);
                            ProgressLog?.Invoke("🛑 برگه وارونه — اسکن متوقف شد: " + filename);
                            SessionScanStats.AddUpside();
                            // Always halts, whatever ContinueOnDefect is set to, so the sheet can
                            // be rescanned the right way up.
                            await ReportDefectAndStopAsync(new ScanDefect
                            {
                                ImagePath = upsidePath,
                                IssueType = "UpsideDown",
                                Reason = detectionResult.Message ?? "برگه وارونه اسکن شده است. اسکنر متوقف شد.",
                                HaltScan = true
                            });
                            return;
                        }

                        // بارکد ناخوانا — ثبت به‌عنوان نخوانده (بارکد)
                        if (detectionResult.IsBarcodeUnreadable)
                        {
                            string badRaw = detectionResult.BarcodeResult ?? "";
                            string badPayload = badRaw.Length > 1 ? badRaw.Substring(1) : badRaw;
                            string badPath = movedPath = MovePicRn(azmonId, picId.ToString(), filePath);
                            if (!string.IsNullOrEmpty(badPath))
                            {
                                // Status 10 with dav 0 stores the barcode payload for a sheet
                                // whose barcode could not be read.
                                DataManager.SaveResultInLocal(
                                    azmonId, 0, badPayload, vazp, picId, hozeId, badPath,
                                    userId, 10, ResolveBatchId());
                                picId = DataManager.GetNextPicId();
                            }
                            else
                            {
                                // If the numbered move failed, the image goes to NotRead and no
                                // row is saved.
                                MovePic(azmonId, filePath, "NotRead");
                            }
                            ProgressLog?.Invoke("⚠️ بارکد قابل قرائت نیست (نخوانده/بارکد): " + filename);
                            SessionScanStats.AddUnread(null);
                            continue;
                        }

                        if (detectionResult.IsTimeMarkFailed)
                        {
                            string timeMarkRaw = detectionResult.BarcodeResult ?? "";
                            string timeMarkPayload = timeMarkRaw.Length > 1 ? timeMarkRaw.Substring(1) : timeMarkRaw;
                            int timeMarkDav = 0;
                            // The parser's return value is not checked here. The message below
                            // adds the candidate number only when timeMarkDav is positive.
                            OmPayloadParser.TryExtractDav(timeMarkPayload, out timeMarkDav);

                            string timeMarkPath = movedPath = MovePicRn(azmonId, picId.ToString(), filePath);
                            if (!string.IsNullOrEmpty(timeMarkPath))
                            {
                                // Status 12 keeps whatever dav could be taken from the payload,
                                // unlike the barcode-failure branch above.
                                DataManager.SaveResultInLocal(
                                    azmonId, timeMarkDav, timeMarkPayload, vazp, picId, hozeId, timeMarkPath,
                                    userId, 12, ResolveBatchId());
                                picId = DataManager.GetNextPicId();
                            }
                            else
                            {
                                MovePic(azmonId, filePath, "NotRead");
                            }

                            ProgressLog?.Invoke("⚠️ تایم‌مارک مشکل دارد" + (timeMarkDav > 0 ? " — داوطلب " + timeMarkDav : "") + ": " + filename);
                            SessionScanStats.AddUnread(null);
                            continue;
                        }

                        // The literal "null$null" is treated the same as empty detector output.
                        if (string.IsNullOrEmpty(detectionResult.BarcodeResult) || detectionResult.BarcodeResult == "null$null")
                        {
                            _unreadCount++;
                         
                            // Moved by name into NotRead rather than numbered, so movedPath stays
                            // null for this sheet.
                            string notReadPath = MovePic(azmonId, filePath, "NotRead") ?? filePath;
                            string notReadReason = string.IsNullOrWhiteSpace(detectionResult.Message)
                                ? "خروجی OMR خالی بود (بارکد/گزینه قرائت نشد)"
                                : detectionResult.Message!;
                            try
                            {
                                DataManager.SaveResultInLocal(azmonId, 0, "FAIL:" + notReadReason, vazp, picId, hozeId, notReadPath, userId, 4, ResolveBatchId());
                                picId = DataManager.GetNextPicId();
                            }
                            catch (Exception exDb) { _logger.Warning("ذخیره برگه نخوانده ناموفق: " + exDb.Message); }
                            ProgressLog?.Invoke("⚠️ خوانده نشد: " + notReadReason + " | " + filename);
                            _logger.Warning($"خوانده نشد (ادامه صف): {filename} → {notReadPath} | {notReadReason}");
                            SessionScanStats.AddUnread(notReadReason);
                            continue;
                        }

                        // خروجی OMR: اولین کاراکتر = کد وضعیت، بقیه = بارکد
                        string rawOut = detectionResult.BarcodeResult ?? "";
                        _logger.Debug("Raw output for " + filename + ": " + rawOut);
                        // Example: "1XYZ" gives resultCode "1" and barcodeRaw "XYZ"; an empty
                        // string gives "0" and "".
                        string resultCode = rawOut.Length > 0 ? rawOut[0].ToString() : "0";
                        string barcodeRaw = rawOut.Length > 1 ? rawOut.Substring(1) : "";
                        int dav = 0;
                        // Tries the whole output first, then only the part after the status
                        // character.
                        if (!OmPayloadParser.TryExtractDav(rawOut, out dav) || dav <= 0)
                        {
                            // اگر اولین کاراکتر barcode می‌باشد، آن را کد وضعیت نگیر
                            OmPayloadParser.TryExtractDav(barcodeRaw, out dav);
                        }

                        // Last fallback: keeps only the digits of the raw barcode. Example:
                        // "AB-0123" gives "0123", so dav is 123. With no digits, or too many
                        // digits for an int, TryParse fails and sets dav to 0.
                        if (dav <= 0 && !string.IsNullOrWhiteSpace(detectionResult.RawBarcode))
                        {
                            string digitsOnly = "";
                            foreach (char ch in detectionResult.RawBarcode)
                                if (char.IsDigit(ch)) digitsOnly += ch;
                            int.TryParse(digitsOnly, out dav);
                        }

                        // قرائت موفق: کد وضعیت "1" و شماره داوطلب معتبر
                        bool readingSucceeded = resultCode == "1" && dav > 0;

                        // Checked before the numbered move, so a duplicate goes to Skipped, no new
                        // row is written and no picId is used up.
                        if (readingSucceeded && DataManager.TryGetExistingSuccessfulResult(azmonId, dav, out var existingSuccess)
                            && existingSuccess != null)
                        {
                            string skippedDuplicatePath = MovePic(azmonId, filePath, "Skipped") ?? filePath;
                            SessionScanStats.AddInvalid("تکراری: " + dav);
                            ProgressLog?.Invoke("🛑 پاسخنامه تکراری — اسکن متوقف شد: " + dav);
                            await ReportDefectAndStopAsync(new ScanDefect
                            {
                                ImagePath = string.IsNullOrEmpty(existingSuccess.FilePath) ? skippedDuplicatePath : existingSuccess.FilePath,
                                IssueType = "Duplicate",
                                Reason = "پاسخنامه شماره " + dav + " قبلاً قرائت شده است.\nاسکن متوقف شد. برگه تکراری را بردارید.",
                                HaltScan = true
                            });
                            return;
                        }

                        // Successful and unsuccessful reads from here on both keep their image in
                        // the numbered folder.
                        string picPath = movedPath = MovePicRn(azmonId, picId.ToString(), filePath);
                        if (string.IsNullOrEmpty(picPath))
                        {
                            // A failed numbered move leaves the file in the input folder, so it is
                            // sent to NotRead by name and saved as status 4.
                            string failPath = MovePic(azmonId, filePath, "NotRead") ?? filePath;
                            string failReason = "خطا در انتقال فایل اسکن‌شده: " + filename;
                            try
                            {
                                DataManager.SaveResultInLocal(azmonId, 0, "FAIL:" + failReason, vazp, picId, hozeId, failPath, userId, 4, ResolveBatchId());
                                picId = DataManager.GetNextPicId();
                            }
                            catch (Exception exDb) { _logger.Warning("ذخیره برگه انتقال‌نیافته ناموفق: " + exDb.Message); }
                            SessionScanStats.AddUnread(failReason);
                            ProgressLog?.Invoke("⚠️ " + failReason);
                            continue;
                        }
                        // A cancellation caught here ends the run after the move but before any
                        // row is written for this sheet.
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        if (readingSucceeded)
                        {
                            // With no official list for this exam and area, every candidate counts
                            // as in range.
                            bool rangeCheckPossible = DataManager.CountOfficialDavs(azmonId, hozeId) > 0;
                            bool outOfRange = checkDav && rangeCheckPossible && dav > 0
                                && !DataManager.CheckDav(dav, azmonId, hozeId);

                            // اگر بخش بارکد قابل تجزیه نبود، کد صحت از شماره داوطلب ساخته می‌شود
                            string validityCode = barcodeRaw;
                            // Keeps barcodeRaw when the parser can read a dav from it; otherwise
                            // builds the code from dav through OmPayloadParser.BuildPas.
                            if (!OmPayloadParser.TryExtractDav(validityCode, out _))
                                validityCode = OmPayloadParser.BuildPas(dav);

                            // Saved with status 1 before the range decision, so being out of range
                            // only changes the counters, logs and messages, not the stored row.
                            DataManager.SaveResultInLocal(azmonId, dav, validityCode, vazp, picId, hozeId, picPath, userId, 1, ResolveBatchId());

                            // خارج از رنج مجاز: نامعتبر تا سقف N تای بازه تأییدشده قبول می‌شود
                            if (outOfRange && outOfRangeLimit > 0 && outOfRangeUsed < outOfRangeLimit)
                            {
                                outOfRangeUsed++;
                                outOfRange = false; // در رنج مجاز پس از تأیید — معتبر محسوب می‌شود
                                _logger.Info($"خارج از رنج مجاز ({outOfRangeUsed}/{outOfRangeLimit}): {dav}");
                                ProgressLog?.Invoke($"◎ خارج از رنج مجاز: {dav}  ({outOfRangeUsed}/{outOfRangeLimit})");
                            }

                            if (outOfRange)
                            {
                                string invalidStat = "داوطلب " + dav + " در لیست رسمی حوزه نیست (خارج از رنج)";
                                _logger.Warning(invalidStat + " | " + filename);
                                ProgressLog?.Invoke("⚠️ " + invalidStat + " — ذخیره شد در «نامعتبر»");
                                SessionScanStats.AddInvalid(invalidStat);
                            }
                            else
                            {
                                _logger.Info($"✅ قرائت موفق: {filename} dav={dav}");
                                ProgressLog?.Invoke("✅ قرائت موفق: " + filename + " — " + dav);
                                SessionScanStats.AddSuccess(dav.ToString());
                            }

                            OnSheetProcessed?.Invoke(picPath, validityCode);
                            picId = DataManager.GetNextPicId();
                        }
                        else if (resultCode == "1" && dav <= 0)
                        {
                            // خوانده شد ولی داوطلب از بارکد استخراج نشد → نخوانده‌ها (بارکد نادرست/مخدوش)
                            string barcodeMissingReason = "بارکد/شماره داوطلب از خروجی OMR استخراج نشد";
                            if (!string.IsNullOrWhiteSpace(detectionResult.RawBarcode))
                                barcodeMissingReason += " (raw=" + detectionResult.RawBarcode + ")";
                            // Status 10 with dav 0 and the barcode part. The image stays in its
                            // numbered folder, and NotRead is only made sure to exist.
                            DataManager.SaveResultInLocal(azmonId, 0, barcodeRaw, vazp, picId, hozeId, picPath, userId, 10, ResolveBatchId());
                            try { PathManager.EnsureDirectory(PathManager.GetProblemDir(azmonId, "NotRead")); } catch { }
                            ProgressLog?.Invoke("⚠️ " + barcodeMissingReason + " → نخوانده/بارکد مخدوش | " + filename);
                            _logger.Warning(barcodeMissingReason + " | " + filename);
                            SessionScanStats.AddUnread(barcodeMissingReason);
                            picId = DataManager.GetNextPicId();
                        }
                        else
                        {
                            // status != "1" → خوانده نشد / شناسه جدید / خطای داخلی OMR
                            string unreadStat = "خروجی OMR با کد شروع «" + resultCode + "» (موفق نیست)";
                            // Any status other than "1" lands here, possibly with a positive dav,
                            // and is saved as status 10.
                            DataManager.SaveResultInLocal(azmonId, dav, barcodeRaw, vazp, picId, hozeId, picPath, userId, 10, ResolveBatchId());
                            ProgressLog?.Invoke("⚠️ " + unreadStat + " → نخوانده‌ها | " + filename);
                            _logger.Warning(unreadStat + " | " + filename);
                            SessionScanStats.AddUnread(unreadStat);
                            picId = DataManager.GetNextPicId();
                        }
                    }
                    catch (Exception exProc)
                    {
                        // Catches any failure from the checks above for this file, records it as
                        // unread, and lets the loop go on to the next file.
                        _logger.Error("❌ خطا در پردازش " + filename + ": " + exProc.Message, exProc);
                        _unreadCount++;
                        string exPath = filePath;
                        // Uses the numbered path if the move already happened, then tries NotRead,
                        // and falls back to the original path if that also fails.
                        try { exPath = movedPath ?? MovePic(azmonId, filePath, "NotRead") ?? filePath; } catch { }
                        string exReason = "خطای پردازش: " + exProc.Message;
                        try
                        {
                            DataManager.SaveResultInLocal(azmonId, 0, "ERR:" + exReason, vazp, picId, hozeId, exPath, userId, 4, ResolveBatchId());
                            picId = DataManager.GetNextPicId();
                        }
                        catch (Exception exDb) { _logger.Warning("ذخیره برگه خطادار ناموفق: " + exDb.Message); }
                        ProgressLog?.Invoke("⚠️ " + exReason + " → نخوانده‌ها | " + filename);
                        SessionScanStats.AddUnread(exReason);
                    }
                }

                if (!cancellationToken.IsCancellationRequested)
                    await Task.Delay(500, cancellationToken);
            }

            _logger.Info("🏁 پردازش تصاویر به پایان رسید");
        }

        /// <summary>
        /// داوطلب تکراری: در صورت نبود قرائت موفق {TRUE}
        /// در صورت وجود → اعلام به کاربر و حذف قرائت قبلی تا نتیجه جدید جایگزین شود
        /// </summary>
        private async Task<bool> ConfirmReplaceDuplicateAsync(int azmonId, int dav, string newImagePath, int userId)
        {
            // Returns true straight away when no successful read exists for this dav.
            if (!DataManager.TryGetExistingSuccessfulResult(azmonId, dav, out var existing) || existing == null)
                return true;

            bool replace = false;
            // Without a subscriber, replace stays false and the stored result is kept.
            if (OnDuplicateDavDetected != null)
            {
                replace = await OnDuplicateDavDetected(new DuplicateDavInfo
                {
                    Dav = dav,
                    AzmonId = azmonId,
                    NewImagePath = newImagePath,
                    ExistingImagePath = existing.FilePath,
                    ExistingState = existing.State,
                    ExistingPicId = existing.PicId
                });
            }

            if (!replace)
                return false;

            // قرائت قبلی که به سرور ارسال شده، از سرور هم حذف می‌شود
            try
            {
                // Rows with state 2 or more are also deleted on the server. A server error is only
                // logged, and the local row is removed anyway.
                if (existing.State >= 2)
                {
                    await DataManager.DeleteResultAsync(azmonId, dav, existing.PicId, userId);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"حذف قرائت قبلی از سرور ناموفق بود dav={dav}: {ex.Message}");
            }

            DataManager.RemoveLocalResult(azmonId, dav);
            ProgressLog?.Invoke("🗑 قرائت قبلی حذف شد و قرائت جدید جایگزین می‌شود: " + dav);
            _logger.Info($"Previous result replaced for dav={dav}, azmon={azmonId}");
            return true;
        }

        /// <summary>گزارش اسکن معیوب در لاگ و به رابط کاربری</summary>
        private async Task ReportDefectAndStopAsync(ScanDefect defect)
        {
            // Only logs, reports, and waits for the UI handler; the caller decides whether to
            // return. The scan loop stays blocked until the handler's task completes.
            _logger.Error($"اسکن معیوب [{defect.IssueType}]: {defect.Reason} | {defect.ImagePath}");
            ProgressLog?.Invoke("🛑 اسکن معیوب: " + defect.Reason);
            if (OnScanDefectDetected != null)
                await OnScanDefectDetected(defect);
        }

        /// <summary>
        /// فایل پس از تحویل نهایی از اسکنر کوپی می\u200C\u200Cشود — با حجم پایدار و امکان خواندن باز است.
        /// </summary>
        private static async Task<bool> WaitUntilFileReadyAsync(string path, CancellationToken cancellationToken)
        {
            // Files under 256 bytes are treated as still being written.
            const int minBytes = 256; // حتی در حالت سفید خام هم JPEG کوچک داریم
            // Each attempt waits at least 100 ms, so a file that never settles is given about 40
            // tries.
            const int maxAttempts = 40; // ~4s with 100ms intervals

            long lastSize = -1;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // A delay that is cancelled throws; only IOException is caught below, so a
                // cancellation during a delay propagates to the caller.
                if (cancellationToken.IsCancellationRequested)
                    return false;
                try
                {
                    if (!File.Exists(path))
                    {
                        await Task.Delay(100, cancellationToken);
                        continue;
                    }

                    var fi = new FileInfo(path);
                    if (fi.Length < minBytes)
                    {
                        await Task.Delay(100, cancellationToken);
                        continue;
                    }

                    // The size has to be the same on two checks in a row. A finished file is
                    // usually accepted on its second attempt, about 120 ms after it is first seen.
                    if (fi.Length != lastSize)
                    {
                        lastSize = fi.Length;
                        await Task.Delay(120, cancellationToken);
                        continue;
                    }

                    // Opening works only if the writer's sharing mode allows reads; an IOException
                    // moves on to the next attempt.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (fs.Length >= minBytes)
                            return true;
                    }
                }
                catch (IOException)
                {
                    // کپی هنوز در جریان — تلاش بعدی
                }

                await Task.Delay(100, cancellationToken);
            }

            // After all attempts, a file that exists with at least 256 bytes is accepted even if
            // its size never settled.
            try
            {
                if (!File.Exists(path))
                    return false;
                var fi = new FileInfo(path);
                return fi.Length >= minBytes;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves a file into the UpsideDown folder under the working directory, adding _1, _2 and
        /// so on to the name on a clash; for example, "scan.jpg" becomes "scan_1.jpg" if a file of
        /// that name is there. Returns the source path on error instead of null.
        /// </summary>
        private string MovePicToUpsideDownFolder(int azmonId, string source, string filename)
        {
            try
            {
                string dirReject = Path.Combine(Directory.GetCurrentDirectory(), "Azmon", azmonId.ToString(), "UpsideDown");
                if (!Directory.Exists(dirReject)) Directory.CreateDirectory(dirReject);

                string outPath = Path.Combine(dirReject, filename);
                int cnt = 1;
                while (File.Exists(outPath))
                {
                    string name = Path.GetFileNameWithoutExtension(filename);
                    string ext = Path.GetExtension(filename);
                    outPath = Path.Combine(dirReject, $"{name}_{cnt}{ext}");
                    cnt++;
                }

                File.Move(source, outPath);
                _logger.Info("تصویر وارونه به " + outPath + " منتقل شد");
                return outPath;
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در انتقال تصویر وارونه: " + ex.Message, ex);
                return source;
            }
        }

        /// <summary>
        /// Same move as the upside-down helper, into WhiteImages; returns the source path if the
        /// move fails.
        /// </summary>
        private string MovePicToWhiteImageFolder(int azmonId, string source, string filename)
        {
            try
            {
                string dirWhite = Path.Combine(Directory.GetCurrentDirectory(), "Azmon", azmonId.ToString(), "WhiteImages");
                if (!Directory.Exists(dirWhite)) Directory.CreateDirectory(dirWhite);

                string outPath = Path.Combine(dirWhite, filename);
                int cnt = 1;
                while (File.Exists(outPath))
                {
                    string name = Path.GetFileNameWithoutExtension(filename);
                    string ext = Path.GetExtension(filename);
                    outPath = Path.Combine(dirWhite, $"{name}_{cnt}{ext}");
                    cnt++;
                }

                File.Move(source, outPath);
                _logger.Info("تصویر سفید به " + outPath + " منتقل شد");
                return outPath;
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در انتقال تصویر سفید: " + ex.Message, ex);
                return source;
            }
        }
        /// <summary>
        /// Same move as the upside-down helper, into LowResolution; returns the source path if the
        /// move fails.
        /// </summary>
        private string MovePicToLowResolutionFolder(int azmonId, string source, string filename)
        {
            try
            {
                string dirLR = Path.Combine(Directory.GetCurrentDirectory(), "Azmon", azmonId.ToString(), "LowResolution");
                if (!Directory.Exists(dirLR)) Directory.CreateDirectory(dirLR);

                string outPath = Path.Combine(dirLR, filename);
                int cnt = 1;
                while (File.Exists(outPath))
                {
                    string name = Path.GetFileNameWithoutExtension(filename);
                    string ext = Path.GetExtension(filename);
                    outPath = Path.Combine(dirLR, $"{name}_{cnt}{ext}");
                    cnt++;
                }

                File.Move(source, outPath);
                _logger.Info("تصویر با رزولوشن پایین به " + outPath + " منتقل شد");
                return outPath;
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در انتقال تصویر با رزولوشن پایین: " + ex.Message, ex);
                return source;
            }
        }

        /// <summary>
        /// Creates the exam root and its eight fixed problem folders. Errors are only logged, and
        /// each move helper also creates its own folder if it is missing.
        /// </summary>
        private void MakeDirectory(int azmonId)
        {
            try
            {
                string root = Path.Combine(Directory.GetCurrentDirectory(), "Azmon", azmonId.ToString());
                if (!Directory.Exists(root))
                {
                    Directory.CreateDirectory(root);
                    _logger.Info("پوشه اصلی ساخته شد: " + root);
                }

                // Numbered folders are not listed here; MovePicRn creates them when needed.
                string[] subs = { "NotRead", "New", "UpsideDown", "WhiteImages", "LowResolution", "Skewed", "ScannerLine", "Skipped" };
                foreach (var sub in subs)
                {
                    string dir = Path.Combine(root, sub);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                        _logger.Info("پوشه زیرمجموعه ساخته شد: " + dir);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در ایجاد دایرکتوری: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Files a sheet as &lt;azmonId&gt;/&lt;picId/1000 as four digits&gt;/&lt;picId%1000+1 as
        /// four digits&gt;&lt;ext&gt;. Example: picId 0 gives 0000/0001, 999 gives 0000/1000, and
        /// 1000 gives 0001/0001. A name clash adds _1, _2. Returns null on any error, including a
        /// picId string that cannot be parsed.
        /// </summary>
        private string MovePicRn(int azmonId, string picId, string source)
        {
            try
            {
                // هر ۱۰۰۰ تصویر در یک پوشهٔ چهاررقمی جداگانه قرار می‌گیرد
                int picIdNum = int.Parse(picId) + 1;
                string ext = Path.GetExtension(source);
                // Because of the +1 and -1, this is just picId/1000 for non-negative ids.
                int thousand = (picIdNum - 1) / 1000;
                string folderName = thousand.ToString("D4");
                string picDir = Path.Combine(Directory.GetCurrentDirectory(), "Azmon", azmonId.ToString(), folderName);
                if (!Directory.Exists(picDir)) Directory.CreateDirectory(picDir);

                int fileNumber = ((picIdNum - 1) % 1000) + 1;
                string outPath = Path.Combine(picDir, $"{fileNumber:D4}{ext}");
                int count = 1;
                while (File.Exists(outPath))
                {
                    outPath = Path.Combine(picDir, $"{fileNumber:D4}_{count}{ext}");
                    count++;
                }

                File.Move(source, outPath);
                return outPath;
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در MovePicRn: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Moves a file into a named subfolder, keeping its name and adding _1, _2 on a clash.
        /// Returns null on failure, which callers replace with the original path using ??.
        /// </summary>
        private string MovePic(int azmonId, string source, string folder)
        {
            try
            {
                string dir = Path.Combine(Directory.GetCurrentDirectory(), "Azmon", azmonId.ToString(), folder);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                string outPath = Path.Combine(dir, Path.GetFileName(source));
                int count = 1;
                string filenameWithoutExt = Path.GetFileNameWithoutExtension(source);
                string ext = Path.GetExtension(source);
                while (File.Exists(outPath))
                {
                    outPath = Path.Combine(dir, $"{filenameWithoutExt}_{count}{ext}");
                    count++;
                }

                File.Move(source, outPath);
                return outPath;
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در MovePic: " + ex.Message, ex);
                return null;
            }
        }
    }
}
