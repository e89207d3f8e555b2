/*
 * Wraps an NTwain session so one scanner can be listed, probed, configured and run page by page,
 * including continuous Kodak feeder runs. A single shared TwainSession and the current DataSource
 * move through the TWAIN states: session open (3), source open (4), enabled (5) and transfer (6
 * and up). Every TWAIN call is guarded, so failures are logged and turned into false or skipped
 * steps instead of exceptions. Capability setup runs in a fixed order of independent steps, each
 * catching its own errors. Pause state, the accepted-page counters and the session events together
 * decide whether transfers are cancelled, the feeder is re-enabled or resources are released.
 */
using NTwain;
using NTwain.Data;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.Threading;



namespace ConnectScanner
{
    public partial class ScanService : IDisposable
    {
        /// <summary>
        /// Shared session reused by listing, probing and scanning; it stays null if construction
        /// failed, and GetScannerNamesRaw rebuilds it on demand.
        /// </summary>
        private TwainSession session;
        /// <summary>
        /// The source currently being configured or scanned; Cleanup and ResetSourceForReuse set it
        /// to null after closing it.
        /// </summary>
        private DataSource source;
        /// <summary>
        /// Optional sink for progress text; every call site uses a null-conditional invoke, so
        /// leaving it unset is allowed.
        /// </summary>
        public Action<string> Log;
        /// <summary>عکس خام پس از TWAIN و قبل از فیلتر بصری/پردازش</summary>
        public Action<Bitmap> RawImageCaptured;
        /// <summary>
        /// Settings read by the configure steps and by Session_TransferReady to enforce
        /// single-sheet scans; a null value disables the single-sheet check.
        /// </summary>
        private ScanConfig currentConfig;
        private bool disposed = false;
        /// <summary>
        /// Guards only _isPaused, so Pause, Resume, IsPaused, StopScan and Cleanup see a consistent
        /// flag across threads.
        /// </summary>
        private readonly object _pauseLock = new object();
        private bool _isPaused = false;
        /// <summary>
        /// Pages accepted so far; compared with _pagesAtLastEnable to tell whether a Kodak
        /// re-enable produced new paper.
        /// </summary>
        private int _acceptedPages = 0;
        /// <summary>جلسهٔ ADF باز بماند تا صفحات بعدی با پردازش موازی در صف بیایند.</summary>
        private bool _keepSessionAlive;
        /// <summary>
        /// Must be true, together with _keepSessionAlive, before TryContinueKodakAdf will re-enable
        /// the source after it disables itself.
        /// </summary>
        private bool _kodakContinuousAdf;
        /// <summary>
        /// Counts consecutive Kodak re-enables that brought no new pages; two in a row end the
        /// session.
        /// </summary>
        private int _kodakEmptyReenable;
        /// <summary>
        /// Snapshot of _acceptedPages taken at each successful enable, the baseline for the
        /// empty-run check.
        /// </summary>
        private int _pagesAtLastEnable;

        public ScanService()
        {
            // Any failure here is logged and swallowed, which leaves session null;
            // GetScannerNamesRaw can recreate it, but ProbeSource just returns false.
            try
            {
                // DSM باید قبل از ساخت TwainSession بارگذاری شود (مهم در Release / کلیک مستقیم exe)
                TwainBootstrap.Ensure();
                TWIdentity appId = TwainBootstrap.CreateAppId();

                session = new TwainSession(appId);
                // Handlers must be attached before any source is enabled, or transfer and disable
                // events would be missed.
                WireSessionEvents();

                Log?.Invoke("TWAIN init: " + TwainBootstrap.DescribeDsm());
            }
            catch (Exception ex)
            {
                Log?.Invoke("Error initializing TWAIN: " + ex.Message);
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Called for every new shared session; Dispose removes the same three handlers.
        /// </summary>
        private void WireSessionEvents()
        {
            session.TransferReady += Session_TransferReady;
            session.DataTransferred += Session_DataTransferred;
            session.SourceDisabled += Session_SourceDisabled;
        }

        public void Pause()
        {
            lock (_pauseLock)
            {
                _isPaused = true;
                Log?.Invoke("⏸ اسکنر به حالت وقفه درآمد");
            }
        }

        public void Resume()
        {
            lock (_pauseLock)
            {
                _isPaused = false;
                Log?.Invoke("▶️ اسکنر از حالت وقفه خارج شد");
            }
        }

        public bool IsPaused()
        {
            lock (_pauseLock)
            {
                return _isPaused;
            }
        }

        /// <summary>
        /// Filters the raw TWAIN names through ScannerCatalog.PhysicalOnly; the null check means
        /// the filter always gets a list.
        /// </summary>
        public List<string> GetScannerNames()
        {
            return ScannerCatalog.PhysicalOnly(GetScannerNamesRaw() ?? new List<string>());
        }

        /// <summary>
        /// Builds the source list from the shared session, creating and opening it first if needed,
        /// and returns whatever it collected before any error.
        /// </summary>
        public List<string> GetScannerNamesRaw()
        {
            List<string> scannerNames = new List<string>();

            try
            {
                // Rebuilds the session after Dispose has set it to null or after the constructor
                // failed, and wires the events again.
                if (session == null)
                {
                    Log?.Invoke("⚠️ TWAIN session not initialized, creating new session...");
                    TwainBootstrap.Ensure();
                    session = new TwainSession(TwainBootstrap.CreateAppId());
                    WireSessionEvents();
                }

                // Below state 3 the data source manager is not open yet, so GetSources would not
                // work.
                if (session.State < 3)
                {
                    Log?.Invoke("Opening TWAIN session... (" + TwainBootstrap.DescribeDsm() + ")");
                    SafeSessionOpen(session);
                }

                Log?.Invoke("Getting list of scanners...");

                // DataSource.Name همان DeviceName TWAIN است (مثلاً Kodak 6250)، نه ProductName شبکه.
                foreach (var ds in session.GetSources())
                {
                    // Skips nameless sources and removes duplicates, so two entries with the same
                    // name appear once in the list.
                    if (ds == null || string.IsNullOrWhiteSpace(ds.Name)) continue;
                    if (!scannerNames.Contains(ds.Name))
                        scannerNames.Add(ds.Name);
                }

                Log?.Invoke(
                    $"Found {scannerNames.Count} TWAIN source(s): {(scannerNames.Count > 0 ? string.Join(", ", scannerNames) : "none")}");
            }
            catch (Exception ex)
            {
                Log?.Invoke("❌ Error getting scanners: " + ex.Message);
                Logger.Error(ex);
            }

            return scannerNames;
        }

        /// <summary>بررسی در دسترس بودن منبع با نام ثبت‌شده (فاقد پنجرهٔ خطای CreateFileW).</summary>
        public bool ProbeSource(string scannerName)
        {
            // Uses the shared session without recreating it, so a null session means the probe
            // reports unavailable.
            if (session == null || string.IsNullOrWhiteSpace(scannerName))
                return false;

            DataSource ds = null;
            try
            {
                if (session.State < 3)
                    SafeSessionOpen(session);

                // Matches names ignoring case, unlike TestConnection, which needs an exact ordinal
                // match.
                ds = session.GetSources().FirstOrDefault(s =>
                    string.Equals(s.Name, scannerName, StringComparison.OrdinalIgnoreCase));

                if (ds == null)
                    return false;

                ReturnCode rc;
                // The guard surrounds only the open call, where a driver for an unplugged device
                // may raise its own error window.
                using (new ScannerMissingDialogGuard())
                    rc = SafeSourceOpen(ds);

                if (rc != ReturnCode.Success)
                    return false;

                // Starts as true, so a driver without CapDeviceOnline, or one that throws while
                // reading it, is treated as online once it opens.
                bool online = true;
                try
                {
                    var cap = ds.Capabilities.CapDeviceOnline;
                    if (cap != null)
                        online = cap.GetCurrent() == BoolType.True;
                }
                catch { }

                return online;
            }
            catch (Exception ex)
            {
                Log?.Invoke("Probe " + scannerName + ": " + ex.Message);
                return false;
            }
            finally
            {
                // The source is always closed again, so a probe leaves the shared session in state
                // 3 at most.
                try { if (ds != null && ds.IsOpen) ds.Close(); } catch { }
            }
        }
        
        /// <summary>
        /// Uses a separate, short-lived session so the shared session and its event handlers are
        /// never touched by the test.
        /// </summary>
        public bool TestConnection(string scannerName)
        {
            TwainSession testSession = null;
            DataSource testSource = null;

            try
            {
                Log?.Invoke("Testing connection to scanner: " + scannerName);

                TwainBootstrap.Ensure();
                testSession = new TwainSession(TwainBootstrap.CreateAppId());
                using (new ScannerMissingDialogGuard())
                {
                    SafeSessionOpen(testSession);

                    // Exact, case-sensitive name comparison; a name that differs only in case
                    // counts as not found.
                    testSource = testSession.GetSources().FirstOrDefault(s => s.Name == scannerName);

                    if (testSource == null)
                    {
                        Log?.Invoke("Scanner '" + scannerName + "' not found");
                        return false;
                    }

                    ReturnCode result = SafeSourceOpen(testSource);

                    if (result == ReturnCode.Success)
                    {
                        Log?.Invoke("Successfully connected to " + scannerName);
                        // Closed right away on success, and the finally block closes again only if
                        // the source still reports open.
                        try { testSource.Close(); } catch { }
                        return true;
                    }

                    Log?.Invoke($"Failed to connect to {scannerName}: {result}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("Test connection error: " + ex.Message);
                return false;
            }
            finally
            {
                if (testSource != null && testSource.IsOpen)
                    testSource.Close();

                // Above state 2 the test session's manager was opened, so it is closed; the shared
                // session is left alone.
                if (testSession != null && testSession.State > 2)
                    testSession.Close();
            }
        }
        
        /// <summary>
        /// Returns the shared session to state 3 by closing an open source and, when the session is
        /// at state 4 or 5, the session itself; states 6 and up are left untouched.
        /// </summary>
        private void ResetSourceForReuse()
        {
            try
            {
                if (source != null && source.IsOpen)
                {
                    try { source.Close(); } catch { }
                    source = null;
                }

                if (session != null && session.State >= 4 && session.State < 6)
                {
                    try { session.Close(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("Reset source: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes one open attempt; on failure it closes any half-open source, switches NTwain to
        /// the older data source manager, waits 300 ms and tries exactly once more.
        /// </summary>
        private bool OpenSourceWithRetry()
        {
            ReturnCode openResult;
            using (new ScannerMissingDialogGuard())
                openResult = SafeSourceOpen(source);

            if (openResult == ReturnCode.Success)
                return true;

            Log?.Invoke("Open scanner failed (" + openResult + "), retrying with old DSM preference...");
            try
            {
                if (source != null && source.IsOpen)
                    source.Close();
            }
            catch { }

            // This setting is never set back to true here, so later opens in the process also use
            // the older manager.
            try { PlatformInfo.Current.PreferNewDSM = false; } catch { }

            Thread.Sleep(300);
            using (new ScannerMissingDialogGuard())
                openResult = SafeSourceOpen(source);

            if (openResult == ReturnCode.Success)
                return true;

            Log?.Invoke("Failed to open scanner: " + openResult);
            return false;
        }

        /// <summary>
        /// Opens the session at most once per call: if the first Open throws, it retries after
        /// turning PreferNewDSM off, and rethrows only if the retry also fails.
        /// </summary>
        private void SafeSessionOpen(TwainSession s)
        {
            if (s == null) return;
            // Called before each open because the manager must be loaded before the session can
            // open; the constructor comment gives the same rule.
            TwainBootstrap.Ensure();
            try
            {
                if (s.State < 3)
                    s.Open();
            }
            catch (Exception ex)
            {
                Log?.Invoke("session.Open failed: " + ex.Message + " — retry PreferNewDSM=false");
                try { PlatformInfo.Current.PreferNewDSM = false; } catch { }
                try
                {
                    // Rechecks the state because the failed first Open may already have moved the
                    // session past state 2.
                    if (s.State < 3)
                        s.Open();
                }
                catch (Exception ex2)
                {
                    Log?.Invoke("session.Open retry failed: " + ex2.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Turns both a null source and any thrown exception into ReturnCode.Failure, so callers
        /// only have to check the return code.
        /// </summary>
        private ReturnCode SafeSourceOpen(DataSource ds)
        {
            if (ds == null) return ReturnCode.Failure;
            try
            {
                return ds.Open();
            }
            catch (Exception ex)
            {
                Log?.Invoke("source.Open exception: " + ex.GetType().Name + " — " + ex.Message);
                return ReturnCode.Failure;
            }
        }

        /// <summary>
        /// Tries to show the driver's own settings window, at most twice with a 250 ms pause after
        /// each failed try; an exception from one try is logged and the loop goes on.
        /// </summary>
        public bool OpenDriverSettingsUi(string scannerName, IntPtr parentHwnd, int maxAttempts = 2, int perAttemptTimeoutMs = 5000)
        {
            // Clamps the attempt count to 1 or 2, for example 0 becomes 1 and 5 becomes 2.
            if (maxAttempts < 1) maxAttempts = 1;
            if (maxAttempts > 2) maxAttempts = 2;
            if (string.IsNullOrWhiteSpace(scannerName))
            {
                Log?.Invoke("نام اسکنر خالی است");
                return false;
            }

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                Log?.Invoke("تلاش UI درایور " + attempt + "/" + maxAttempts + ": " + scannerName);
                try
                {
                    if (TryOpenDriverSettingsUiOnce(scannerName, parentHwnd))
                        return true;
                }
                catch (Exception ex)
                {
                    Log?.Invoke("تلاش " + attempt + " ناموفق: " + ex.Message);
                }

                try { Thread.Sleep(250); } catch { }
            }

            return false;
        }

        /// <summary>
        /// Enables the current source and, on success, records the page baseline that
        /// TryContinueKodakAdf later compares against.
        /// </summary>
        private bool EnableSource(SourceEnableMode mode, IntPtr hwnd)
        {
            ReturnCode result;
            using (new ScannerMissingDialogGuard())
            {
                // showUI is false on the first try even when ShowUI mode is requested.
                result = source.Enable(mode, showUI: false, hwnd);

                // Some drivers reject NoUI — fallback to scanner UI
                if (result != ReturnCode.Success && mode == SourceEnableMode.NoUI)
                {
                    Log?.Invoke("NoUI failed (" + result + "), falling back to scanner UI");
                    result = source.Enable(SourceEnableMode.ShowUI, showUI: true, hwnd);
                    // Updated so the success log names the mode that actually worked.
                    mode = SourceEnableMode.ShowUI;
                }
            }

            if (result == ReturnCode.Success)
            {
                // Marks where this run starts; for example, if 4 pages were already accepted, a
                // run that adds none leaves both values at 4.
                _pagesAtLastEnable = _acceptedPages;
                Log?.Invoke("Scanner enabled (" + mode + ") - waiting for scan...");
                return true;
            }

            Log?.Invoke("Failed to enable scanner: " + result);
            return false;
        }

        /// <summary>
        /// Clearing _keepSessionAlive and setting the pause flag makes the next TransferReady
        /// cancel all transfers and stops Kodak continuation at the next disable.
        /// </summary>
        public void StopScan()
        {
            try
            {
                _keepSessionAlive = false;
                lock (_pauseLock)
                    _isPaused = true;

                Log?.Invoke("🛑 Stopping scanner...");
                // Closes the source only when no transfer is running; during a transfer the source
                // stays open until the session disables it.
                CloseSourceIfIdle();
            }
            catch (Exception ex)
            {
                Log?.Invoke("StopScan error: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the source only in state 5, when it is enabled but not transferring; at state 6
        /// and up it only logs, and at state 4 it does nothing.
        /// </summary>
        private void CloseSourceIfIdle()
        {
            try
            {
                if (source == null || session == null) return;
                if (session.State >= 6)
                {
                    Log?.Invoke("توقف پس از اتمام انتقال فعلی انجام می‌شود");
                    return;
                }
                if (source.IsOpen && session.State >= 5)
                    source.Close();
            }
            catch (Exception ex)
            {
                Log?.Invoke("Error closing scanner source: " + ex.Message);
            }
        }

    

        /// <summary>
        /// Runs before each page is transferred; setting CancelAll drops this page and every later
        /// page in the feeder.
        /// </summary>
        private void Session_TransferReady(object sender, TransferReadyEventArgs e)
        {
            try
            {
                // Single-sheet mode means PageCount is exactly 1; after one accepted page, any
                // further sheets the feeder picks up are rejected.
                bool single = currentConfig != null && currentConfig.PageCount == 1;
                if (IsPaused() || (single && _acceptedPages >= 1))
                {
                    e.CancelAll = true;
                    Log?.Invoke("انتقال‌های بعدی ADF لغو شد (فقط یک برگ)");
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("TransferReady error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the capability steps in a fixed order; each step catches its own errors, so one
        /// refused setting does not stop the steps after it.
        /// </summary>
        private void ConfigureScannerWithCapabilityCheck(DataSource source, ScanConfig config)
        {
            try
            {
                if (source == null || !source.IsOpen)
                {
                    Log?.Invoke("Scanner not open for configuration");
                    return;
                }

                Log?.Invoke("Starting configuration for scanner: " + source.Name);
                Log?.Invoke($"Target DPI: {config.Resolution}");
                Log?.Invoke("Target Color Mode: " + config.ColorMode);

                // These steps receive currentConfig, not the config parameter that the log lines
                // above use.
                ConfigureDPI(source, currentConfig);
                ConfigureColorMode(source, currentConfig);
                ConfigureImageQuality(source, currentConfig);
                ConfigureADF(source, currentConfig);
                ConfigureDuplex(source, currentConfig);
                ConfigurePageCount(source, currentConfig);

                Log?.Invoke("Configuration completed");
            }
            catch (Exception ex)
            {
                Log?.Invoke("Error in ConfigureScannerWithCapabilityCheck: " + ex.Message);
            }
        }

        /// <summary>
        /// CanSet is checked only on the X resolution; the same value is then written to Y, so the
        /// scan stays square.
        /// </summary>
        private void ConfigureDPI(DataSource source, ScanConfig config)
        {
            try
            {
                Log?.Invoke("--- Setting DPI ---");

                if (source.Capabilities.ICapXResolution != null &&
                    source.Capabilities.ICapXResolution.CanSet)
                {
                    source.Capabilities.ICapXResolution.SetValue(config.Resolution);
                    source.Capabilities.ICapYResolution.SetValue(config.Resolution);
                    Log?.Invoke($"✅ DPI set to {config.Resolution}");
                }
                else
                {
                    Log?.Invoke("⚠️ Cannot set DPI on this scanner");
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("⚠️ Error setting DPI: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps the ColorMode text to a pixel type and bit depth, sets the pixel type first, then
        /// sets the bit depth.
        /// </summary>
        private void ConfigureColorMode(DataSource source, ScanConfig config)
        {
            try
            {
                Log?.Invoke("--- Setting Color Mode ---");

                if (source.Capabilities.ICapPixelType == null)
                {
                    Log?.Invoke("⚠️ ICapPixelType capability not available");
                    return;
                }

                if (!source.Capabilities.ICapPixelType.CanSet)
                {
                    Log?.Invoke("⚠️ Cannot set Pixel Type on this scanner");
                    return;
                }

                PixelType pixelType;
                string description;
                int bitDepth;
                // Trimmed and lowercased before matching, so "Grey " picks Gray at 8 bits, while
                // null, "Color" or any unknown text picks RGB at 24 bits.
                string mode = (config.ColorMode ?? "Color").Trim().ToLowerInvariant();
                if (mode == "gray" || mode == "grayscale" || mode == "grey")
                {
                    pixelType = PixelType.Gray;
                    description = "Grayscale";
                    bitDepth = 8;
                }
                else if (mode == "bw" || mode == "black & white" || mode == "blackwhite" || mode == "binary")
                {
                    pixelType = PixelType.BlackWhite;
                    description = "Black & White";
                    bitDepth = 1;
                }
                else
                {
                    pixelType = PixelType.RGB;
                    description = "Color (RGB 24-bit)";
                    bitDepth = 24;
                }

                // اول Pixel Type را تنظیم می‌کنیم
                try
                {
                    source.Capabilities.ICapPixelType.SetValue(pixelType);
                    Log?.Invoke("✅ Color mode set to: " + description);
                }
                catch (Exception ex)
                {
                    // Only a refused RGB falls back to Gray, and bitDepth changes to 8 so the next
                    // step asks for a depth that matches Gray.
                    if (pixelType == PixelType.RGB)
                    {
                        Log?.Invoke("⚠️ RGB failed (" + ex.Message + "), falling back to Grayscale");
                        try
                        {
                            source.Capabilities.ICapPixelType.SetValue(PixelType.Gray);
                            bitDepth = 8;
                            Log?.Invoke("✅ Color mode fallback: Grayscale");
                        }
                        catch (Exception ex2)
                        {
                            Log?.Invoke("⚠️ Could not set color mode: " + ex2.Message);
                        }
                    }
                    else
                    {
                        Log?.Invoke("⚠️ Could not set color mode to " + description + ": " + ex.Message);
                    }
                }

                // BitDepth فقط اگر پشتیبانی می‌شود (RGB ٢٤بیت یا اسکیل خاکستری/سیاهرنگ)
                TrySetCapability(() =>
                {
                    if (source.Capabilities.ICapBitDepth != null && source.Capabilities.ICapBitDepth.CanSet)
                    {
                        source.Capabilities.ICapBitDepth.SetValue(bitDepth);
                        Log?.Invoke("✅ Bit depth: " + bitDepth);
                    }
                }, "BitDepth");
            }
            catch (Exception ex)
            {
                Log?.Invoke("⚠️ Error setting color mode: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns off driver-side compression and automatic brightness, turns deskew and border
        /// detection on and rotation off, then adds the document profile, filter shutoff or Kodak
        /// profile that the config calls for.
        /// </summary>
        private void ConfigureImageQuality(DataSource source, ScanConfig config)
        {
            Log?.Invoke("--- Setting image quality (NoUI) ---");

            // Compression=None — TIFF/BMP بدون فشرده‌سازی از درایور
            TrySetCapability(() =>
            {
                if (source.Capabilities.ICapCompression != null && source.Capabilities.ICapCompression.CanSet)
                {
                    source.Capabilities.ICapCompression.SetValue(CompressionType.None);
                    Log?.Invoke("✅ Compression: None");
                }
            }, "Compression");

            TrySetCapability(() =>
            {
                if (source.Capabilities.ICapAutoBright != null && source.Capabilities.ICapAutoBright.CanSet)
                {
                    source.Capabilities.ICapAutoBright.SetValue(BoolType.False);
                    Log?.Invoke("✅ AutoBright: Off (keep scanner Document image)");
                }
            }, "AutoBright");

            // The document profile turns colour matching on, and the filter block below, which
            // turns it off, runs only when DocumentScanMode is false, so the two never compete.
            if (config.DocumentScanMode)
                ConfigureDocumentScanType(source);

            TrySetCapability(() =>
            {
                if (source.Capabilities.ICapAutomaticDeskew != null && source.Capabilities.ICapAutomaticDeskew.CanSet)
                {
                    source.Capabilities.ICapAutomaticDeskew.SetValue(BoolType.True);
                    Log?.Invoke("✅ Auto deskew: On");
                }
            }, "AutoDeskew");

            TrySetCapability(() =>
            {
                if (source.Capabilities.ICapAutomaticBorderDetection != null && source.Capabilities.ICapAutomaticBorderDetection.CanSet)
                {
                    source.Capabilities.ICapAutomaticBorderDetection.SetValue(BoolType.True);
                    Log?.Invoke("✅ Auto border: On");
                }
            }, "AutoBorder");

            TrySetCapability(() =>
            {
                if (source.Capabilities.ICapAutomaticRotate != null && source.Capabilities.ICapAutomaticRotate.CanSet)
                {
                    source.Capabilities.ICapAutomaticRotate.SetValue(BoolType.False);
                    Log?.Invoke("✅ Auto rotate: Off");
                }
            }, "AutoRotate");

            if (!config.DocumentScanMode)
            {
                TrySetCapability(() =>
                {
                    if (source.Capabilities.ICapColorManagementEnabled != null && source.Capabilities.ICapColorManagementEnabled.CanSet)
                    {
                        source.Capabilities.ICapColorManagementEnabled.SetValue(BoolType.False);
                        Log?.Invoke("✅ Color Matching: None");
                    }
                }, "ColorMatchingOff");

                TrySetCapability(() =>
                {
                    if (source.Capabilities.ICapNoiseFilter != null && source.Capabilities.ICapNoiseFilter.CanSet)
                    {
                        source.Capabilities.ICapNoiseFilter.SetValue(NoiseFilter.None);
                        Log?.Invoke("✅ Noise filter: None");
                    }
                }, "NoiseFilter");

                TrySetCapability(() =>
                {
                    if (source.Capabilities.ICapImageFilter != null && source.Capabilities.ICapImageFilter.CanSet)
                    {
                        source.Capabilities.ICapImageFilter.SetValue(ImageFilter.None);
                        Log?.Invoke("✅ Image filter: None");
                    }
                }, "ImageFilter");
            }

            // The Kodak profile runs last, so its settings override any earlier step that touches
            // the same capability.
            if (ScannerCatalog.IsKodak(config.ScannerName))
                ConfigureKodakScanType(source);
        }

        /// <summary>Kodak i2900/i2800: avoid Avision-style filters (random gamma on Document look).</summary>
        private void ConfigureKodakScanType(DataSource source)
        {
            // Turns off automatic colour detection and sets brightness 0, contrast 0 and gamma
            // 2.2; each value is applied only if the driver allows it.
            Log?.Invoke("--- Kodak scan profile ---");

            TrySetCapability(() =>
            {
                if (source.Capabilities.ICapAutomaticColorEnabled != null && source.Capabilities.ICapAutomaticColorEnabled.CanSet)
                {
                    source.Capabilities.ICapAutomaticColorEnabled.SetValue(BoolType.False);
                    Log?.Invoke("✅ Kodak auto color detect: Off");
                }
            }, "KodakAutoColor");

            TrySetFix32Safe(() => source.Capabilities.ICapBrightness, "Kodak brightness", 0);
            TrySetFix32Safe(() => source.Capabilities.ICapContrast, "Kodak contrast", 0);
            TrySetFix32Safe(() => source.Capabilities.ICapGamma, "Kodak gamma", 2.2);
        }

        /// <summary>Document scan type profile for Avision-class RGB ADF (Document Color Matching).</summary>
        private void ConfigureDocumentScanType(DataSource source)
        {
            // Turns on colour matching with an embedded ICC profile, picks a document-style image
            // filter and automatic noise filtering, and sets highlight 255 and shadow 0.
            Log?.Invoke("--- Avision Color Matching: Document ---");

            TrySetCapability(() =>
            {
                if (source.Capabilities.ICapAutomaticColorEnabled != null && source.Capabilities.ICapAutomaticColorEnabled.CanSet)
                {
                    source.Capabilities.ICapAutomaticColorEnabled.SetValue(BoolType.False);
                    Log?.Invoke("✅ Auto color detect: Off");
                }
            }, "AutoColor");

            TrySetCapability(() =>
            {
                var cm = source.Capabilities.ICapColorManagementEnabled;
                if (cm == null || !cm.CanSet)
                {
                    Log?.Invoke("⚠️ Color Matching cap not available");
                    return;
                }
                cm.SetValue(BoolType.True);
                Log?.Invoke("✅ Color Matching enabled (Document ICC)");
            }, "ColorMatchingDocument");

            TrySetCapability(() =>
            {
                var icc = source.Capabilities.ICapICCProfile;
                if (icc == null || !icc.CanSet)
                    return;
                icc.SetValue(IccProfile.Embed);
                Log?.Invoke("✅ ICC profile: Document (embed)");
            }, "IccProfile");

            TrySetCapability(() =>
            {
                var f = source.Capabilities.ICapImageFilter;
                if (f == null || !f.CanSet)
                    return;
                // Tries BandPass first and uses Auto only if BandPass is refused; if both are
                // refused, nothing is set and nothing is logged.
                foreach (var candidate in new[] { ImageFilter.BandPass, ImageFilter.Auto })
                {
                    try
                    {
                        f.SetValue(candidate);
                        Log?.Invoke("✅ Gray/Document type filter: " + candidate);
                        break;
                    }
                    catch { }
                }
            }, "DocumentImageFilter");

            TrySetCapability(() =>
            {
                if (source.Capabilities.ICapNoiseFilter != null && source.Capabilities.ICapNoiseFilter.CanSet)
                {
                    source.Capabilities.ICapNoiseFilter.SetValue(NoiseFilter.Auto);
                    Log?.Invoke("✅ Noise filter: Auto");
                }
            }, "DocumentNoiseFilter");

            TrySetFix32Safe(() => source.Capabilities.ICapHighlight, "Highlight (paper white)", 255);
            TrySetFix32Safe(() => source.Capabilities.ICapShadow, "Shadow (keep ink)", 0);
        }

        /// <summary>
        /// The getter runs inside TrySetCapability, so an error while reading the capability itself
        /// is caught too, not only an error from SetValue.
        /// </summary>
        private void TrySetFix32Safe(Func<ICapWrapper<TWFix32>> getter, string name, double value)
        {
            TrySetCapability(() =>
            {
                var cap = getter();
                if (cap == null || !cap.CanSet)
                    return;
                cap.SetValue(value);
                Log?.Invoke("✅ " + name + ": " + value);
            }, name);
        }

        /// <summary>
        /// The shared wrapper that lets one refused capability log a warning without ending the
        /// configure sequence.
        /// </summary>
        private void TrySetCapability(Action setter, string name)
        {
            try
            {
                setter();
            }
            catch (Exception ex)
            {
                Log?.Invoke("⚠️ " + name + " not applied: " + ex.Message);
            }
        }

        /// <summary>
        /// A PageCount of 1 turns off AutoScan and AutoFeed and the feeder; otherwise the feeder
        /// follows UseADF, and a Kodak device with the feeder on also gets AutoScan and AutoFeed
        /// turned on.
        /// </summary>
        private void ConfigureADF(DataSource source, ScanConfig config)
        {
            try
            {
                Log?.Invoke("--- Setting ADF ---");
                bool singleOnly = config.PageCount == 1;

                if (singleOnly)
                {
                    TrySetCapability(() =>
                    {
                        if (source.Capabilities.CapAutoScan != null && source.Capabilities.CapAutoScan.CanSet)
                        {
                            source.Capabilities.CapAutoScan.SetValue(BoolType.False);
                            Log?.Invoke("✅ AutoScan: Off (تک‌برگ)");
                        }
                    }, "AutoScan");
                    TrySetCapability(() =>
                    {
                        if (source.Capabilities.CapAutoFeed != null && source.Capabilities.CapAutoFeed.CanSet)
                        {
                            source.Capabilities.CapAutoFeed.SetValue(BoolType.False);
                            Log?.Invoke("✅ AutoFeed: Off (تک‌برگ)");
                        }
                    }, "AutoFeed");
                }

                // For example, UseADF true with PageCount 1 still disables the feeder, while
                // UseADF true with PageCount 0 enables it.
                bool useFeeder = config.UseADF && !singleOnly;
                if (source.Capabilities.CapFeederEnabled != null && source.Capabilities.CapFeederEnabled.CanSet)
                {
                    // Not wrapped in TrySetCapability, so an error here skips the Kodak block and
                    // goes to the outer catch.
                    source.Capabilities.CapFeederEnabled.SetValue(
                        useFeeder ? BoolType.True : BoolType.False);
                    Log?.Invoke(useFeeder ? "✅ ADF: Enabled" : "✅ ADF: Disabled (اسکن تک‌برگ)");
                }
                else
                {
                    Log?.Invoke("⚠️ Cannot set ADF on this scanner");
                }

                if (useFeeder && ScannerCatalog.IsKodak(config.ScannerName))
                {
                    TrySetCapability(() =>
                    {
                        if (source.Capabilities.CapAutoScan != null && source.Capabilities.CapAutoScan.CanSet)
                        {
                            source.Capabilities.CapAutoScan.SetValue(BoolType.True);
                            Log?.Invoke("✅ Kodak AutoScan: On (ADF پیوسته)");
                        }
                    }, "KodakAutoScan");
                    TrySetCapability(() =>
                    {
                        if (source.Capabilities.CapAutoFeed != null && source.Capabilities.CapAutoFeed.CanSet)
                        {
                            source.Capabilities.CapAutoFeed.SetValue(BoolType.True);
                            Log?.Invoke("✅ Kodak AutoFeed: On");
                        }
                    }, "KodakAutoFeed");
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("⚠️ Error setting ADF: " + ex.Message);
            }
        }

        /// <summary>
        /// Chooses the transfer count from PageCount, then MaxPages; when both are unset it returns
        /// without changes, except for a Kodak device using the feeder.
        /// </summary>
        private void ConfigurePageCount(DataSource source, ScanConfig config)
        {
            try
            {
                // Example: PageCount 0 and MaxPages 10 gives 10; PageCount 3 gives 3 whatever
                // MaxPages is; both 0 gives 0.
                int count = config.PageCount > 0 ? config.PageCount : (config.MaxPages > 0 ? config.MaxPages : 0);
                bool kodakUnlimited = ScannerCatalog.IsKodak(config.ScannerName) && count <= 0 && config.UseADF;
                if (count <= 0 && !kodakUnlimited)
                    return;

                Log?.Invoke("--- Setting page count ---");
                TrySetCapability(() =>
                {
                    if (source.Capabilities.CapXferCount != null && source.Capabilities.CapXferCount.CanSet)
                    {
                        // -1 is the TWAIN value for "any number of transfers", used only in the
                        // Kodak continuous case.
                        int n = kodakUnlimited ? -1 : count;
                        try
                        {
                            source.Capabilities.CapXferCount.SetValue(n);
                            Log?.Invoke("✅ Transfer count: " + n);
                        }
                        catch
                        {
                            if (kodakUnlimited)
                            {
                                // If -1 is refused it tries 0 instead; any other refused count is
                                // rethrown to TrySetCapability and logged there.
                                source.Capabilities.CapXferCount.SetValue(0);
                                Log?.Invoke("✅ Transfer count: 0 (unlimited fallback)");
                            }
                            else
                                throw;
                        }
                    }
                }, "XferCount");
            }
            catch (Exception ex)
            {
                Log?.Invoke("⚠️ Error setting page count: " + ex.Message);
            }
        }

        /// <summary>
        /// Only turns duplex on; with Duplex false the driver's current duplex setting is left as
        /// it is.
        /// </summary>
        private void ConfigureDuplex(DataSource source, ScanConfig config)
        {
            try
            {
                Log?.Invoke("--- Setting Duplex ---");

                if (!config.Duplex)
                {
                    Log?.Invoke("Duplex is disabled in config, skipping");
                    return;
                }

                if (source.Capabilities.CapDuplexEnabled != null &&
                    source.Capabilities.CapDuplexEnabled.CanSet)
                {
                    source.Capabilities.CapDuplexEnabled.SetValue(BoolType.True);
                    Log?.Invoke("✅ Duplex enabled");
                }
                else
                {
                    Log?.Invoke("⚠️ Cannot set Duplex on this scanner");
                }
            }
            catch (Exception ex)
            {
                Log?.Invoke("⚠️ Error setting Duplex: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends subscribers the bitmap returned by ImageHelper.CopyIndependent, not the original,
        /// and logs any exception the subscriber throws instead of passing it on.
        /// </summary>
        private void NotifyRawImage(Bitmap original)
        {
            if (original == null || RawImageCaptured == null) return;
            try
            {
                RawImageCaptured(ImageHelper.CopyIndependent(original));
            }
            catch (Exception ex)
            {
                Log?.Invoke("Raw image notify error: " + ex.Message);
            }
        }

        /// <summary>
        /// Raised when the source leaves the enabled state; a Kodak continuous run is re-enabled
        /// first, and only if that is refused are the resources released.
        /// </summary>
        private void Session_SourceDisabled(object sender, EventArgs e)
        {
            if (TryContinueKodakAdf())
                return;

            Cleanup();
            Log?.Invoke("Scanner disabled and ready for next scan");
        }

        /// <summary>
        /// Re-enables the source only while continuous Kodak mode is active, the scan is not
        /// paused, the source is still open and new paper keeps coming.
        /// </summary>
        private bool TryContinueKodakAdf()
        {
            if (!_keepSessionAlive || !_kodakContinuousAdf || IsPaused())
                return false;
            if (source == null || session == null || !source.IsOpen)
                return false;

            // Trace: enabled at 3 pages, the feeder brings it to 8, so the counter resets to 0;
            // the next run stays at 8, counter 1; a third empty run makes it 2 and the session
            // ends.
            if (_acceptedPages == _pagesAtLastEnable)
                _kodakEmptyReenable++;
            else
                _kodakEmptyReenable = 0;

            if (_kodakEmptyReenable >= 2)
            {
                Log?.Invoke("Kodak ADF: کاغذ جدیدی نیامد؛ جلسه تمام شد");
                return false;
            }

            var loaded = TryGetFeederLoaded();
            if (loaded == false)
            {
                Log?.Invoke("Kodak ADF: سینی خالی است");
                return false;
            }

            // When the tray state cannot be read, one empty run is enough to stop; a tray reported
            // as loaded allows a second try.
            if (loaded == null && _kodakEmptyReenable >= 1)
                return false;

            try
            {
                var rc = source.Enable(SourceEnableMode.NoUI, showUI: false, IntPtr.Zero);
                if (rc == ReturnCode.Success)
                {
                    // Resets the baseline just as EnableSource does, so the next disable measures
                    // only this run.
                    _pagesAtLastEnable = _acceptedPages;
                    Log?.Invoke("Kodak ADF: ادامه اسکن از سینی...");
                    return true;
                }

                Log?.Invoke("Kodak ADF: تمدید جلسه ممکن نشد (" + rc + ")");
            }
            catch (Exception ex)
            {
                Log?.Invoke("Kodak ADF continue: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns true or false from CapFeederLoaded, or null when the capability is missing or
        /// reading it throws, so callers can tell "unknown" from "empty".
        /// </summary>
        private bool? TryGetFeederLoaded()
        {
            try
            {
                var cap = source?.Capabilities.CapFeederLoaded;
                if (cap == null)
                    return null;
                return cap.GetCurrent() == BoolType.True;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Pauses, then closes the source and session unless a transfer is running; in that case it
        /// returns early and leaves both open.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                lock (_pauseLock)
                {
                    // Set first so any transfer that is still pending is cancelled by
                    // Session_TransferReady.
                    _isPaused = true;
                }

                CloseSourceIfIdle();

                // At state 6 and up a transfer is in progress, so everything is left open until
                // the source is disabled.
                if (session != null && session.State >= 6)
                    return;

                if (source != null && source.IsOpen)
                {
                    try { source.Close(); } catch { }
                    source = null;
                }

                // Closes the session only in states 3 to 5; after that it is at state 2 and can be
                // reopened by GetScannerNamesRaw or ProbeSource.
                if (session != null && session.State > 2 && session.State < 6)
                    session.Close();

                Log?.Invoke("TWAIN resources cleaned up");
            }
            catch (Exception ex)
            {
                Log?.Invoke("Error during cleanup: " + ex.Message);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing; on the first managed dispose it
        /// cleans up, removes the three event handlers and drops the session reference.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Cleanup();
                    if (session != null)
                    {
                        session.TransferReady -= Session_TransferReady;
                        session.DataTransferred -= Session_DataTransferred;
                        session.SourceDisabled -= Session_SourceDisabled;
                        session = null;
                    }
                }
                disposed = true;
            }
        }
    }
}
