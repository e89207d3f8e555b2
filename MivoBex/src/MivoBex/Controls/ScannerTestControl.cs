/*
 * Provides a scanner test panel that watches the shared ScannerPresence state, takes one test page
 * through ConnectScanner.ScanService, shows the image, and checks it with the OMR sheet reader.
 * Presence changes flow through ScannerPresence_Changed into ApplyScannerPresence, which fills the
 * scanner list, the status label and the enabled state of the action buttons. A test scan loads
 * and clones the saved ScanConfig, starts scanning on a worker thread, and then polls the TestScan
 * folder for the newest image file. The raw bitmap arrives either through the RawImageCaptured
 * callback or by loading that file. Either way it is kept in _rawImage, while the picture box
 * always shows a separate bitmap so the two can be disposed independently. The check button writes
 * that raw image to a temporary JPEG and passes it to the quality inspector and the OMR reader.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using MivoBex.Forms;
using MivoBex.Utilities;
using MivoBex.Services;
using OMRConsoleReader;

namespace MivoBex.Controls
{
    public class ScannerTestControl : UserControl
    {
        /// <summary>
        /// Scan session for the most recent test scan; the previous one is disposed before each new
        /// scan, and this control disposes the last one.
        /// </summary>
        private ConnectScanner.ScanService _twainScanService;
        /// <summary>
        /// Working copy of the saved scanner settings, reloaded from ConfigService before each scan
        /// and after the settings dialog closes.
        /// </summary>
        private ScanConfig _twainConfig = new ScanConfig();
        private string _testDirectory;
        /// <summary>
        /// Raw scanner bitmap owned by this control; picTestResult never holds this same instance,
        /// so replacing either one can safely dispose the old one.
        /// </summary>
        private Bitmap _rawImage;
        private string _lastImagePath;
        /// <summary>
        /// Set while the code moves the track bars itself, so EnhanceTrack_Scroll ignores those
        /// changes and does not redraw the preview.
        /// </summary>
        private bool _suppressEnhanceEvents;
        /// <summary>
        /// Name reported by ScannerPresence.ActiveName at the last presence update; empty or null
        /// means no scanner, and BtnRealScan_Click refuses to start.
        /// </summary>
        private string _activeScanner;

        private System.ComponentModel.IContainer components = null;
        private Panel pnlHeader;
        private Label lblTitle;
        private SplitContainer splitContainer;
        private GroupBox grpScanners;
        private Label lblScannerStatus;
        private Button btnScannerRefresh;
        private Button btnRetryScanner;
        private ListBox lstScanners;
        private Button btnRefresh;
        private Button btnTestConnection;
        private Button btnRealScan;
        private Button btnSettings;
        private Button btnVendorSettings;
        private GroupBox grpLog;
        private ListBox lstLog;
        private GroupBox grpTestImage;
        private PictureBox picTestResult;
        private Label lblImageInfo;
        private GroupBox grpEnhance;
        private Label lblBrightness;
        private Label lblBrightnessVal;
        private TrackBar trackBrightness;
        private Label lblContrast;
        private Label lblContrastVal;
        private TrackBar trackContrast;
        private Button btnSaveEnhance;
        private Button btnCheckSettings;

        public ScannerTestControl()
        {
            // Returns early in the designer so the constructor does not touch the file system or
            // the static ScannerPresence there.
            InitializeComponent();
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            // Overrides the designer's splitter width of 3 and keeps each side at least 280 pixels
            // wide.
            splitContainer.SplitterWidth = 7;
            splitContainer.Panel1MinSize = 280;
            splitContainer.Panel2MinSize = 280;

            // Every test scan writes its output here, and the folder is emptied before each scan
            // so the polling loop only finds the new page.
            _testDirectory = Path.Combine(Application.StartupPath, "TestScan");
            if (!Directory.Exists(_testDirectory))
                Directory.CreateDirectory(_testDirectory);

            // ScannerPresence is static, so the handler is removed on Disposed; otherwise the
            // event would keep this control alive and call into it after disposal.
            ScannerPresence.Changed += ScannerPresence_Changed;
            Disposed += (s, e) => ScannerPresence.Changed -= ScannerPresence_Changed;
            Load += ScannerTestControl_Load;
            trackBrightness.KeyUp += EnhanceTrack_KeyUp;
            trackContrast.KeyUp += EnhanceTrack_KeyUp;
            if (btnScannerRefresh != null)
            {
                btnScannerRefresh.Text = "";
                // The refresh button shows an icon in place of the "..." text set in
                // InitializeComponent.
                btnScannerRefresh.Image = UiGlyphs.Get(UiGlyphs.Refresh, 13, Color.FromArgb(41, 128, 185));
                btnScannerRefresh.ImageAlign = ContentAlignment.MiddleCenter;
            }
        }

        private void ScannerTestControl_Load(object sender, EventArgs e)
        {
            // The configuration is loaded before ApplyScannerPresence so that the active scanner
            // name is written into the fresh config rather than one that is about to be replaced.
            EnsureDoctorButton();
            LoadTwainConfig();
            ScannerPresence.BindUi(this);
            ApplyScannerPresence();
            // Queued with BeginInvoke so presence detection starts only after Load returns and the
            // control is on screen.
            BeginInvoke(new Action(ScannerPresence.EnsureStarted));
            try
            {
                // The barcode decoder's description is only logged, so any exception from it is
                // swallowed and does not stop the control from loading.
                AddLog("تنظیمات بارکد فعلی: " + ZbarBarcodeDecoder.DescribeLastSuccess());
            }
            catch { }
        }

        /// <summary>دکمه دکتر نرم‌افزار را در گروه اسکنرها می‌سازد، اگر هنوز نباشد.</summary>
        private void EnsureDoctorButton()
        {
            // Returns early if the button already exists, which keeps repeated Load events from
            // adding a second doctor button.
            if (grpScanners == null) return;
            foreach (Control c in grpScanners.Controls)
            {
                if (c.Name == "btnSoftwareDoctor") return;
            }

            var btn = new Button
            {
                Name = "btnSoftwareDoctor",
                Text = "دکتر نرم‌افزار",
                BackColor = Color.FromArgb(41, 128, 185),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Location = new Point(54, 92),
                Size = new Size(281, 33),
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (s, e) =>
            {
                // The dialog is owned by the host form, so it stays modal to that form and is
                // disposed when closed.
                using (var doc = new SoftwareDoctorForm())
                    doc.ShowDialog(FindForm());
            };

            // The group is grown to 140 pixels because the new button at y=92 with height 33 ends
            // at 125, below the designer's 110-pixel group height.
            if (grpScanners.Height < 140)
                grpScanners.Height = 140;
            grpScanners.Controls.Add(btn);
        }

        private void LoadTwainConfig()
        {
            // A null result from ConfigService.Load falls back to default settings, so
            // _twainConfig is never null after this call.
            _twainConfig = ConfigService.Load() ?? new ScanConfig();
            ApplyEnhanceTracksFromConfig();
        }

        private void ApplyEnhanceTracksFromConfig()
        {
            // The flag stays set until the finally block, so even if setting a value throws,
            // Scroll events are not left suppressed.
            _suppressEnhanceEvents = true;
            try
            {
                int bright = _twainConfig.BrightnessBoost;
                // Stored values are clamped to the track bar range so that setting Value does not
                // throw; for example a BrightnessBoost of 70 becomes the maximum of 50.
                if (bright < trackBrightness.Minimum) bright = trackBrightness.Minimum;
                if (bright > trackBrightness.Maximum) bright = trackBrightness.Maximum;
                trackBrightness.Value = bright;

                // Contrast is stored as a factor and shown as a percentage; 1.25 becomes 125,
                // while 2.0 gives 200, which is clamped to the track maximum of 180.
                int contrastPct = (int)Math.Round(_twainConfig.ContrastBoost * 100f);
                if (contrastPct < trackContrast.Minimum) contrastPct = trackContrast.Minimum;
                if (contrastPct > trackContrast.Maximum) contrastPct = trackContrast.Maximum;
                trackContrast.Value = contrastPct;

                UpdateEnhanceLabels();
            }
            finally
            {
                _suppressEnhanceEvents = false;
            }
        }

        private void ScannerPresence_Changed(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Presence events may be raised off the UI thread, so the handler re-queues itself
                // on the UI thread before touching any controls.
                BeginInvoke(new Action(() => ScannerPresence_Changed(sender, e)));
                return;
            }
            ApplyScannerPresence();
        }

        private void ApplyScannerPresence()
        {
            _activeScanner = ScannerPresence.ActiveName;
            // Keeps the working config pointed at the scanner that presence reports, so later
            // scans and saves use that name.
            if (_twainConfig != null && !string.IsNullOrEmpty(_activeScanner))
                _twainConfig.ScannerName = _activeScanner;

            if (lstScanners != null)
            {
                // The list is rebuilt from ScannerPresence.AvailableNames each time, which drops
                // any earlier selection.
                lstScanners.Items.Clear();
                var names = ScannerPresence.AvailableNames;
                if (names != null)
                    foreach (var n in names) lstScanners.Items.Add(n);

                if (!string.IsNullOrEmpty(_activeScanner))
                {
                    int idx = lstScanners.Items.IndexOf(_activeScanner);
                    // If the active name is missing and the list is empty, the active name is
                    // added and selected; if other names exist, nothing is selected.
                    if (idx < 0 && lstScanners.Items.Count == 0)
                    {
                        lstScanners.Items.Add(_activeScanner);
                        idx = 0;
                    }
                    if (idx >= 0) lstScanners.SelectedIndex = idx;
                }
                else if (lstScanners.Items.Count > 0)
                {
                    lstScanners.SelectedIndex = 0;
                }
            }

            // Checking shows the orange searching text; Connected and every other state both show
            // the red or green status through SetScannerStatus.
            switch (ScannerPresence.State)
            {
                case ScannerPresenceState.Checking:
                    SetScannerChecking();
                    break;
                case ScannerPresenceState.Connected:
                    SetScannerStatus(true, _activeScanner);
                    break;
                default:
                    SetScannerStatus(false, null);
                    break;
            }
            UpdateScannerActionButtons();
        }


        /// <summary>دکمه برگزاری تست به چراغ اسکنر بستگی دارد: بدون اتصال قفل و خاکستری.</summary>
        private void UpdateScannerActionButtons()
        {
            // Real scan, TWAIN settings and connection test all follow the presence state, while
            // the vendor settings button is always re-enabled here and checks the connection
            // itself when clicked.
            bool on = ScannerPresence.IsConnected;
            if (btnRealScan != null) btnRealScan.Enabled = on;
            if (btnSettings != null) btnSettings.Enabled = on;
            if (btnTestConnection != null) btnTestConnection.Enabled = on;
            if (btnVendorSettings != null) btnVendorSettings.Enabled = true;
        }

        private void HideScannerRetryPrompt()
        {
            if (btnRetryScanner != null)
                btnRetryScanner.Visible = false;
            if (lblScannerStatus != null)
                lblScannerStatus.Visible = true;
            if (btnScannerRefresh != null)
                btnScannerRefresh.Visible = true;
        }

        private void ShowScannerRetryPrompt()
        {
            if (lblScannerStatus != null)
                lblScannerStatus.Visible = false;
            if (btnRetryScanner != null)
            {
                btnRetryScanner.Visible = true;
                btnRetryScanner.Enabled = true;
            }
        }

        private void SetScannerChecking()
        {
            if (lblScannerStatus == null) return;
            HideScannerRetryPrompt();
            lblScannerStatus.ForeColor = Color.FromArgb(230, 126, 34);
            lblScannerStatus.Text = "در حال یافتن اسکنر متصل...";
            UpdateScannerActionButtons();
            if (btnScannerRefresh != null)
                btnScannerRefresh.Enabled = !ScannerPresence.IsBusy;
            // Refresh forces the label to repaint at once, so the new status shows even if the UI
            // thread stays busy right after this call.
            lblScannerStatus.Refresh();
        }

        private void SetScannerStatus(bool connected, string name)
        {
            if (lblScannerStatus == null) return;
            // Both branches hide the retry prompt; ShowScannerRetryPrompt is not called from
            // either state.
            if (connected)
            {
                HideScannerRetryPrompt();
                lblScannerStatus.ForeColor = Color.FromArgb(39, 174, 96);
                lblScannerStatus.Text = "✔ اسکنر متصل است: " + name;
            }
            else
            {
                HideScannerRetryPrompt();
                lblScannerStatus.ForeColor = Color.Red;
                lblScannerStatus.Text = "✖ اسکنر متصل نیست";
            }
            UpdateScannerActionButtons();
            if (btnScannerRefresh != null)
                btnScannerRefresh.Enabled = true;
            lblScannerStatus.Refresh();
        }

        private void AddLog(string message)
        {
            if (InvokeRequired)
            {
                // Invoke waits for the UI thread, so log lines from worker threads appear in call
                // order; the newest entry is inserted at index 0, at the top.
                Invoke(new Action(() => AddLog(message)));
                return;
            }
            string t = DateTime.Now.ToString("HH:mm:ss");
            lstLog.Items.Insert(0, $"[{t}] {message}");
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            ScannerPresence.Recheck();
        }

        private void BtnScannerRefresh_Click(object sender, EventArgs e)
        {
            ScannerPresence.Recheck();
        }

        private void BtnRetryScanner_Click(object sender, EventArgs e)
        {
            ScannerPresence.Recheck();
        }

        private void BtnTestConnection_Click(object sender, EventArgs e)
        {
            // The connection test uses the list selection, not _activeScanner, so it needs a
            // selected entry even when presence already reports a scanner.
            if (lstScanners.SelectedItem == null)
            {
                MessageBox.Show("لطفاً یک اسکنر انتخاب کنید.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string scannerName = lstScanners.SelectedItem.ToString();
            AddLog("در حال تست ارتباط با " + scannerName + "...");

            try
            {
                // A separate short-lived ScanService is used here, so the connection test does not
                // replace _twainScanService.
                using (var svc = new ConnectScanner.ScanService())
                {
                    bool ok = svc.TestConnection(scannerName);
                    if (ok)
                    {
                        AddLog("✅ ارتباط با اسکنر برقرار است.");
                        MessageBox.Show("ارتباط با اسکنر موفقیت‌آمیز بود.", "تست ارتباط", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        AddLog("❌ خطا در برقراری ارتباط با اسکنر.");
                        MessageBox.Show("ارتباط با اسکنر ناموفق بود.", "تست ارتباط", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("❌ خطا: " + ex.Message);
            }
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            using (var settingsForm = new TwainSettingsForm()) settingsForm.ShowDialog();
            // The config is reloaded after the dialog closes so that the next scan and the track
            // bars pick up whatever the dialog saved.
            LoadTwainConfig();
            AddLog("تنظیمات TWAIN بروزرسانی شد.");
        }

        private void BtnVendorSettings_Click(object sender, EventArgs e)
        {
            // The presence name is preferred, and the list selection is used only when presence
            // has no name.
            string name = _activeScanner;
            if (string.IsNullOrWhiteSpace(name))
            {
                if (lstScanners?.SelectedItem != null)
                    name = lstScanners.SelectedItem.ToString();
            }

            // فقط وقتی اسکنر متصل است UI Vendor را باز کن — بعد از disconnect ارتباط را صدمه نده
            if (!ScannerPresence.IsConnected)
            {
                AddLog("اسکنر وصل نیست — UI درایور باز نمی‌شود.");
                MessageBox.Show(
                    "اسکنر متصل نیست.\nابتدا اسکنر را وصل/روشن کنید، بعد تنظیمات درایور را باز کنید.",
                    "تنظیمات درایور اسکنر",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The button is disabled while the driver UI runs on a worker thread, and re-enabled
            // in the UI-thread callback whatever the result.
            if (btnVendorSettings != null)
                btnVendorSettings.Enabled = false;

            AddLog("در حال باز کردن UI درایور اسکنر" + (string.IsNullOrWhiteSpace(name) ? "..." : ": " + name));

            Task.Run(() =>
            {
                var result = ScannerVendorLauncher.OpenForScanner(name, null);
                try
                {
                    // If the control has been disposed before the driver UI returns, BeginInvoke
                    // throws and the empty catch drops the result.
                    BeginInvoke(new Action(() =>
                    {
                        if (btnVendorSettings != null)
                            btnVendorSettings.Enabled = true;
                        if (result.Ok)
                        {
                            AddLog("✅ " + result.Message);
                            MessageBox.Show(
                                result.Message + Environment.NewLine + Environment.NewLine +
                                "DPI، B&W، روشنایی، ADF و پروفایل را تنظیم و OK بزنید.",
                                "تنظیمات درایور اسکنر",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            AddLog("❌ " + result.Message);
                            MessageBox.Show(result.Message, "تنظیمات اسکنر",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }));
                }
                catch { }
            });
        }

        private void EnhanceTrack_Scroll(object sender, EventArgs e)
        {
            // Only user scrolls pass this check; changes made by ApplyEnhanceTracksFromConfig are
            // ignored.
            if (_suppressEnhanceEvents) return;
            UpdateEnhanceLabels();
            RefreshPreviewFromRaw();
        }

        private void EnhanceTrack_MouseUp(object sender, MouseEventArgs e)
        {
            RefreshPreviewFromRaw();
        }

        private void EnhanceTrack_KeyUp(object sender, KeyEventArgs e)
        {
            RefreshPreviewFromRaw();
        }

        private async void BtnCheckSettings_Click(object sender, EventArgs e)
        {
            // At least one source is needed, either the raw bitmap in memory or an existing file
            // from the last scan; the in-memory bitmap is used first.
            if (_rawImage == null && (string.IsNullOrEmpty(_lastImagePath) || !File.Exists(_lastImagePath)))
            {
                MessageBox.Show(
                    "ابتدا یک اسکن تست بگیرید، بعد چک تنظیمات را بزنید.",
                    "تصویر نیست", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both buttons stay disabled during the read, and the finally block re-enables them,
            // with the scan button set by presence state.
            btnCheckSettings.Enabled = false;
            btnRealScan.Enabled = false;
            lblImageInfo.Text = "در حال خواندن بارکد و گزینه‌ها...";
            AddLog("شروع چک قرائت تصویر (همان تصویر خام اسکنر، بدون اصلاح نرم‌افزاری)...");

            Bitmap rawCopy = null;
            try
            {
                // همیشه تصویر خام RAW اسکنر — هرگز فایل preview/enhanced
                rawCopy = _rawImage != null
                    ? ImageHelper.CopyIndependent(_rawImage)
                    : ImageHelper.LoadIndependentFromFile(_lastImagePath);
                // The read runs on the thread pool on its own copy, so a new raw image arriving
                // meanwhile does not dispose the bitmap being read.
                var result = await Task.Run(() => ReadRawForPreview(rawCopy));
                var preview = result?.Preview;
                var quality = result?.Quality;
                if (preview?.Overlay != null)
                {
                    var prev = picTestResult.Image;
                    picTestResult.Image = preview.Overlay;
                    // Clearing Overlay hands the bitmap to the picture box, so nothing else
                    // holding the result can dispose the image on display.
                    preview.Overlay = null;
                    // The old image is disposed unless it is the raw bitmap, which _rawImage still
                    // owns.
                    if (prev != null && prev != picTestResult.Image && prev != _rawImage)
                        prev.Dispose();
                }

                // A failed quality check returns before the OMR result is shown, even if the
                // barcode was read; the finally block still runs.
                if (quality != null && quality.ShouldStop)
                {
                    var reason = quality.Message ?? "برگه کج یا معیوب اسکن شده است.";
                    lblImageInfo.Text = "❌ " + reason;
                    AddLog("کیفیت اسکن نامعتبر: " + reason);
                    MessageBox.Show(reason, "برگه کج / معیوب", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (preview != null && preview.Success)
                {
                    int filled = 0;
                    if (!string.IsNullOrEmpty(preview.Answers))
                    {
                        // Every character other than '0' counts as a filled answer; for example,
                        // "0120" gives 2.
                        foreach (var ch in preview.Answers)
                        {
                            if (ch != '0') filled++;
                        }
                    }

                    // Without a quality result the skew is shown as a dash rather than a number.
                    string skew = quality != null ? quality.SkewDegrees.ToString("0.0") : "—";
                    lblImageInfo.Text =
                        "✅ بارکد و گزینه‌ها خوانده شد." + Environment.NewLine + Environment.NewLine +
                        "بارکد: " + preview.Barcode + Environment.NewLine +
                        "گزینه‌های پر: " + filled + Environment.NewLine +
                        "کجی: " + skew + " درجه" + Environment.NewLine +
                        "حباب سبز = گزینه خوانده‌شده، زرد = مبهم، کادر سبز = بارکد";
                    AddLog("بارکد: " + preview.Barcode + " | گزینه‌های پر: " + filled + " | کجی: " + skew + "°");
                    MessageBox.Show("بارکد و گزینه‌ها خوانده شد.\nبارکد: " + preview.Barcode + "\nکجی: " + skew + " درجه",
                        "موفق", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string msg = preview != null ? preview.Message : "بارکد خوانده نشد.";
                    lblImageInfo.Text = "❌ " + msg;
                    AddLog("چک قرائت ناموفق: " + msg);
                    MessageBox.Show(msg, "قرائت ناموفق", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                AddLog("خطا در چک تنظیمات: " + ex.Message);
                MessageBox.Show("خطا در چک تنظیمات: " + ex.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The working copy is disposed on every path, including the early return after the
                // quality check.
                rawCopy?.Dispose();
                btnCheckSettings.Enabled = true;
                UpdateScannerActionButtons();
            }
        }

        private sealed class CheckPreviewResult
        {
            public OmrPreviewResult Preview;
            public ScanQualityResult Quality;
        }

        private CheckPreviewResult ReadRawForPreview(Bitmap raw)
        {
            // Runs on a worker thread; AddLog marshals its own calls back to the UI thread.
            string tmpDir = Path.Combine(Path.GetTempPath(), "EvvaTroCalib");
            Directory.CreateDirectory(tmpDir);
            // همیشه تصویر خام RAW — بدون preview pipeline و بدون اصلاح روشنایی/کنتراست
            string rawPath = Path.Combine(tmpDir, "check_raw.jpg");
            try
            {
                // A JpegQuality of zero or less, or a missing config, falls back to quality 95.
                long q = _twainConfig != null && _twainConfig.JpegQuality > 0 ? _twainConfig.JpegQuality : 95L;
                ImageHelper.SaveBitmapAsJpeg(raw, rawPath, q);

                // Both the quality inspector and the OMR reader are given the file path, not the
                // bitmap.
                var quality = ScanQualityInspector.Inspect(rawPath);
                var preview = OmrSheetReader.ProcessForPreview(rawPath);
                // A null reader result becomes a failed preview carrying the "barcode not read"
                // message, so the caller always has a Preview to show.
                if (preview == null)
                {
                    preview = new OmrPreviewResult { Message = "بارکد خوانده نشد." };
                }
                return new CheckPreviewResult { Preview = preview, Quality = quality };
            }
            catch (Exception ex)
            {
                AddLog("خطا در چک قرائت: " + ex.Message);
                // On an exception only Preview is filled and Quality stays null, so the caller
                // skips the quality stop and shows this message.
                return new CheckPreviewResult
                {
                    Preview = new OmrPreviewResult { Message = "خطا در قرائت: " + ex.Message }
                };
            }
            finally
            {
                try { if (File.Exists(rawPath)) File.Delete(rawPath); } catch { }
            }
        }

        private void BtnSaveEnhance_Click(object sender, EventArgs e)
        {
            // Manual "save" button - always save and show feedback
            PersistEnhanceSettings(showMessage: true);
        }

        private void UpdateEnhanceLabels()
        {
            lblBrightnessVal.Text = trackBrightness.Value.ToString();
            // The contrast label shows the factor, not the raw track value: 125 is shown as 1.25.
            lblContrastVal.Text = (trackContrast.Value / 100f).ToString("0.00");
        }

        private float CurrentContrast()
        {
            return trackContrast.Value / 100f;
        }

        private void PersistEnhanceSettings(bool showMessage, bool refreshPreview = true)
        {
            try
            {
                // The settings are reloaded from storage rather than taken from _twainConfig, so
                // stored fields this method does not set keep their saved values.
                var cfg = ConfigService.Load() ?? new ScanConfig();
                cfg.BrightnessBoost = trackBrightness.Value;
                cfg.ContrastBoost = CurrentContrast();
                // A SharpenAmount of zero or less is replaced by 0.2 whenever these settings are
                // saved.
                if (cfg.SharpenAmount <= 0f) cfg.SharpenAmount = 0.2f;
                if (_activeScanner != null) cfg.ScannerName = _activeScanner;
                ConfigService.Save(cfg);
                // The saved object becomes the working config, so later scans and checks use
                // exactly what was written.
                _twainConfig = cfg;
                AddLog($"تنظیم تصویر ذخیره شد: درخشندگی={cfg.BrightnessBoost} | کنتراست={cfg.ContrastBoost:0.00}");

                if (showMessage)
                {
                    MessageBox.Show(
                        "همین مقادیر در زمان قرائت برگه روی تصویر اسکن اعمال می‌شود.",
                        "ذخیره شد",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                if (refreshPreview)
                    RefreshPreviewFromRaw();
            }
            catch (Exception ex)
            {
                AddLog("خطا در ذخیره تنظیمات تصویر: " + ex.Message);
            }
        }

        private async void BtnRealScan_Click(object sender, EventArgs e)
        {
            // The scan needs the name presence reports; the list selection is not used here.
            if (string.IsNullOrEmpty(_activeScanner))
            {
                MessageBox.Show("اسکنر متصل نیست.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Lock button for scanning
            btnRealScan.Enabled = false;
            AddLog("شروع تست اسکن تک‌برگ...");
            lblImageInfo.Text = "در حال ارتباط با اسکنر و دریافت یک تصویر...";
            // The flag stays set through both the start and the wait for the file, and is cleared
            // in the finally block.
            ScannerPresence.ScanInProgress = true;

            // Clean test folder
            try
            {
                foreach (var file in Directory.GetFiles(_testDirectory))
                {
                    File.Delete(file);
                }
            }
            catch { }

            // The config is reloaded before cloning so the test uses the current saved settings,
            // and the per-test overrides below never reach _twainConfig or storage.
            LoadTwainConfig();
            var testConfig = CloneConfig(_twainConfig);
            testConfig.ScannerName = _activeScanner;
            testConfig.OutputPath = _testDirectory;

            // The test is forced to one simplex page with the feeder off, whatever the saved
            // profile says.
            testConfig.PageCount = 1;
            testConfig.MaxPages = 1;
            testConfig.Duplex = false;
            testConfig.UseADF = false;
            // The track bars are hidden in the layout, so these values come from the loaded config
            // unless the user changed them.
            testConfig.BrightnessBoost = trackBrightness.Value;
            testConfig.ContrastBoost = CurrentContrast();

            AddLog("پروفایل تست: " + ScannerCatalog.DescribeFamily(_activeScanner) +
                   " | " + (_activeScanner ?? ""));
            AddLog("حالت تست: ADF خاموش، فقط یک برگه");

            _twainScanService?.Dispose();
            _twainScanService = new ConnectScanner.ScanService();
            // Log lines from the service go to AddLog, which handles calls from other threads, and
            // the raw bitmap is delivered through OnRawImageCaptured.
            _twainScanService.Log = AddLog;
            _twainScanService.RawImageCaptured = OnRawImageCaptured;

            bool started = false;
            try
            {
                // start in background thread so UI remains responsive
                await Task.Run(() =>
                {
                    // StartScan is assigned inside the lambda and read only after the await, so
                    // the result is visible on the UI thread.
                    started = _twainScanService.StartScan(
                        testConfig.ScannerName,
                        testConfig,
                        0);
                });

                if (started)
                {
                    AddLog("فرمان اسکن تک‌برگ صادر شد. در انتظار فایل تصویر...");
                    await WaitForImageAndDisplayAsync();
                }
                else
                {
                    AddLog("❌ خطا در راه‌اندازی اسکنر.");
                    lblImageInfo.Text = "خطا در راه‌اندازی اسکنر.";
                    // On failure the scan button is re-enabled through the presence-based update
                    // and the service is cleaned up; on success this happens in ShowScannedFile or
                    // on timeout.
                    UpdateScannerActionButtons();
                    _twainScanService?.Cleanup();
                }
            }
            catch (Exception ex)
            {
                AddLog("❌ خطا در اسکن: " + ex.Message);
                lblImageInfo.Text = "خطا در فرآیند اسکن.";
                UpdateScannerActionButtons();
                _twainScanService?.Cleanup();
            }
            finally
            {
                ScannerPresence.ScanInProgress = false;
            }
        }

        private static ScanConfig CloneConfig(ScanConfig source)
        {
            // The JSON round trip gives an independent ScanConfig; only members System.Text.Json
            // serializes by default (public properties) carry over, and a null result falls back
            // to defaults.
            var json = JsonSerializer.Serialize(source);
            return JsonSerializer.Deserialize<ScanConfig>(json) ?? new ScanConfig();
        }

        private void OnRawImageCaptured(Bitmap raw)
        {
            if (raw == null) return;
            if (InvokeRequired)
            {
                // The scan service may call back from another thread, so the bitmap is re-posted
                // to the UI thread before it replaces _rawImage.
                BeginInvoke(new Action<Bitmap>(OnRawImageCaptured), raw);
                return;
            }
            // The new bitmap is stored before the old one is disposed, so _rawImage never refers
            // to a disposed bitmap.
            var old = _rawImage;
            _rawImage = raw;
            old?.Dispose();
            RefreshPreviewFromRaw();
        }

        private void RefreshPreviewFromRaw()
        {
            if (_rawImage == null) return;
            Bitmap previewImage = null;
            try
            {
                // The picture box gets its own bitmap from CopyIndependent, so disposing the
                // displayed image never touches _rawImage.
                previewImage = ImageHelper.CopyIndependent(_rawImage);
            }
            catch (Exception ex)
            {
                AddLog("خطا در نمایش تصویر: " + ex.Message);
                previewImage = null;
            }
            // If the copy fails, the current display stays as it is and only a log line is added.
            if (previewImage == null) return;

            var prev = picTestResult.Image;
            picTestResult.Image = previewImage;
            // The old display is disposed only if it is neither the new image nor the raw bitmap.
            if (prev != null && prev != previewImage && prev != _rawImage)
                prev.Dispose();

            UpdateImageInfo(previewImage, _lastImagePath);
        }

        private async Task WaitForImageAndDisplayAsync()
        {
            // ~20 ثانیه
            int iterations = 50;
            // The loop runs at most 50 times with a 400 ms delay, about 20 seconds, plus up to
            // about 3 seconds of readiness waiting on each pass that finds a file.
            while (iterations > 0)
            {
                var files = Directory.GetFiles(_testDirectory, "*.*")
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToList();

                if (files.Count > 0)
                {
                    string imgPath = files[0];
                    // فایل باید کامل نوشته شده باشد
                    if (await WaitUntilFileReadyAsync(imgPath))
                    {
                        _lastImagePath = imgPath;
                        if (IsHandleCreated && !IsDisposed)
                        {
                            // The file path is saved before the UI update so that
                            // RefreshPreviewFromRaw and UpdateImageInfo can show the file size and
                            // extension.
                            Invoke(new Action(() => ShowScannedFile(imgPath)));
                        }
                        // Scanning is stopped once a file is ready, since the test only wants the
                        // first page.
                        _twainScanService?.StopScan();
                        break;
                    }
                }

                await Task.Delay(400);
                iterations--;
            }

            // Timeout is reported only when every iteration ran; this also re-enables the scan
            // button by presence state.
            if (iterations == 0 && IsHandleCreated)
            {
                Invoke(new Action(() =>
                {
                    lblImageInfo.Text = "⚠️ اسکن انجام شد اما فایلی در پوشه TestScan یافت نشد.";
                    AddLog("تایم‌اوت: عکسی دریافت نشد.");
                    UpdateScannerActionButtons();
                }));
                _twainScanService?.StopScan();
            }
        }

        private static async Task<bool> WaitUntilFileReadyAsync(string path)
        {
            long last = -1;
            // A file counts as ready when two checks 150 ms apart see the same length above zero;
            // lengths 0, 4096, 8192, 8192 succeed on the fourth check.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > 0 && fi.Length == last)
                        return true;
                    last = fi.Exists ? fi.Length : -1;
                }
                catch { last = -1; }
                await Task.Delay(150);
            }
            try
            {
                // After 20 checks without a stable size, any existing non-empty file is still
                // accepted.
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch { return false; }
        }

        private void ShowScannedFile(string imgPath)
        {
            try
            {
                // RAW اسکنر را کاملاً در RAM کپی کن؛ هرگز خود فایل را قفل نکن
                if (picTestResult.Image == null)
                {
                    var loaded = ImageHelper.LoadIndependentFromFile(imgPath);
                    var oldRaw = _rawImage;
                    _rawImage = loaded;
                    oldRaw?.Dispose();
                    RefreshPreviewFromRaw();
                }
                else
                {
                    UpdateImageInfo(picTestResult.Image as Bitmap, imgPath);
                }

                // فالبک: اگر هنوز تصویری نمایش داده نشده، فایل را مستقیم بخوان
                if (picTestResult.Image == null)
                {
                    var loaded = ImageHelper.LoadIndependentFromFile(imgPath);
                    var prev = picTestResult.Image;
                    picTestResult.Image = loaded;
                    prev?.Dispose();
                    UpdateImageInfo(loaded, imgPath);
                }

                AddLog("تصویر تک‌برگ با موفقیت بارگذاری شد: " + Path.GetFileName(imgPath));
                // After each successful scan the current track values are saved silently; the
                // preview is not redrawn because it was just shown.
                PersistEnhanceSettings(showMessage: false, refreshPreview: false);
            }
            catch (Exception exLoad)
            {
                lblImageInfo.Text = "⚠️ فایل ایجاد شد اما قابل نمایش نیست.";
                AddLog("خطا در خواندن فایل عکس: " + exLoad.Message);
            }
            finally
            {
                // Runs even when loading fails, so the scan button disabled in BtnRealScan_Click
                // is always re-enabled by presence state.
                UpdateScannerActionButtons();
            }
        }

        private void UpdateImageInfo(Bitmap image, string filePath)
        {
            if (image == null)
            {
                lblImageInfo.Text = "تصویر هنوز آماده نیست.";
                return;
            }

            string fileSize = "نامشخص";
            string ext = "";
            // Without an existing file, the size shows as unknown and the type label falls back to
            // JPEG.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                var fi = new FileInfo(filePath);
                fileSize = FormatFileSize(fi.Length);
                ext = fi.Extension.ToUpperInvariant();
            }

            // The DPI comes from the bitmap's stored resolution metadata, not from the scan
            // settings.
            float dpiX = image.HorizontalResolution;
            float dpiY = image.VerticalResolution;
            string colorDepth = DescribePixelFormat(image.PixelFormat);

            lblImageInfo.Text =
                "✅ تصویر با موفقیت دریافت شد و نمایش داده شد." + Environment.NewLine + Environment.NewLine +
                "نوع فایل: " + (string.IsNullOrEmpty(ext) ? "JPEG" : ext) + Environment.NewLine +
                "ابعاد: " + image.Width + " × " + image.Height + " پیکسل" + Environment.NewLine +
                "وضوح: " + dpiX.ToString("0") + " × " + dpiY.ToString("0") + " DPI" + Environment.NewLine +
                "رنگ: " + colorDepth + Environment.NewLine +
                "حجم فایل: " + fileSize + Environment.NewLine +
                "درخشندگی: " + trackBrightness.Value + Environment.NewLine +
                "کنتراست: " + CurrentContrast().ToString("0.00") + Environment.NewLine +
                "حالت: اسکن تک‌برگ";
        }

        private static string FormatFileSize(long bytes)
        {
            // Thresholds are binary: 1536 bytes gives 1.5 in kilobytes, and 3145728 bytes gives
            // 3.00 in megabytes.
            if (bytes < 1024)
                return bytes + " بایت";
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString("0.0") + " کیلوبایت";
            return (bytes / (1024.0 * 1024.0)).ToString("0.00") + " مگابایت";
        }

        private static string DescribePixelFormat(System.Drawing.Imaging.PixelFormat format)
        {
            switch (format)
            {
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    return "رنگ ۲۴ بیت (RGB)";
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                    return "رنگ ۳۲ بیت";
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    return "خاکستری ۸ بیت";
                case System.Drawing.Imaging.PixelFormat.Format1bppIndexed:
                    return "سیاه‌وسفید";
                default:
                    // Any other format shows its enum name, for example Format16bppGrayScale.
                    return format.ToString();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The scan session is disposed only on explicit disposal, not from a finalizer.
            if (disposing) _twainScanService?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree for the header, the split panels, the log, the check group, the
        /// scanner group and the preview. The brightness and contrast track bars and their labels,
        /// the scanner list, the refresh, test connection and save buttons are all created hidden
        /// but still take part in the code. The contrast track runs from 80 to 180 starting at 100,
        /// and brightness runs up to 50. The real scan and TWAIN settings buttons start disabled
        /// until ApplyScannerPresence enables them.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlHeader = new Panel();
            this.lblTitle = new Label();
            this.lblScannerStatus = new Label();
            this.btnRetryScanner = new Button();
            this.btnScannerRefresh = new Button();
            this.splitContainer = new SplitContainer();
            this.lblImageInfo = new Label();
            this.grpLog = new GroupBox();
            this.lstLog = new ListBox();
            this.grpEnhance = new GroupBox();
            this.btnCheckSettings = new Button();
            this.btnSaveEnhance = new Button();
            this.lblBrightnessVal = new Label();
            this.trackBrightness = new TrackBar();
            this.lblBrightness = new Label();
            this.lblContrastVal = new Label();
            this.trackContrast = new TrackBar();
            this.lblContrast = new Label();
            this.grpScanners = new GroupBox();
            this.lstScanners = new ListBox();
            this.btnRefresh = new Button();
            this.btnTestConnection = new Button();
            this.btnRealScan = new Button();
            this.btnSettings = new Button();
            this.btnVendorSettings = new Button();
            this.grpTestImage = new GroupBox();
            this.picTestResult = new PictureBox();
            this.pnlHeader.SuspendLayout();
            ((ISupportInitialize)this.splitContainer).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.grpLog.SuspendLayout();
            this.grpEnhance.SuspendLayout();
            ((ISupportInitialize)this.trackBrightness).BeginInit();
            ((ISupportInitialize)this.trackContrast).BeginInit();
            this.grpScanners.SuspendLayout();
            this.grpTestImage.SuspendLayout();
            ((ISupportInitialize)this.picTestResult).BeginInit();
            this.SuspendLayout();
            // 
            // pnlHeader
            // 
            this.pnlHeader.BackColor = Color.Lavender;
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Controls.Add(this.lblScannerStatus);
            this.pnlHeader.Controls.Add(this.btnRetryScanner);
            this.pnlHeader.Controls.Add(this.btnScannerRefresh);
            this.pnlHeader.Dock = DockStyle.Top;
            this.pnlHeader.Location = new Point(5, 0);
            this.pnlHeader.Margin = new Padding(2, 0, 2, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new Size(854, 40);
            this.pnlHeader.TabIndex = 1;
            // 
            // lblTitle
            // 
            this.lblTitle.BackColor = Color.Transparent;
            this.lblTitle.Dock = DockStyle.Fill;
            this.lblTitle.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            this.lblTitle.ForeColor = Color.Purple;
            this.lblTitle.Location = new Point(819, 0);
            this.lblTitle.Margin = new Padding(2, 0, 2, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Padding = new Padding(9, 7, 9, 5);
            this.lblTitle.Size = new Size(35, 40);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "🖨\uFE0F  تست اسکنر";
            this.lblTitle.TextAlign = ContentAlignment.TopCenter;
            // 
            // lblScannerStatus
            // 
            this.lblScannerStatus.BackColor = Color.Transparent;
            this.lblScannerStatus.Dock = DockStyle.Left;
            this.lblScannerStatus.Font = new Font("Segoe UI", 12.5F, FontStyle.Bold);
            this.lblScannerStatus.Location = new Point(459, 0);
            this.lblScannerStatus.Margin = new Padding(2, 0, 2, 0);
            this.lblScannerStatus.Name = "lblScannerStatus";
            this.lblScannerStatus.Padding = new Padding(0, 2, 0, 0);
            this.lblScannerStatus.Size = new Size(360, 40);
            this.lblScannerStatus.TabIndex = 5;
            this.lblScannerStatus.Text = "⏳ در حال تلاش برای اتصال اسکنر...";
            this.lblScannerStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // btnRetryScanner
            // 
            this.btnRetryScanner.BackColor = Color.GhostWhite;
            this.btnRetryScanner.Cursor = Cursors.Hand;
            this.btnRetryScanner.Dock = DockStyle.Left;
            this.btnRetryScanner.FlatAppearance.BorderColor = Color.Red;
            this.btnRetryScanner.FlatStyle = FlatStyle.Flat;
            this.btnRetryScanner.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            this.btnRetryScanner.ForeColor = Color.Maroon;
            this.btnRetryScanner.Location = new Point(29, 0);
            this.btnRetryScanner.Margin = new Padding(2);
            this.btnRetryScanner.Name = "btnRetryScanner";
            this.btnRetryScanner.Size = new Size(430, 40);
            this.btnRetryScanner.TabIndex = 7;
            this.btnRetryScanner.Text = "لطفاً از روشن بودن اسکنر و وصل بودن کابل‌ها مطمئن شوید — دوباره تلاش کنید";
            this.btnRetryScanner.UseVisualStyleBackColor = false;
            this.btnRetryScanner.Visible = false;
            this.btnRetryScanner.Click += new EventHandler(this.BtnRetryScanner_Click);
            // 
            // btnScannerRefresh
            // 
            this.btnScannerRefresh.BackColor = Color.Lavender;
            this.btnScannerRefresh.Cursor = Cursors.Hand;
            this.btnScannerRefresh.Dock = DockStyle.Left;
            this.btnScannerRefresh.FlatAppearance.BorderColor = Color.FromArgb(189, 195, 199);
            this.btnScannerRefresh.FlatStyle = FlatStyle.Flat;
            this.btnScannerRefresh.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnScannerRefresh.ForeColor = Color.FromArgb(41, 128, 185);
            this.btnScannerRefresh.Location = new Point(0, 0);
            this.btnScannerRefresh.Margin = new Padding(2);
            this.btnScannerRefresh.Name = "btnScannerRefresh";
            this.btnScannerRefresh.Size = new Size(29, 40);
            this.btnScannerRefresh.TabIndex = 6;
            this.btnScannerRefresh.Text = "...";
            this.btnScannerRefresh.UseVisualStyleBackColor = false;
            this.btnScannerRefresh.Click += new EventHandler(this.BtnScannerRefresh_Click);
            // 
            // splitContainer
            // 
            this.splitContainer.Dock = DockStyle.Fill;
            this.splitContainer.Location = new Point(5, 40);
            this.splitContainer.Margin = new Padding(2);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Panel1.Controls.Add(this.lblImageInfo);
            this.splitContainer.Panel1.Controls.Add(this.grpLog);
            this.splitContainer.Panel1.Controls.Add(this.grpEnhance);
            this.splitContainer.Panel1.Controls.Add(this.grpScanners);
            this.splitContainer.Panel1.Padding = new Padding(7);
            this.splitContainer.Panel1.RightToLeft = RightToLeft.No;
            this.splitContainer.Panel2.Controls.Add(this.grpTestImage);
            this.splitContainer.Panel2.Padding = new Padding(7);
            this.splitContainer.Panel2.RightToLeft = RightToLeft.No;
            this.splitContainer.RightToLeft = RightToLeft.No;
            this.splitContainer.Size = new Size(854, 518);
            this.splitContainer.SplitterDistance = 440;
            this.splitContainer.SplitterWidth = 3;
            this.splitContainer.TabIndex = 0;
            // 
            // lblImageInfo
            // 
            this.lblImageInfo.Dock = DockStyle.Fill;
            this.lblImageInfo.Font = new Font("Segoe UI", 10F);
            this.lblImageInfo.ForeColor = Color.FromArgb(44, 62, 80);
            this.lblImageInfo.Location = new Point(7, 152);
            this.lblImageInfo.Margin = new Padding(2, 0, 2, 0);
            this.lblImageInfo.Name = "lblImageInfo";
            this.lblImageInfo.Padding = new Padding(5, 4, 5, 4);
            this.lblImageInfo.Size = new Size(426, 234);
            this.lblImageInfo.TabIndex = 3;
            this.lblImageInfo.Text = "لطفاً یک برگه در اسکنر بگذارید و روی «تست واقعی اسکن» کلیک کنید. فقط یک تصویر گرفته می‌شود.";
            this.lblImageInfo.TextAlign = ContentAlignment.TopRight;
            // 
            // grpLog
            // 
            this.grpLog.BackColor = Color.Gainsboro;
            this.grpLog.Controls.Add(this.lstLog);
            this.grpLog.Dock = DockStyle.Bottom;
            this.grpLog.Font = new Font("Segoe UI", 9F);
            this.grpLog.Location = new Point(7, 386);
            this.grpLog.Margin = new Padding(2);
            this.grpLog.Name = "grpLog";
            this.grpLog.Padding = new Padding(7, 5, 7, 5);
            this.grpLog.Size = new Size(426, 125);
            this.grpLog.TabIndex = 0;
            this.grpLog.TabStop = false;
            this.grpLog.Text = "گزارشات عملیات";
            // 
            // lstLog
            // 
            this.lstLog.Dock = DockStyle.Fill;
            this.lstLog.Font = new Font("Consolas", 8F);
            this.lstLog.FormattingEnabled = true;
            this.lstLog.ItemHeight = 13;
            this.lstLog.Location = new Point(7, 21);
            this.lstLog.Margin = new Padding(2);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new Size(412, 99);
            this.lstLog.TabIndex = 0;
            // 
            // grpEnhance
            // 
            this.grpEnhance.BackColor = Color.White;
            this.grpEnhance.Controls.Add(this.btnCheckSettings);
            this.grpEnhance.Controls.Add(this.btnSaveEnhance);
            this.grpEnhance.Controls.Add(this.lblBrightnessVal);
            this.grpEnhance.Controls.Add(this.trackBrightness);
            this.grpEnhance.Controls.Add(this.lblBrightness);
            this.grpEnhance.Controls.Add(this.lblContrastVal);
            this.grpEnhance.Controls.Add(this.trackContrast);
            this.grpEnhance.Controls.Add(this.lblContrast);
            this.grpEnhance.Dock = DockStyle.Top;
            this.grpEnhance.Font = new Font("Segoe UI", 9F);
            this.grpEnhance.Location = new Point(7, 81);
            this.grpEnhance.Margin = new Padding(2);
            this.grpEnhance.Name = "grpEnhance";
            this.grpEnhance.Padding = new Padding(5, 4, 5, 4);
            this.grpEnhance.Size = new Size(426, 71);
            this.grpEnhance.TabIndex = 2;
            this.grpEnhance.TabStop = false;
            this.grpEnhance.Text = "✅ چک قرائت (همان تصویر خام اسکنر)";
            // 
            // btnCheckSettings
            // 
            this.btnCheckSettings.BackColor = Color.Navy;
            this.btnCheckSettings.FlatStyle = FlatStyle.Flat;
            this.btnCheckSettings.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.btnCheckSettings.ForeColor = Color.White;
            this.btnCheckSettings.Location = new Point(126, 25);
            this.btnCheckSettings.Margin = new Padding(2);
            this.btnCheckSettings.Name = "btnCheckSettings";
            this.btnCheckSettings.Size = new Size(141, 31);
            this.btnCheckSettings.TabIndex = 7;
            this.btnCheckSettings.Text = "✅ چک تصویر اسکن شده";
            this.btnCheckSettings.UseVisualStyleBackColor = false;
            this.btnCheckSettings.Click += new EventHandler(this.BtnCheckSettings_Click);
            // 
            // btnSaveEnhance
            // 
            this.btnSaveEnhance.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.btnSaveEnhance.BackColor = Color.FromArgb(41, 128, 185);
            this.btnSaveEnhance.FlatStyle = FlatStyle.Flat;
            this.btnSaveEnhance.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            this.btnSaveEnhance.ForeColor = Color.White;
            this.btnSaveEnhance.Location = new Point(181, 95);
            this.btnSaveEnhance.Margin = new Padding(2);
            this.btnSaveEnhance.Name = "btnSaveEnhance";
            this.btnSaveEnhance.Size = new Size(96, 27);
            this.btnSaveEnhance.TabIndex = 6;
            this.btnSaveEnhance.Text = "ذخیره تنظیمات";
            this.btnSaveEnhance.UseVisualStyleBackColor = false;
            this.btnSaveEnhance.Visible = false;
            this.btnSaveEnhance.Click += new EventHandler(this.BtnSaveEnhance_Click);
            // 
            // lblBrightnessVal
            // 
            this.lblBrightnessVal.AutoSize = true;
            this.lblBrightnessVal.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            this.lblBrightnessVal.Location = new Point(88, 25);
            this.lblBrightnessVal.Margin = new Padding(2, 0, 2, 0);
            this.lblBrightnessVal.Name = "lblBrightnessVal";
            this.lblBrightnessVal.Size = new Size(13, 13);
            this.lblBrightnessVal.TabIndex = 2;
            this.lblBrightnessVal.Text = "0";
            this.lblBrightnessVal.Visible = false;
            // 
            // trackBrightness
            // 
            this.trackBrightness.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.trackBrightness.Location = new Point(283, 20);
            this.trackBrightness.Margin = new Padding(2);
            this.trackBrightness.Maximum = 50;
            this.trackBrightness.Name = "trackBrightness";
            this.trackBrightness.RightToLeft = RightToLeft.No;
            this.trackBrightness.Size = new Size(10, 45);
            this.trackBrightness.TabIndex = 1;
            this.trackBrightness.TickFrequency = 5;
            this.trackBrightness.Visible = false;
            this.trackBrightness.Scroll += new EventHandler(this.EnhanceTrack_Scroll);
            this.trackBrightness.MouseUp += new MouseEventHandler(this.EnhanceTrack_MouseUp);
            // 
            // lblBrightness
            // 
            this.lblBrightness.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblBrightness.AutoSize = true;
            this.lblBrightness.Font = new Font("Segoe UI", 8.5F);
            this.lblBrightness.Location = new Point(299, 22);
            this.lblBrightness.Margin = new Padding(2, 0, 2, 0);
            this.lblBrightness.Name = "lblBrightness";
            this.lblBrightness.Size = new Size(61, 15);
            this.lblBrightness.TabIndex = 0;
            this.lblBrightness.Text = "درخشندگی";
            this.lblBrightness.Visible = false;
            // 
            // lblContrastVal
            // 
            this.lblContrastVal.AutoSize = true;
            this.lblContrastVal.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            this.lblContrastVal.Location = new Point(86, 59);
            this.lblContrastVal.Margin = new Padding(2, 0, 2, 0);
            this.lblContrastVal.Name = "lblContrastVal";
            this.lblContrastVal.Size = new Size(28, 13);
            this.lblContrastVal.TabIndex = 5;
            this.lblContrastVal.Text = "1.00";
            this.lblContrastVal.Visible = false;
            // 
            // trackContrast
            // 
            this.trackContrast.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.trackContrast.Location = new Point(283, 53);
            this.trackContrast.Margin = new Padding(2);
            this.trackContrast.Maximum = 180;
            this.trackContrast.Minimum = 80;
            this.trackContrast.Name = "trackContrast";
            this.trackContrast.RightToLeft = RightToLeft.No;
            this.trackContrast.Size = new Size(10, 45);
            this.trackContrast.TabIndex = 4;
            this.trackContrast.TickFrequency = 10;
            this.trackContrast.Value = 100;
            this.trackContrast.Visible = false;
            this.trackContrast.Scroll += new EventHandler(this.EnhanceTrack_Scroll);
            this.trackContrast.MouseUp += new MouseEventHandler(this.EnhanceTrack_MouseUp);
            // 
            // lblContrast
            // 
            this.lblContrast.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblContrast.AutoSize = true;
            this.lblContrast.Font = new Font("Segoe UI", 8.5F);
            this.lblContrast.Location = new Point(313, 56);
            this.lblContrast.Margin = new Padding(2, 0, 2, 0);
            this.lblContrast.Name = "lblContrast";
            this.lblContrast.Size = new Size(49, 15);
            this.lblContrast.TabIndex = 3;
            this.lblContrast.Text = "کنتراست";
            this.lblContrast.Visible = false;
            // 
            // grpScanners
            // 
            this.grpScanners.BackColor = Color.FromArgb(255, 255, 255);
            this.grpScanners.Controls.Add(this.lstScanners);
            this.grpScanners.Controls.Add(this.btnRefresh);
            this.grpScanners.Controls.Add(this.btnTestConnection);
            this.grpScanners.Controls.Add(this.btnRealScan);
            this.grpScanners.Controls.Add(this.btnSettings);
            this.grpScanners.Controls.Add(this.btnVendorSettings);
            this.grpScanners.Dock = DockStyle.Top;
            this.grpScanners.Font = new Font("Segoe UI", 9F);
            this.grpScanners.Location = new Point(7, 7);
            this.grpScanners.Margin = new Padding(2);
            this.grpScanners.Name = "grpScanners";
            this.grpScanners.Padding = new Padding(2);
            this.grpScanners.Size = new Size(426, 110);
            this.grpScanners.TabIndex = 1;
            this.grpScanners.TabStop = false;
            this.grpScanners.Text = "عملیات اسکنر";
            // 
            // lstScanners
            // 
            this.lstScanners.Font = new Font("Segoe UI", 9F);
            this.lstScanners.FormattingEnabled = true;
            this.lstScanners.ItemHeight = 15;
            this.lstScanners.Location = new Point(199, 18);
            this.lstScanners.Margin = new Padding(2);
            this.lstScanners.Name = "lstScanners";
            this.lstScanners.RightToLeft = RightToLeft.No;
            this.lstScanners.Size = new Size(27, 4);
            this.lstScanners.TabIndex = 0;
            this.lstScanners.Visible = false;
            // 
            // btnRefresh
            // 
            this.btnRefresh.BackColor = Color.FromArgb(52, 73, 94);
            this.btnRefresh.FlatStyle = FlatStyle.Flat;
            this.btnRefresh.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point, 178);
            this.btnRefresh.ForeColor = Color.White;
            this.btnRefresh.Location = new Point(337, 7);
            this.btnRefresh.Margin = new Padding(2);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new Size(82, 23);
            this.btnRefresh.TabIndex = 1;
            this.btnRefresh.Text = "🔄 لیست اسکنرها";
            this.btnRefresh.UseVisualStyleBackColor = false;
            this.btnRefresh.Visible = false;
            this.btnRefresh.Click += new EventHandler(this.BtnRefresh_Click);
            // 
            // btnTestConnection
            // 
            this.btnTestConnection.BackColor = Color.FromArgb(149, 165, 166);
            this.btnTestConnection.FlatStyle = FlatStyle.Flat;
            this.btnTestConnection.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point, 178);
            this.btnTestConnection.ForeColor = Color.White;
            this.btnTestConnection.Location = new Point(337, 33);
            this.btnTestConnection.Margin = new Padding(2);
            this.btnTestConnection.Name = "btnTestConnection";
            this.btnTestConnection.Size = new Size(82, 9);
            this.btnTestConnection.TabIndex = 2;
            this.btnTestConnection.Text = "🔌 تست اتصال";
            this.btnTestConnection.UseVisualStyleBackColor = false;
            this.btnTestConnection.Visible = false;
            this.btnTestConnection.Click += new EventHandler(this.BtnTestConnection_Click);
            // 
            // btnRealScan
            // 
            this.btnRealScan.BackColor = Color.FromArgb(39, 174, 96);
            this.btnRealScan.Enabled = false;
            this.btnRealScan.FlatStyle = FlatStyle.Flat;
            this.btnRealScan.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 178);
            this.btnRealScan.ForeColor = Color.White;
            this.btnRealScan.Location = new Point(54, 18);
            this.btnRealScan.Margin = new Padding(2);
            this.btnRealScan.Name = "btnRealScan";
            this.btnRealScan.Size = new Size(141, 33);
            this.btnRealScan.TabIndex = 3;
            this.btnRealScan.Text = "🖼 اسکن تست (یک برگ)";
            this.btnRealScan.UseVisualStyleBackColor = false;
            this.btnRealScan.Click += new EventHandler(this.BtnRealScan_Click);
            // 
            // btnSettings
            // 
            this.btnSettings.BackColor = Color.FromArgb(52, 73, 94);
            this.btnSettings.Enabled = false;
            this.btnSettings.FlatStyle = FlatStyle.Flat;
            this.btnSettings.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 178);
            this.btnSettings.ForeColor = Color.White;
            this.btnSettings.Location = new Point(199, 18);
            this.btnSettings.Margin = new Padding(2);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new Size(136, 33);
            this.btnSettings.TabIndex = 4;
            this.btnSettings.Text = "⚙\uFE0F تنظیمات TWAIN";
            this.btnSettings.UseVisualStyleBackColor = false;
            this.btnSettings.Click += new EventHandler(this.BtnSettings_Click);
            // 
            // btnVendorSettings
            // 
            this.btnVendorSettings.BackColor = Color.FromArgb(142, 68, 173);
            this.btnVendorSettings.FlatStyle = FlatStyle.Flat;
            this.btnVendorSettings.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point, 178);
            this.btnVendorSettings.ForeColor = Color.White;
            this.btnVendorSettings.Location = new Point(54, 56);
            this.btnVendorSettings.Margin = new Padding(2);
            this.btnVendorSettings.Name = "btnVendorSettings";
            this.btnVendorSettings.Size = new Size(281, 33);
            this.btnVendorSettings.TabIndex = 5;
            this.btnVendorSettings.Text = "تنظیمات درایور اسکنر (TWAIN UI)";
            this.btnVendorSettings.UseVisualStyleBackColor = false;
            this.btnVendorSettings.Click += new EventHandler(this.BtnVendorSettings_Click);
            // 
            // grpTestImage
            // 
            this.grpTestImage.BackColor = Color.FromArgb(255, 255, 255);
            this.grpTestImage.Controls.Add(this.picTestResult);
            this.grpTestImage.Dock = DockStyle.Fill;
            this.grpTestImage.Font = new Font("Segoe UI", 9F);
            this.grpTestImage.Location = new Point(7, 7);
            this.grpTestImage.Margin = new Padding(2);
            this.grpTestImage.Name = "grpTestImage";
            this.grpTestImage.Padding = new Padding(7, 5, 7, 5);
            this.grpTestImage.Size = new Size(397, 504);
            this.grpTestImage.TabIndex = 0;
            this.grpTestImage.TabStop = false;
            this.grpTestImage.Text = "🖼 نمایش تصویر اسکن";
            // 
            // picTestResult
            // 
            this.picTestResult.BackColor = Color.LightGray;
            this.picTestResult.Dock = DockStyle.Fill;
            this.picTestResult.Location = new Point(7, 21);
            this.picTestResult.Margin = new Padding(2);
            this.picTestResult.Name = "picTestResult";
            this.picTestResult.Size = new Size(383, 478);
            this.picTestResult.SizeMode = PictureBoxSizeMode.Zoom;
            this.picTestResult.TabIndex = 0;
            this.picTestResult.TabStop = false;
            // 
            // ScannerTestControl
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.FromArgb(236, 240, 241);
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.pnlHeader);
            this.Margin = new Padding(2);
            this.Name = "ScannerTestControl";
            this.Padding = new Padding(5, 0, 5, 5);
            this.RightToLeft = RightToLeft.Yes;
            this.Size = new Size(864, 563);
            this.pnlHeader.ResumeLayout(false);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)this.splitContainer).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.grpLog.ResumeLayout(false);
            this.grpEnhance.ResumeLayout(false);
            this.grpEnhance.PerformLayout();
            ((ISupportInitialize)this.trackBrightness).EndInit();
            ((ISupportInitialize)this.trackContrast).EndInit();
            this.grpScanners.ResumeLayout(false);
            this.grpTestImage.ResumeLayout(false);
            ((ISupportInitialize)this.picTestResult).EndInit();
            this.ResumeLayout(false);
        }
    }
}
