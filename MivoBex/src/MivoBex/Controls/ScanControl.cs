/*
 * Runs one answer-sheet reading session inside a WinForms user control. After SetupData binds the
 * exam list and user, starting a session checks for a TWAIN scanner or images already in the scan
 * folder. It then starts three background loops: image processing through ImageProcessor, upload
 * through DataManager, and report polling. When a scanner is usable, it also starts a dedicated
 * STA thread that drives ScanService. The loops reach the UI only through Invoke or BeginInvoke,
 * which refresh the session counters in SessionScanStats, the live upload list fed by
 * UploadStatusHub and the image preview. ImageProcessor's defect and duplicate callbacks can halt
 * the scanner or ask the user before replacing a reading. A side tab lists dav numbers for the
 * view chosen in cmbFixView, grouped into collapsible chunks when the list is long.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ConnectScanner;
using MivoBex.Classes;
using MivoBex.Forms;
using MivoBex.Services;
using MivoBex.Utilities;
using NTwain;
using OMRConsoleReader;
using Path = System.IO.Path;
using Timer = System.Windows.Forms.Timer;

namespace MivoBex.Controls
{
    public class ScanControl : UserControl
    {
        private readonly MivoBex.Classes.ILogger _logger = MivoBex.Classes.LoggerHelper.GetLogger("ScanControl");
        
        /// <summary>
        /// Starts as a placeholder user with id 0 and empty strings. SetupData replaces it only
        /// when given a non-null user, so reads of _user.UserId or _user.HozeId see 0 until then.
        /// </summary>
        public MivoBex.Classes.User _user { get; set; } = new MivoBex.Classes.User(0, "", "", 0, "", "");
        /// <summary>
        /// SetupData assigns the caller's list directly, so this can become null. It is also
        /// replaced by a one-item list holding the free exam for privileged users who have no
        /// exams.
        /// </summary>
        public List<MivoBex.Classes.AzmonItem> _azmonList { get; set; } = new List<MivoBex.Classes.AzmonItem>();
        /// <summary>
        /// Set to true only at the end of a successful StartScanningAsync and cleared by
        /// ResetScanUi. Together with _isScanningPaused, it blocks button re-evaluation and scanner
        /// rechecks while a session runs.
        /// </summary>
        private bool _isScanning = false;
        private bool _isScanningPaused = false;
        /// <summary>شناسهٔ آزمون انتخاب‌شده.</summary>
        public int CurrentAzmonId => _currentAzmonId;
        private string _scanDirectory = "";
        /// <summary>
        /// Zero means no exam is selected. The combo handler and SetupData keep it in step with
        /// comboBoxAzmon, and most list, report and batch calls take it as their exam key.
        /// </summary>
        private int _currentAzmonId = 0;
        /// <summary>
        /// PromptVaziyat sets both fields: OK gives "Hazer" and 1, Yes gives "Gayeb" and 2. _vazPas
        /// is passed to ProcessImagesAsync, and the same 1 and 2 codes are the arguments
        /// RefreshFixList passes to GetAttendanceDavs.
        /// </summary>
        private string _vaz = "Unknown";
        private int _vazPas = 0;
        /// <summary>
        /// Computed by ApplyDavCheckFlag and read once per session, when RunImageProcessing hands
        /// it to the processor.
        /// </summary>
        private bool _checkDav = false;
        /// <summary>
        /// Fixed when a session starts: 20 when the out-of-range checkbox is ticked, otherwise 0.
        /// The checkbox is then disabled until ResetScanUi.
        /// </summary>
        private int _outOfRangeLimit = 0;
        /// <summary>
        /// LoadTwainConfig replaces this with a new ScanConfig when ConfigService returns null, so
        /// later code reads ScannerName and OutputPath without null checks.
        /// </summary>
        private ScanConfig _twainConfig = new ScanConfig();
        private string _activeScanner = null;
        /// <summary>
        /// Created and used on the TWAIN thread. Stop paths on other threads call StopScan on it
        /// through a null-conditional call.
        /// </summary>
        private ScanService _twainScanService;
        private ImageProcessor _imageProcessor;
        private Thread _twainThread;
        /// <summary>
        /// Written from the UI thread and from defect callbacks, and polled by the TWAIN thread's
        /// loop. Being volatile makes a write visible to that loop without a lock.
        /// </summary>
        private volatile bool _twainLoopStop;
        /// <summary>
        /// A fresh source and task are created for each session in StartScanningAsync. They are
        /// cancelled by StopScanningAsync, by the Disposed handler, or by a halting defect outside
        /// folder-only mode.
        /// </summary>
        private CancellationTokenSource _processingCts;
        private CancellationTokenSource _uploadCts;
        private CancellationTokenSource _reportCts;
        private Task _processingTask;
        private Task _uploadTask;
        private Task _reportTask;
        /// <summary>
        /// Backing rows for the owner-drawn lstFixCandidates. The measure, draw and click handlers
        /// look up rows here by list index, so this list and the list box items must stay in the
        /// same order.
        /// </summary>
        private readonly List<DavListRow> _davListRows = new List<DavListRow>();
        /// <summary>
        /// Remembers which chunk headers are open, keyed by the string FillGroupedDavRows builds.
        /// Entries outlive list refreshes, so a group stays open when the list is rebuilt.
        /// </summary>
        private readonly Dictionary<string, bool> _expandedGroups = new Dictionary<string, bool>();
        private readonly Font _davItemFont = new Font("Tahoma", 10.5f, FontStyle.Regular);
        private readonly Font _davHeaderFont = new Font("Tahoma", 9.5f, FontStyle.Bold);
        /// <summary>
        /// Lists longer than ListGroupThreshold (200) are shown as headers of ListChunkSize (100)
        /// rows each; shorter lists are shown flat.
        /// </summary>
        private const int ListGroupThreshold = 200;
        private const int ListChunkSize = 100;

        private FileSystemWatcher _scanFolderWatcher;
        /// <summary>
        /// Zero means no batch exists yet for this session. EnsureBatchId creates one lazily under
        /// _batchLock, and StartScanningAsync resets it to 0.
        /// </summary>
        private long _currentBatchId = 0;
        private readonly object _batchLock = new object();
        /// <summary>
        /// True when the session reads only from the scan folder. In that mode ImageProcessor
        /// continues past defects, and defect alarms do not stop the loops.
        /// </summary>
        private bool _folderOnlyMode = false;
        /// <summary>
        /// The banner label and its flash timer are created on first use by EnsureDefectBanner and
        /// FlashDefectAlarm.
        /// </summary>
        private Label _lblDefectBanner;
        private Timer _defectFlashTimer;
        private int _defectFlashTicks;

        /// <summary>
        /// These upload-panel controls are built lazily by EnsureUploadLivePanel.
        /// _uploadUiRefreshing guards RefreshUploadLiveUi against re-entry.
        /// </summary>
        private ListView _lvUploadLive;
        private GroupBox _grpUploadLive;
        private SplitContainer _previewUploadSplit;
        private Timer _uploadUiTimer;
        private bool _uploadUiRefreshing;

        public ScanControl()
        {
            InitializeComponent();
            // In the designer, only the generated layout is built; scanner presence, folder
            // watching and config loading are skipped.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

            Padding = new Padding(5, 4, 5, 5);
            splitContainerMain.SplitterWidth = 7;
            splitContainerLeft.RightToLeft = RightToLeft.No;
            splitContainerLeft.SplitterWidth = 5;
            // Loads the config first because ApplyScannerPresence writes the active scanner name
            // into _twainConfig.
            LoadTwainConfig();

            // ScannerPresence is static, so this subscription is removed in ScanControl_Disposed;
            // otherwise the disposed control would keep receiving events.
            ScannerPresence.Changed += ScannerPresence_Changed;
            Disposed += ScanControl_Disposed;
            ApplyScannerPresence();

            Load += (s, e) =>
            {
                ScannerPresence.BindUi(this);
                ApplyScannerPresence();
                // Posting EnsureStarted with BeginInvoke makes it run after the Load handler has
                // returned and the UI has been bound.
                BeginInvoke(new Action(ScannerPresence.EnsureStarted));
            };
            // Re-evaluates the start and stop buttons each time the control becomes visible,
            // because scanner presence and the queued file count can change while it is hidden.
            VisibleChanged += (s, e) =>
            {
                if (Visible && !IsDisposed) UpdateScannerDependentButtons();
            };

            // Creates the scan queue folder if needed, so CountQueuedImages has a folder to count
            // from the start.
            StartScanFolderWatch();
            lblHozeRange.Paint += LblHozeRange_Paint;

            // Replaces the designer's "..." text with a 13-pixel refresh glyph.
            if (btnScannerRefresh != null)
            {
                btnScannerRefresh.Text = "";
                btnScannerRefresh.Image = UiGlyphs.Get(UiGlyphs.Refresh, 13, Color.FromArgb(41, 128, 185));
                btnScannerRefresh.ImageAlign = ContentAlignment.MiddleCenter;
            }

            UpdateExamActionButtons();
            StyleScanActionButtons(false);
        }

        /// <summary>
        /// Tear-down runs in a fixed order: unsubscribe from the static events, stop the upload
        /// timer, signal the TWAIN loop, cancel the three background loops, then release the folder
        /// watcher. It does not wait for the tasks to finish.
        /// </summary>
        private void ScanControl_Disposed(object sender, EventArgs e)
        {
            ScannerPresence.Changed -= ScannerPresence_Changed;
            UploadStatusHub.Changed -= UploadStatusHub_Changed;
            _uploadUiTimer?.Dispose();
            _twainLoopStop = true;   // the TWAIN thread then stops and cleans up its scan service
            _processingCts?.Cancel();
            _uploadCts?.Cancel();
            _reportCts?.Cancel();
            if (_scanFolderWatcher != null)
            {
                _scanFolderWatcher.EnableRaisingEvents = false;
                _scanFolderWatcher.Dispose();
                _scanFolderWatcher = null;
            }
        }

        /// <summary>
        /// Any failure, such as an inaccessible folder, is swallowed, leaving _scanFolderWatcher
        /// null. The watcher then only affects button state and never feeds images to the
        /// processor.
        /// </summary>
        private void StartScanFolderWatch()
        {
            try
            {
                var dir = ScanFolderPath();
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                _scanFolderWatcher = new FileSystemWatcher(dir)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                // Watcher events arrive on a thread-pool thread. They are posted to the UI thread
                // only when a handle exists and the control is not disposed.
                FileSystemEventHandler refresh = (s, e) =>
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(UpdateScannerDependentButtons));
                };
                _scanFolderWatcher.Created += refresh;
                _scanFolderWatcher.Deleted += refresh;
                // Renamed uses RenamedEventHandler, so a lambda adapts it to the shared
                // FileSystemEventHandler.
                _scanFolderWatcher.Renamed += (s, e) => refresh(s, e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Binds the exam combo in one of three ways. With a non-empty list, the first item is
        /// selected, or the free exam when the user is privileged and that exam is present. With an
        /// empty list and a privileged user, a one-item list holding the free exam is bound.
        /// Otherwise the combo is cleared and no exam is selected. Afterwards it resets the
        /// counters and refreshes the dav flag, range label and side list.
        /// </summary>
        public void SetupData(List<MivoBex.Classes.AzmonItem> azmons, MivoBex.Classes.User user)
        {
            if (user != null) _user = user;
            _azmonList = azmons;
            UpdateHozeLabel();
            if (_azmonList != null && _azmonList.Count > 0)
            {
                // Clearing DataSource before assigning it again forces the combo to rebind even
                // when the same list instance is passed twice.
                comboBoxAzmon.DataSource = null;
                comboBoxAzmon.DataSource = _azmonList;
                comboBoxAzmon.DisplayMember = "AzmonName";
                comboBoxAzmon.ValueMember = "AzmonId";
                if (UserPrivileges.IsPrivileged(_user))
                {
                    int freeIdx = _azmonList.FindIndex(a => a.AzmonId == UserPrivileges.FreeExamId);
                    if (freeIdx >= 0) comboBoxAzmon.SelectedIndex = freeIdx;
                }
                // Reads the selection directly, so _currentAzmonId matches the combo whether or
                // not SelectedIndexChanged fired during binding.
                if (comboBoxAzmon.SelectedItem is MivoBex.Classes.AzmonItem sel) _currentAzmonId = sel.AzmonId;
            }
            else if (UserPrivileges.IsPrivileged(_user))
            {
                _azmonList = new System.Collections.Generic.List<MivoBex.Classes.AzmonItem>
                {
                    UserPrivileges.CreateFreeExam()
                };
                comboBoxAzmon.DataSource = null;
                comboBoxAzmon.DataSource = _azmonList;
                comboBoxAzmon.DisplayMember = "AzmonName";
                comboBoxAzmon.ValueMember = "AzmonId";
                comboBoxAzmon.SelectedIndex = 0;
                _currentAzmonId = UserPrivileges.FreeExamId;
            }
            else
            {
                comboBoxAzmon.DataSource = null;
                comboBoxAzmon.Items.Clear();
                _currentAzmonId = 0;
            }
            UpdateExamActionButtons();
            UpdateScannerDependentButtons();
            UpdateStatsLabels("0", "0", "0", "0", "0", "0", "0", "");
            // Choosing index 0 ("shortfall" view) raises CmbFixView_SelectedIndexChanged, which
            // already calls RefreshFixList once before the explicit call below.
            if (cmbFixView.SelectedIndex < 0 && cmbFixView.Items.Count > 0) cmbFixView.SelectedIndex = 0;
            ApplyDavCheckFlag();
            UpdateHozeRangeLabel();
            RefreshFixList();
        }

        /// <summary>
        /// The flag is true only when an exam is chosen, a user exists, and DataManager reports at
        /// least one official dav for that exam and hoze.
        /// </summary>
        private void ApplyDavCheckFlag()
        {
            _checkDav = _currentAzmonId > 0 && _user != null
                        && DataManager.CountOfficialDavs(_currentAzmonId, _user.HozeId) > 0;
        }

        /// <summary>
        /// Uses synchronous Invoke when called off the UI thread, so the label text is set before
        /// the call returns.
        /// </summary>
        private void UpdateHozeLabel()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(UpdateHozeLabel));
                return;
            }

            if (_user != null && _user.HozeId > 0)
            {
                if (!string.IsNullOrEmpty(_user.HozeName))
                    lblHozeInfo.Text = $"حوزه: {_user.HozeName} (کد: {_user.HozeId})";
                else
                    lblHozeInfo.Text = $"کد حوزه: {_user.HozeId}";
            }
            else
            {
                lblHozeInfo.Text = "حوزه: نامشخص";
            }
        }

        private string _hozeRangePaintText = "رنج حوزه: —";

        /// <summary>
        /// Off the UI thread it posts itself and returns at once. It picks one of three texts: a
        /// dash when the exam or hoze is unknown, a "not yet from server" message when the range
        /// count is 0, and otherwise min, max and count in Persian digits.
        /// </summary>
        private void UpdateHozeRangeLabel()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateHozeRangeLabel));
                return;
            }

            if (_currentAzmonId == 0 || _user == null || _user.HozeId == 0)
            {
                _hozeRangePaintText = "رنج حوزه: —";
            }
            else
            {
                HozeRangeInfo info = DataManager.GetHozeRangeInfo(_currentAzmonId, _user.HozeId);
                // A HozeRangeInfo with Count 0 is treated as no data received yet, even if Min and
                // Max hold values.
                if (info.Count == 0)
                    _hozeRangePaintText = "رنج حوزه: هنوز از سرور نیامده";
                else
                    _hozeRangePaintText = "رنج حوزه:    " + DataManager.ToPersianDigits(info.Min)
                                          + "   تا     " + DataManager.ToPersianDigits(info.Max)
                                          + "     |     " + DataManager.ToPersianDigits(info.Count) + "    نفر";
            }

            // متن خود برچسب خالی می‌ماند؛ رویداد Paint آن را می‌کشد.
            lblHozeRange.Text = "";
            // Label text stays empty; LblHozeRange_Paint draws _hozeRangePaintText itself so
            // numbers and words can have different colours.
            lblHozeRange.Invalidate();
        }

        /// <summary>
        /// Splits the stored text into runs of digits and non-digits and draws them from the right
        /// edge leftwards. Digit runs use a fixed blue and other runs use the label's ForeColor.
        /// For example, "AB 12" gives runs "AB " and "12": "AB " is drawn flush at the right, and
        /// "12" is drawn just to its left.
        /// </summary>
        private void LblHozeRange_Paint(object sender, PaintEventArgs e)
        {
            string text = _hozeRangePaintText ?? "";
            if (text.Length == 0) return;

            System.Drawing.Rectangle area = lblHozeRange.ClientRectangle;
            Font font = lblHozeRange.Font;
            Color textColor = lblHozeRange.ForeColor;
            Color numberColor = Color.FromArgb(25, 118, 210);
            const TextFormatFlags flags =
                TextFormatFlags.NoPadding | TextFormatFlags.RightToLeft |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

            // هر دسته (عدد/غیرعدد) جداگانه و از راست به چپ کشیده می‌شود.
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // Drawing starts 6 pixels inside the right edge. Each run's measured width is
            // subtracted from x before it is drawn, so runs sit side by side without overlapping.
            int x = area.Right - 6;
            int i = 0;
            while (i < text.Length)
            {
                bool numeric = IsRangeDigit(text[i]);
                int j = i + 1;
                while (j < text.Length && IsRangeDigit(text[j]) == numeric) j++;
                string chunk = text.Substring(i, j - i);
                Size size = TextRenderer.MeasureText(e.Graphics, chunk, font, Size.Empty, flags);
                x -= size.Width;
                // The draw rectangle is 4 pixels wider than the measured run, leaving slack so the
                // last glyph isn't clipped.
                TextRenderer.DrawText(e.Graphics, chunk, font,
                    new System.Drawing.Rectangle(x, area.Y, size.Width + 4, area.Height),
                    numeric ? numberColor : textColor, flags);
                i = j;
            }
        }

        /// <summary>
        /// Counts char.IsDigit characters and the Extended Arabic-Indic digits U+06F0 to U+06F9 as
        /// digits. These are the digits DataManager.ToPersianDigits puts into the range text.
        /// </summary>
        private static bool IsRangeDigit(char c) => char.IsDigit(c) || (c >= '۰' && c <= '۹');

        /// <summary>
        /// A real selection updates the exam id, the dav flag, the range label and the side list. A
        /// null selection only zeroes the id and then re-evaluates the buttons.
        /// </summary>
        private void ComboBoxAzmon_SelectedIndexChanged(object sender, EventArgs e)
        {
            var selectedAzmon = comboBoxAzmon.SelectedItem as MivoBex.Classes.AzmonItem;
            if (selectedAzmon != null)
            {
                _currentAzmonId = selectedAzmon.AzmonId;
                ApplyDavCheckFlag();
                UpdateHozeRangeLabel();
                RefreshFixList();
            }
            else _currentAzmonId = 0;
            UpdateScannerDependentButtons();
        }

        private void LoadTwainConfig()
        {
            _twainConfig = ConfigService.Load();
            if (_twainConfig == null) _twainConfig = new ScanConfig();
        }

        /// <summary>
        /// Presence changes can be raised from a worker thread. The handler re-posts itself to the
        /// UI thread and ignores events that arrive after disposal.
        /// </summary>
        private void ScannerPresence_Changed(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => ScannerPresence_Changed(sender, e))); return; }
            ApplyScannerPresence();
        }

        /// <summary>
        /// Rebuilds lstScanners from ScannerPresence.AvailableNames and selects the active scanner.
        /// When the list is empty and a scanner is active, the active name is added as the only
        /// entry. When the active name is missing from a non-empty list, nothing is selected. It
        /// then sets the status label from ScannerPresence.State and re-evaluates the buttons.
        /// </summary>
        private void ApplyScannerPresence()
        {
            _activeScanner = ScannerPresence.ActiveName;
            if (_twainConfig != null && !string.IsNullOrEmpty(_activeScanner))
                _twainConfig.ScannerName = _activeScanner;

            lstScanners.Items.Clear();
            var names = ScannerPresence.AvailableNames;
            if (names != null)
                foreach (string n in names) lstScanners.Items.Add(n);
            if (!string.IsNullOrEmpty(_activeScanner))
            {
                int idx = lstScanners.Items.IndexOf(_activeScanner);
                if (idx < 0 && lstScanners.Items.Count == 0) { lstScanners.Items.Add(_activeScanner); idx = 0; }
                if (idx >= 0) lstScanners.SelectedIndex = idx;
            }
            else if (lstScanners.Items.Count > 0) lstScanners.SelectedIndex = 0;

            switch (ScannerPresence.State)
            {
                case ScannerPresenceState.Checking:
                    SetScannerChecking();
                    break;
                case ScannerPresenceState.Connected:
                    SetScannerStatus(true, _activeScanner);
                    break;
                // Every state other than Checking and Connected is shown as disconnected. The
                // retry banner replaces the status label only when no scanner names are listed.
                default:
                    SetScannerStatus(false, null);
                    if (lstScanners.Items.Count == 0) ShowScannerRetryPrompt();
                    break;
            }
            UpdateScannerDependentButtons();
        }

        private string ScanFolderPath()
        {
            return PathManager.GetScanQueueDir();
        }

        private bool HasDefinedExam()
        {
            return UserPrivileges.IsValidExamId(_currentAzmonId) && _azmonList != null && _azmonList.Count > 0;
        }

        /// <summary>
        /// Returns the session's batch id, creating it with DataManager.CreateScanBatch on first
        /// use. The lock matters because ImageProcessor calls this through its EnsureBatchId
        /// delegate from the processing task. For example, two sheets arriving together still share
        /// one batch instead of creating two.
        /// </summary>
        private long EnsureBatchId()
        {
            lock (_batchLock)
            {
                if (_currentBatchId > 0) return _currentBatchId;
                _currentBatchId = DataManager.CreateScanBatch(_currentAzmonId, _user != null ? _user.UserId : 0,
                    "قرائت " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                AddLog("📦 بچ قرائت ساخته شد: #" + _currentBatchId);
                return _currentBatchId;
            }
        }

        /// <summary>
        /// Posts itself to the UI thread when needed. It logs the message and writes it in red on
        /// the scanner status label, which hides the normal connected or disconnected text until
        /// another status update.
        /// </summary>
        private void ShowFolderModeAlarm(string message)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => ShowFolderModeAlarm(message))); return; }
            AddLog("⚠️ " + message);
            if (lblScanner != null)
            {
                lblScanner.ForeColor = Color.FromArgb(192, 57, 43);
                lblScanner.Text = "⚠️ " + message;
            }
        }

        /// <summary>
        /// Creates the banner only once. It is docked to the top of this control and brought to the
        /// front so it covers the upper edge of the layout.
        /// </summary>
        private void EnsureDefectBanner()
        {
            if (_lblDefectBanner != null) return;
            _lblDefectBanner = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Visible = false,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(192, 57, 43),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(8, 0, 8, 0)
            };
            Controls.Add(_lblDefectBanner);
            _lblDefectBanner.BringToFront();
        }

        /// <summary>
        /// Shows the banner and flashes it between red and orange every 350 ms. The timer stops
        /// after 12 ticks, about 4.2 seconds, on an even tick, so the banner ends red. A new alarm
        /// during a flash resets the tick count and restarts the sequence.
        /// </summary>
        private void FlashDefectAlarm(string title, string detail)
        {
            EnsureDefectBanner();
            if (_lblDefectBanner == null) return;
            _lblDefectBanner.Text = "⚠️ " + title + (string.IsNullOrWhiteSpace(detail) ? "" : " — " + detail)
                                    + "  |  در «پاسخنامه نخوانده» قابل حذف/بررسی است";
            _lblDefectBanner.Visible = true;
            _lblDefectBanner.BackColor = Color.FromArgb(192, 57, 43);

            if (_defectFlashTimer == null)
            {
                _defectFlashTimer = new Timer { Interval = 350 };
                _defectFlashTimer.Tick += (s, e) =>
                {
                    _defectFlashTicks++;
                    if (_lblDefectBanner != null)
                        _lblDefectBanner.BackColor = (_defectFlashTicks % 2 == 0)
                            ? Color.FromArgb(192, 57, 43) : Color.FromArgb(230, 126, 34);
                    if (_defectFlashTicks >= 12) _defectFlashTimer.Stop();
                };
            }
            _defectFlashTicks = 0;
            _defectFlashTimer.Stop();
            _defectFlashTimer.Start();
        }

        /// <summary>
        /// Shows the start and stop buttons only when an exam is defined. The out-of-range checkbox
        /// moves to sit beside them, or up to the left edge when they are hidden.
        /// </summary>
        private void UpdateExamActionButtons()
        {
            bool hasExam = HasDefinedExam();
            if (btnStartScan != null) btnStartScan.Visible = hasExam;
            if (btnStopScan != null) btnStopScan.Visible = hasExam;
            if (chkAllowOutOfRange != null)
                chkAllowOutOfRange.Location = hasExam ? new Point(308, 55) : new Point(7, 44);
        }

        /// <summary>
        /// Restyles the start button as a toggle: while scanning it shows a stop glyph, red
        /// background and stop text; otherwise a play glyph, the theme's success colour and start
        /// text. BtnStartScan_Click uses _isScanning to pick the action.
        /// </summary>
        private void StyleScanActionButtons(bool scanning)
        {
            if (btnStartScan != null)
            {
                btnStartScan.Image = UiGlyphs.Get(scanning ? UiGlyphs.Stop : UiGlyphs.Play, 22, Color.White);
                btnStartScan.ImageAlign = ContentAlignment.MiddleRight;
                btnStartScan.TextAlign = ContentAlignment.MiddleLeft;
                btnStartScan.TextImageRelation = TextImageRelation.ImageBeforeText;
                btnStartScan.Padding = new Padding(10, 0, 12, 0);
                btnStartScan.Text = scanning ? "توقف اسکن" : "شروع قرائت";
                btnStartScan.BackColor = scanning ? Color.FromArgb(220, 53, 69) : ThemeManager.SuccessColor;
                btnStartScan.ForeColor = Color.White;
            }
            if (btnStopScan != null)
            {
                btnStopScan.Image = UiGlyphs.Get(UiGlyphs.Stop, 20, Color.White);
                btnStopScan.ImageAlign = ContentAlignment.MiddleRight;
                btnStopScan.TextAlign = ContentAlignment.MiddleLeft;
                btnStopScan.TextImageRelation = TextImageRelation.ImageBeforeText;
                btnStopScan.Padding = new Padding(8, 0, 10, 0);
                btnStopScan.Text = "توقف";
            }
        }

        /// <summary>
        /// Outside a session, the start button is enabled when an exam is defined and at least one
        /// of these holds: the scanner is connected, images are queued, or the user is privileged.
        /// For example, no scanner with 3 queued files gives canStart true. A privileged user with
        /// neither can press start, but StartScanningAsync then shows the "no scanner and empty
        /// folder" alert.
        /// </summary>
        private void UpdateScannerDependentButtons()
        {
            UpdateExamActionButtons();
            // During a session this returns early, so the running-session button states set by
            // StartScanningAsync are not overwritten by presence or folder events.
            if (_isScanning || _isScanningPaused) return;

            bool connected = ScannerPresence.IsConnected;
            int queuedNow = CountQueuedImages(ScanFolderPath());
            bool privileged = UserPrivileges.IsPrivileged(_user);
            bool canStart = HasDefinedExam() && (connected || queuedNow > 0 || privileged);

            if (btnStartScan != null)
            {
                // Visibility is widened to include privileged users, overriding the value
                // UpdateExamActionButtons set just above.
                btnStartScan.Visible = HasDefinedExam() || privileged;
                btnStartScan.Enabled = canStart;
            }

            if (btnStopScan != null) btnStopScan.Enabled = false;
            if (btnTwainSettings != null) btnTwainSettings.Enabled = connected;
            if (btnTestScanner != null) btnTestScanner.Enabled = connected;
        }

        /// <summary>
        /// Presence rechecks are refused while a session runs, leaving the TWAIN device
        /// undisturbed; otherwise the UI is rebound and a recheck is requested.
        /// </summary>
        private void RequestScannerRecheck()
        {
            if (_isScanning || _isScanningPaused)
            {
                AddLog("در حین قرائت اتصال اسکنر بررسی نمی‌شود.");
                return;
            }
            ScannerPresence.BindUi(this);
            ScannerPresence.Recheck();
        }

        private void BtnScannerRefresh_Click(object sender, EventArgs e)
        {
            RequestScannerRecheck();
        }

        private void BtnRetryScanner_Click(object sender, EventArgs e)
        {
            RequestScannerRecheck();
        }

        private void HideScannerRetryPrompt()
        {
            if (btnRetryScanner != null) btnRetryScanner.Visible = false;
            if (lblScanner != null)
            {
                lblScanner.Visible = true;
            }
            if (btnScannerRefresh != null) btnScannerRefresh.Visible = true;
        }

        private void ShowScannerRetryPrompt()
        {
            if (lblScanner != null) lblScanner.Visible = false;
            if (btnScannerRefresh != null)
            {
                btnScannerRefresh.Visible = false;
                btnScannerRefresh.Enabled = true;
            }
            if (btnRetryScanner != null && !btnRetryScanner.Visible)
            {
                btnRetryScanner.Visible = true;
                btnRetryScanner.Enabled = true;
            }
        }

        private void SetScannerChecking()
        {
            HideScannerRetryPrompt();
            lblScanner.ForeColor = Color.FromArgb(230, 126, 34);
            lblScanner.Text = "در حال یافتن اسکنر متصل...";
            if (btnScannerRefresh != null) btnScannerRefresh.Enabled = false;
            lblScanner.Refresh();
        }

        private void SetScannerStatus(bool connected, string name)
        {
            if (connected)
            {
                HideScannerRetryPrompt();
                lblScanner.ForeColor = Color.FromArgb(39, 174, 96);
                lblScanner.Text = "✔ اسکنر متصل است: " + name;
            }
            else
            {
                HideScannerRetryPrompt();
                lblScanner.ForeColor = Color.Red;
                lblScanner.Text = "✖ اسکنر متصل نیست";
            }
            if (btnScannerRefresh != null) btnScannerRefresh.Enabled = true;
            lblScanner.Refresh();
        }

        /// <summary>
        /// Runs the connection test synchronously on the UI thread with a temporary ScanService
        /// that is disposed at once. It does nothing when no scanner is selected in the hidden
        /// list.
        /// </summary>
        private void BtnTestScanner_Click(object sender, EventArgs e)
        {
            if (lstScanners.SelectedItem == null) return;
            string scannerName = lstScanners.SelectedItem.ToString();

            using (ScanService tempService = new ScanService())
            {
                if (tempService.TestConnection(scannerName))
                    AddLog("✅ ارتباط با اسکنر با موفقیت برقرار شد!");
                else
                    AddLog("❌ اتصال به اسکنر ناموفق بود!");
            }
        }

        /// <summary>
        /// The config is reloaded after the modal dialog closes, picking up any settings it saved.
        /// </summary>
        private void BtnTwainSettings_Click(object sender, EventArgs e)
        {
            using (var settingsForm = new TwainSettingsForm()) settingsForm.ShowDialog();
            LoadTwainConfig();
        }

        /// <summary>
        /// Maps the presence dialog's result: OK and Yes each set a status code and allow the
        /// start; any other result cancels the start.
        /// </summary>
        private bool PromptVaziyat()
        {
            using (PresencePromptDialog dlg = new PresencePromptDialog())
            {
                DialogResult dr = dlg.ShowDialog();
                if (dr == DialogResult.OK) { _vaz = "Hazer"; _vazPas = 1; return true; }
                if (dr == DialogResult.Yes) { _vaz = "Gayeb"; _vazPas = 2; return true; }
                return false;
            }
        }

        /// <summary>
        /// One button both starts and stops, depending on _isScanning. Exceptions are not caught
        /// here, in an async void handler; StartScanningAsync catches start-up failures itself.
        /// </summary>
        private async void BtnStartScan_Click(object sender, EventArgs e)
        {
            if (_isScanning) await StopScanningAsync();
            else await StartScanningAsync();
        }

        private async void BtnStopScan_Click(object sender, EventArgs e)
        {
            if (_isScanning || _isScanningPaused) await StopScanningAsync();
        }

        /// <summary>
        /// Steps run in a fixed order. The presence prompt and exam check come first, then the
        /// config is saved with the folder path. Next it decides between scanner and folder-only
        /// mode and resets the counters and panels. After locking the controls and wiring
        /// ImageProcessor, it starts the three loops and only then starts TWAIN. Starting the loops
        /// before TWAIN means files already queued begin processing while the device is brought up.
        /// </summary>
        private async Task StartScanningAsync()
        {
            // The presence prompt comes before the exam check, so the user answers it even when no
            // exam is selected.
            if (!PromptVaziyat()) return;

            _scanDirectory = ScanFolderPath();
            if (!Directory.Exists(_scanDirectory)) Directory.CreateDirectory(_scanDirectory);

            if (!UserPrivileges.IsValidExamId(_currentAzmonId))
            {
                await AlertDialog.ShowAsync("لطفاً یک آزمون را انتخاب کنید");
                return;
            }

            LoadTwainConfig();

            // A new session always starts without a batch; EnsureBatchId creates one when the
            // processor first asks.
            _currentBatchId = 0;

            AddLog("========== شروع فرآیند سیستم ==========");
            AddLog($"👤 کاربر: ID={_user.UserId} | حوزه: {_user.HozeName} ({_user.HozeId})");
            AddLog("📋 آزمون: " + comboBoxAzmon.Text);

            // OutputPath is set to the queue folder and saved. Both the TWAIN thread and
            // RunImageProcessing read _twainConfig.OutputPath, so the scanner writes to the same
            // folder that is processed.
            _twainConfig.OutputPath = _scanDirectory;
            ConfigService.Save(_twainConfig);

            int queuedAtStart = CountQueuedImages(_scanDirectory);
            var presence = ScannerPresence.IsConnected;
            // When nothing is usable yet, waits while ScannerPresence is busy, up to 40 × 100 ms =
            // 4 s, then reads presence and the queue again. A check that is still running
            // therefore isn't mistaken for a missing scanner.
            if (!presence && queuedAtStart == 0)
            {
                for (int w = 0; w < 40 && ScannerPresence.IsBusy; w++)
                    await Task.Delay(100);
                presence = ScannerPresence.IsConnected;
                queuedAtStart = CountQueuedImages(_scanDirectory);
            }

            bool scannerOk = false;
            if (presence)
            {
                try { scannerOk = EnsureValidScanner(); }
                catch (Exception ex) { AddLog("بررسی اسکنر ناموفق: " + ex.Message); }
            }

            // Decision: no scanner and no files aborts. No scanner with files runs folder-only.
            // Scanner with files logs that the queued images are read first. Scanner with no files
            // just scans.
            if (!scannerOk && queuedAtStart == 0)
            {
                await AlertDialog.ShowAsync("اسکنر متصل نیست و پوشه SCAN هم خالی است.");
                return;
            }

            if (!scannerOk)
            {
                AddLog("اسکنر متصل نیست — قرائت از پوشه SCAN (" + queuedAtStart + " تصویر)");
                ShowFolderModeAlarm("اسکنر وصل نیست — قرائت از پوشه ادامه دارد. برگه‌های کج/خط‌دار آلارم می‌گیرند ولی صف متوقف نمی‌شود.");
            }
            else if (queuedAtStart > 0)
                AddLog("اسکنر متصل است. ابتدا " + queuedAtStart + " تصویر موجود در SCAN قرائت می‌شود.");

            // Counters and the upload hub are reset before the loops start, so the new session's
            // statistics start from zero.
            SessionScanStats.Reset();
            UploadStatusHub.Reset();
            UpdateStatsLabels("0", "0", "0", "0", "0", "0", "0", "");
            EnsureBarcodeSettingsLabel();
            RefreshBarcodeSettingsLabel();
            EnsureUploadLivePanel();
            RefreshUploadLiveUi();

            // Out-of-range allowance is fixed at start: 20 sheets when the checkbox is ticked,
            // otherwise 0.
            _outOfRangeLimit = (chkAllowOutOfRange != null && chkAllowOutOfRange.Checked) ? 20 : 0;
            ScannerPresence.ScanInProgress = true;
            _folderOnlyMode = !scannerOk;

            if (scannerOk)
            {
                // Only the logged summary uses the profiled settings; StartTwainOnStaAsync passes
                // _twainConfig to StartScan.
                ScanConfig profiled = ScannerCatalog.ApplyProfile(_twainConfig, _activeScanner);
                AddLog("پروفایل: " + ScannerCatalog.DescribeFamily(_activeScanner)
                       + " | اسکنر=" + (_activeScanner ?? "-"));
                AddLog($"⚙️ تنظیمات اعمالی: DPI={profiled.Resolution} | رنگ={profiled.ColorMode} | ADF={profiled.UseADF} | Duplex={profiled.Duplex} | Document={profiled.DocumentScanMode} | بدون اصلاح روشنایی/کنتراست نرم‌افزاری");
            }

            StyleScanActionButtons(true);

            btnStopScan.Enabled = true;
            comboBoxAzmon.Enabled = false;
            if (chkAllowOutOfRange != null) chkAllowOutOfRange.Enabled = false;
            PathManager.EnsureAzmonDirectories(_currentAzmonId);

            _processingCts = new CancellationTokenSource();
            _uploadCts = new CancellationTokenSource();
            _reportCts = new CancellationTokenSource();

            _imageProcessor = new ImageProcessor();
            // In folder-only mode the processor continues past defective sheets; otherwise a
            // halting defect can stop the session through OnScanDefectDetected.
            _imageProcessor.ContinueOnDefect = _folderOnlyMode;
            _imageProcessor.CurrentBatchId = 0;
            _imageProcessor.EnsureBatchId = EnsureBatchId;
            _imageProcessor.OnScanDefectDetected += OnScanDefectDetected;
            _imageProcessor.OnDuplicateDavDetected += OnDuplicateDavDetected;
            _imageProcessor.OnSheetProcessed += OnSheetProcessed;
            _imageProcessor.ProgressLog = AddLog;

            try
            {
                // Each loop runs on the thread pool with its own token. _processingCts.Token is
                // read inside the lambda, so it uses the source created just above for this
                // session.
                _processingTask = Task.Run(() => RunImageProcessing(_processingCts.Token));
                _uploadTask = Task.Run(() => RunServerUpload(_uploadCts.Token));
                _reportTask = Task.Run(() => RunReportGeneration(_reportCts.Token));

                AddLog("📂 پوشه پردازش: " + (_twainConfig.OutputPath ?? _scanDirectory));

                if (scannerOk)
                {
                    // One retry after 600 ms. If both attempts fail, the session stops when the
                    // folder was empty. Otherwise it switches to folder-only mode and tells the
                    // processor to continue past defects.
                    bool twainStarted = await StartTwainOnStaAsync();
                    if (!twainStarted)
                    {
                        AddLog("تلاش مجدد اتصال به اسکنر...");
                        await Task.Delay(600);
                        twainStarted = await StartTwainOnStaAsync();
                    }

                    if (!twainStarted)
                    {
                        if (queuedAtStart == 0)
                        {
                            AddLog("❌ اعمال تنظیمات یا اتصال به اسکنر ناموفق بود.");
                            await StopScanningAsync();
                            await AlertDialog.ShowAsync("اتصال به اسکنر ناموفق بود. تنظیمات TWAIN را بررسی کنید.");
                            return;
                        }
                        AddLog("اسکنر راه نیفتاد؛ فقط فایل‌های موجود در SCAN قرائت می‌شوند.");
                        _folderOnlyMode = true;
                        if (_imageProcessor != null) _imageProcessor.ContinueOnDefect = true;
                        ShowFolderModeAlarm("اسکنر راه نیفتاد — قرائت از پوشه ادامه دارد.");
                    }
                    else
                    {
                        AddLog("✅ تنظیمات روی اسکنر اعمال شد و دریافت تصویر شروع شد");
                    }
                }

                // Reached only after every start step succeeded or fell back. Until this line,
                // UpdateScannerDependentButtons still treats the control as idle.
                _isScanning = true;
                ScannerPresence.ScanInProgress = true;
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در شروع اسکن", ex);
                AddLog("❌ خطا در شروع اسکن: " + ex.Message);
                await StopScanningAsync();
            }
        }

        /// <summary>
        /// Signals the TWAIN loop, stops the device, and cancels all three loops. It then waits for
        /// the loops but gives up after 3 seconds, and resets the UI either way. A loop still
        /// running after the timeout keeps going in the background.
        /// </summary>
        private async Task StopScanningAsync()
        {
            _twainLoopStop = true;
            try { _twainScanService?.StopScan(); }
            catch (Exception ex) { _logger.Error("خطا در توقف اسکنر", ex); }

            _processingCts?.Cancel();
            _uploadCts?.Cancel();
            _reportCts?.Cancel();

            try
            {
                var pending = new List<Task>();
                if (_processingTask != null) pending.Add(_processingTask);
                if (_uploadTask != null) pending.Add(_uploadTask);
                if (_reportTask != null) pending.Add(_reportTask);
                await Task.WhenAny(Task.WhenAll(pending.ToArray()), Task.Delay(3000));
            }
            catch (Exception ex) { _logger.Warning("تأخیر در توقف حلقه‌های پس‌زمینه: " + ex.Message); }

            ResetScanUi("اسکن متوقف شد");
        }

        /// <summary>
        /// Runs on the UI thread with a synchronous Invoke when needed. It clears both session
        /// flags and ScanInProgress, restores the idle button style, and unlocks the exam and
        /// out-of-range controls.
        /// </summary>
        private void ResetScanUi(string logMessage)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => ResetScanUi(logMessage)));
                return;
            }

            _isScanning = false;
            _isScanningPaused = false;
            ScannerPresence.ScanInProgress = false;

            StyleScanActionButtons(false);
            btnStopScan.Enabled = false;
            comboBoxAzmon.Enabled = true;
            if (chkAllowOutOfRange != null) chkAllowOutOfRange.Enabled = true;

            if (!string.IsNullOrEmpty(logMessage)) AddLog(logMessage);
            UpdateScannerDependentButtons();
        }

        /// <summary>
        /// Counts only files directly in the folder, not subfolders, whose extension matches one of
        /// six image types case-insensitively. A missing or empty path gives 0.
        /// </summary>
        private static int CountQueuedImages(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
            int c = 0;
            foreach (var f in Directory.GetFiles(dir))
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".tif" || ext == ".tiff") c++;
            }
            return c;
        }

        /// <summary>
        /// Prefers ScannerPresence.ActiveName and falls back to the hidden list's selection. It
        /// returns false only when both are empty, and otherwise records the name in _twainConfig.
        /// </summary>
        private bool EnsureValidScanner()
        {
            _activeScanner = ScannerPresence.ActiveName;
            if (string.IsNullOrEmpty(_activeScanner) && lstScanners.SelectedItem != null)
                _activeScanner = lstScanners.SelectedItem.ToString();
            if (string.IsNullOrEmpty(_activeScanner)) return false;
            _twainConfig.ScannerName = _activeScanner;
            return true;
        }

        /// <summary>
        /// Forwards the session settings to ImageProcessor.ProcessImagesAsync. Cancellation is
        /// logged as info and other exceptions are logged, so the task never completes faulted.
        /// </summary>
        private async Task RunImageProcessing(CancellationToken cancellationToken)
        {
            try
            {
                await _imageProcessor.ProcessImagesAsync(
                    _user.UserId,
                    _currentAzmonId,
                    _twainConfig?.OutputPath ?? _scanDirectory,
                    _checkDav,
                    _vazPas,
                    _user.HozeId,
                    cancellationToken,
                    _outOfRangeLimit);
            }
            catch (OperationCanceledException)
            {
                _logger.Info("پردازش تصاویر لغو شد");
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در حلقه پردازش تصاویر", ex);
            }
        }

        /// <summary>
        /// Repeats until cancelled. Each pass sends one pending batch through DataManager, purges
        /// old "sent" entries, and posts a UI refresh. It then waits 700 ms if work was done, 1800
        /// ms if idle, or 2500 ms if any item failed.
        /// </summary>
        private async Task RunServerUpload(CancellationToken cancellationToken)
        {
            try
            {
                UploadStatusHub.Reset();
                EnsureUploadLivePanel();
                while (!cancellationToken.IsCancellationRequested)
                {
                    DataManager.UploadBatchOutcome outcome = null;
                    try
                    {
                        // Cancellation is rethrown so the outer handler ends the loop; any other
                        // batch error is logged and the loop continues.
                        outcome = await DataManager.SendPendingBatchOnceAsync(_currentAzmonId, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception batchEx)
                    {
                        _logger.Error("خطا در بچ ارسال: " + batchEx.Message, batchEx);
                        AddLog("⚠️ ارسال: " + batchEx.Message);
                    }

                    UploadStatusHub.PurgeOldSent(TimeSpan.FromSeconds(UploadSentKeepSeconds));

                    if (IsHandleCreated && !IsDisposed)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            SyncStatsFromDatabase();
                            RefreshSessionStatsUi();
                            RefreshUploadLiveUi();
                            int pending = 0;
                            try { pending = DataManager.CountPendingUpload(_currentAzmonId); } catch { }
                            if (_grpUploadLive != null)
                                _grpUploadLive.Text = pending > 0 ? ("ارسال (" + pending + ")") : "ارسال لحظه‌ای";
                        }));
                    }

                    // The failure check runs second and overrides the delay. For example, a pass
                    // that sent items but had 1 failure waits 2500 ms, not 700.
                    int delayMs = (outcome != null && outcome.HadWork) ? 700 : 1800;
                    if (outcome != null && outcome.Failed > 0) delayMs = 2500;
                    await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger.Error("خطا در حلقه ارسال به سرور", ex); }
        }

        #region Live Upload Panel (ارسال لحظه‌ای)

        /// <summary>
        /// Sent entries stay visible in the live list for 10 seconds before PurgeOldSent drops
        /// them.
        /// </summary>
        private const int UploadSentKeepSeconds = 10;

        /// <summary>
        /// Safe to call from any thread and more than once. The first call builds the group box,
        /// list view and 800 ms refresh timer; later calls only make the panel visible and place it
        /// again.
        /// </summary>
        private void EnsureUploadLivePanel()
        {
            if (InvokeRequired) { BeginInvoke(new Action(EnsureUploadLivePanel)); return; }
            if (_grpUploadLive != null)
            {
                _grpUploadLive.Visible = true;
                PlaceUploadLiveBesidePreview();
                return;
            }

            _grpUploadLive = new GroupBox
            {
                Name = "grpUploadLive",
                Text = "ارسال لحظه‌ای",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml("#0f172a"),
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(6, 8, 6, 6),
                RightToLeft = RightToLeft.Yes
            };

            _lvUploadLive = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 41, 59),
                Scrollable = true
            };
            _lvUploadLive.Columns.Add("●", 36);     // وضعیت (نماد)
            _lvUploadLive.Columns.Add("داوطلب", 95);
            _lvUploadLive.Columns.Add("وضعیت", 85);

            _grpUploadLive.Controls.Add(_lvUploadLive);
            PlaceUploadLiveBesidePreview();

            // Unsubscribing before subscribing keeps a single handler even when this path runs
            // again.
            UploadStatusHub.Changed -= UploadStatusHub_Changed;
            UploadStatusHub.Changed += UploadStatusHub_Changed;

            if (_uploadUiTimer == null)
            {
                _uploadUiTimer = new Timer { Interval = 800 };
                _uploadUiTimer.Tick += (s, e) =>
                {
                    UploadStatusHub.PurgeOldSent(TimeSpan.FromSeconds(UploadSentKeepSeconds));
                    RefreshUploadLiveUi();
                };
            }
            _uploadUiTimer.Start();
        }

        /// <summary>
        /// کنار پیش‌نمایش: بالا لیست «ارسال لحظه‌ای»، زیر آن پیش‌نمایش.
        /// </summary>
        private void PlaceUploadLiveBesidePreview()
        {
            if (_grpUploadLive == null || splitContainerMain == null || grpPreview == null) return;

            // On first use, empties splitContainerMain.Panel1 and fills it with a horizontal
            // split: the upload list on top and the preview below.
            if (_previewUploadSplit == null)
            {
                splitContainerMain.Panel1.Controls.Clear();
                _previewUploadSplit = new SplitContainer
                {
                    Dock = DockStyle.Fill,
                    Orientation = Orientation.Horizontal,
                    FixedPanel = FixedPanel.Panel1,
                    SplitterWidth = 4,
                    Panel1MinSize = 0,
                    Panel2MinSize = 0,
                    BackColor = Color.FromArgb(226, 232, 240)
                };
                splitContainerMain.Panel1.Controls.Add(_previewUploadSplit);
                _previewUploadSplit.Panel1.Padding = new Padding(2);
                _previewUploadSplit.Panel2.Padding = new Padding(2);

                // Splitter distance can only be applied once the split has a real size. It is
                // therefore recalculated on handle creation, resize and layout, not just once
                // here.
                void SafeSetDistance(object s, EventArgs e)
                {
                    ApplyUploadSplitterDistance();
                }

                _previewUploadSplit.HandleCreated += SafeSetDistance;
                _previewUploadSplit.SizeChanged += SafeSetDistance;
                _previewUploadSplit.Layout += SafeSetDistance;
            }

            // Re-parenting is skipped when a control is already in its panel, so repeated calls
            // don't remove and re-add it.
            if (_grpUploadLive.Parent != _previewUploadSplit.Panel1)
            {
                _grpUploadLive.Parent?.Controls.Remove(_grpUploadLive);
                _grpUploadLive.Dock = DockStyle.Fill;
                _previewUploadSplit.Panel1.Controls.Add(_grpUploadLive);
            }

            if (grpPreview.Parent != _previewUploadSplit.Panel2)
            {
                grpPreview.Parent?.Controls.Remove(grpPreview);
                grpPreview.Dock = DockStyle.Fill;
                _previewUploadSplit.Panel2.Controls.Add(grpPreview);
            }

            ApplyUploadSplitterDistance();
        }

        /// <summary>
        /// Sizes the upload pane at about 240 px while leaving room for the preview. At height 500
        /// with a 4 px splitter, the upper limit is 500−4−120 = 376, and the target is 240. At
        /// height 250, 126 is below 160, so the minimum becomes max(80, 83) = 83 and the limit
        /// becomes 250−4−62 = 184, giving a target of 184.
        /// </summary>
        private void ApplyUploadSplitterDistance()
        {
            if (_previewUploadSplit == null || _previewUploadSplit.IsDisposed) return;
            try
            {
                int h = _previewUploadSplit.ClientSize.Height;
                // Below 80 px the split is left alone; heights this small occur while the form is
                // still being laid out.
                if (h < 80) return;
                int splitterW = _previewUploadSplit.SplitterWidth;
                int minUpload = 160;
                int minPreview = 120;
                int maxForUpload = h - splitterW - minPreview;
                if (maxForUpload < minUpload)
                {
                    minUpload = Math.Max(80, h / 3);
                    maxForUpload = h - splitterW - Math.Max(60, h / 4);
                }
                if (maxForUpload < 1) return;

                int target = Math.Min(240, maxForUpload);
                target = Math.Max(minUpload, target);
                target = Math.Min(target, maxForUpload);

                // Changes of 8 px or less are ignored. Setting SplitterDistance raises layout
                // again, and the tolerance keeps those events from re-applying nearly the same
                // value.
                if (Math.Abs(_previewUploadSplit.SplitterDistance - target) > 8)
                    _previewUploadSplit.SplitterDistance = target;
            }
            catch { }
        }

        /// <summary>
        /// UploadStatusHub can raise Changed from the upload task, so the refresh is posted to the
        /// UI thread.
        /// </summary>
        private void UploadStatusHub_Changed()
        {
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(RefreshUploadLiveUi));
        }

        /// <summary>
        /// Updates the live list in place from a snapshot, matching rows by ResultId stored in Tag.
        /// Existing rows get their symbol, number, text and colour updated. New rows are inserted
        /// at the snapshot position reached so far. Rows whose id is no longer in the snapshot are
        /// removed from the bottom up.
        /// </summary>
        private void RefreshUploadLiveUi()
        {
            if (_lvUploadLive == null || _lvUploadLive.IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(RefreshUploadLiveUi)); return; }
            // The flag prevents a nested refresh, for example from the timer, while one is already
            // running on the UI thread.
            if (_uploadUiRefreshing) return;
            _uploadUiRefreshing = true;
            try
            {
            var snapshot = UploadStatusHub.Snapshot(50);
            var map = new Dictionary<int, ListViewItem>();
            foreach (ListViewItem it in _lvUploadLive.Items)
            {
                var tag = it.Tag as int?;
                if (tag.HasValue) map[tag.Value] = it;
            }
            var present = new HashSet<int>();
            int insertPos = 0;

            _lvUploadLive.BeginUpdate();
            try
            {
                // به‌روزرسانی بدون پاک‌کردن لیست (چشمک نمی‌زند)
                foreach (var it in snapshot)
                {
                    present.Add(it.ResultId);
                    string stateTxt;
                    string stateSymbol;
                    Color stateClr;
                    switch (it.State)
                    {
                        case UploadLiveState.Sending:
                            stateSymbol = "⟳"; stateTxt = "ارسال..."; stateClr = Color.FromArgb(180, 83, 9);
                            break;
                        case UploadLiveState.Sent:
                            stateSymbol = "✓"; stateTxt = "ارسال شد"; stateClr = Color.FromArgb(5, 150, 105);
                            break;
                        case UploadLiveState.Failed:
                            stateSymbol = "✖"; stateTxt = "خطا"; stateClr = Color.FromArgb(185, 28, 28);
                            break;
                        default:
                            stateSymbol = "•"; stateTxt = "صف"; stateClr = Color.FromArgb(71, 85, 105);
                            break;
                    }
                    // A row shows its dav number when it is positive and falls back to "#" plus
                    // the result id, for example "#57" when no dav is known.
                    string davTxt = it.Dav > 0 ? it.Dav.ToString() : "#" + it.ResultId;

                    ListViewItem exist;
                    if (map.TryGetValue(it.ResultId, out exist))
                    {
                        if (exist.Text != stateSymbol) exist.Text = stateSymbol;
                        if (exist.SubItems.Count > 1 && exist.SubItems[1].Text != davTxt) exist.SubItems[1].Text = davTxt;
                        if (exist.SubItems.Count > 2 && exist.SubItems[2].Text != stateTxt) exist.SubItems[2].Text = stateTxt;
                        exist.ForeColor = stateClr;
                    }
                    else
                    {
                        exist = new ListViewItem(stateSymbol);
                        exist.SubItems.Add(davTxt);
                        exist.SubItems.Add(stateTxt);
                        exist.ForeColor = stateClr;
                        exist.Tag = it.ResultId;
                        exist.Font = _lvUploadLive.Font;
                        // Clamping to Items.Count keeps Insert in range even when earlier snapshot
                        // items matched rows placed lower in the list.
                        int at = Math.Min(insertPos, _lvUploadLive.Items.Count);
                        _lvUploadLive.Items.Insert(at, exist);
                    }
                    insertPos++;
                }

                // حذف ردیف‌هایی که دیگر در صف/نمایش نیستند
                for (int i = _lvUploadLive.Items.Count - 1; i >= 0; i--)
                {
                    // Rows without an int Tag are removed as well, so only rows created by this
                    // method survive.
                    var tag = _lvUploadLive.Items[i].Tag as int?;
                    if (!tag.HasValue || !present.Contains(tag.Value))
                        _lvUploadLive.Items.RemoveAt(i);
                }
            }
            finally
            {
                _lvUploadLive.EndUpdate();
            }

            // The title reads the pending count from the hub here; RunServerUpload's callback sets
            // it from the database count instead.
            if (_grpUploadLive != null)
            {
                int pending = UploadStatusHub.CountPending();
                _grpUploadLive.Text = pending > 0 ? ("ارسال (" + pending + ")") : "ارسال لحظه‌ای";
            }
            }
            finally { _uploadUiRefreshing = false; }
        }

        #endregion

        /// <summary>
        /// Every 1.5 s, fetches the report for the current exam, hoze and user, then posts it to
        /// UpdateReportUI along with a counter refresh. Without a valid exam it only refreshes the
        /// counters. Errors are logged and the loop continues; cancellation during the delay ends
        /// it.
        /// </summary>
        private async Task RunReportGeneration(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (UserPrivileges.IsValidExamId(_currentAzmonId))
                    {
                        int hozeId = _user != null ? _user.HozeId : 0;
                        int userId = _user != null ? _user.UserId : 0;

                        var report = DataManager.GetReport(_currentAzmonId, hozeId, userId);

                        if (IsHandleCreated && !IsDisposed)
                        {
                            BeginInvoke(new Action(() =>
                            {
                                UpdateReportUI(report);
                                RefreshSessionStatsUi();
                            }));
                        }
                    }
                    else if (IsHandleCreated && !IsDisposed)
                    {
                        BeginInvoke(new Action(RefreshSessionStatsUi));
                    }
                }
                catch (Exception ex) { _logger.Error("خطا در حلقه گزارش‌گیری", ex); }

                try { await Task.Delay(1500, cancellationToken); }
                catch (TaskCanceledException) { break; }
            }
        }

        /// <summary>
        /// Combines the report with the session counters. "count_hoze" goes straight to the hoze
        /// tile. The sent and successful-read counts are parsed and passed to SessionScanStats'
        /// SyncSentAtLeast and SyncSuccessAtLeast. The preview is reloaded from "last_pic" when
        /// that file exists.
        /// </summary>
        private void UpdateReportUI(Dictionary<string, object> report)
        {
            if (report == null) return;
            try
            {
                SyncStatsFromDatabase();

                string hoze = report.ContainsKey("count_hoze") ? (report["count_hoze"]?.ToString() ?? "0") : "0";
                if (report.ContainsKey("count_sended_to_server"))
                {
                    int sentCount;
                    if (int.TryParse(report["count_sended_to_server"]?.ToString(), out sentCount))
                        SessionScanStats.SyncSentAtLeast(sentCount);
                }
                if (report.ContainsKey("count_corect_scan"))
                {
                    int successCount;
                    if (int.TryParse(report["count_corect_scan"]?.ToString(), out successCount))
                        SessionScanStats.SyncSuccessAtLeast(successCount);
                }

                // The session's own last dav wins; the report's "dav" value is used only while the
                // session hasn't recorded one.
                string lastDav = !string.IsNullOrEmpty(SessionScanStats.LastDav)
                    ? SessionScanStats.LastDav
                    : (report.ContainsKey("dav") ? (report["dav"]?.ToString() ?? "") : "");
                string lastPic = report.ContainsKey("last_pic") ? report["last_pic"]?.ToString() : null;

                UpdateStatsLabels(hoze,
                    SessionScanStats.Success.ToString(),
                    SessionScanStats.Sent.ToString(),
                    SessionScanStats.White.ToString(),
                    SessionScanStats.Upside.ToString(),
                    SessionScanStats.Unread.ToString(),
                    SessionScanStats.Invalid.ToString(),
                    lastDav);

                if (!string.IsNullOrEmpty(lastDav)) grpPreview.Text = "🖼 پیش‌نمایش تصویر (داوطلب اخیر: " + lastDav + ")";

                // Opening with FileShare.ReadWrite lets the scanner or processor keep the file
                // open for writing. Copying into a new Bitmap lets the stream close, because GDI+
                // needs a FromStream image's stream for the image's lifetime.
                if (!string.IsNullOrEmpty(lastPic) && File.Exists(lastPic))
                {
                    using (FileStream fs = new FileStream(lastPic, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var old = picPreview.Image;
                        using (var decoded = Image.FromStream(fs))
                            picPreview.Image = new Bitmap(decoded);
                        old?.Dispose();
                    }
                }
            }
            catch (Exception uiEx) { _logger.Error("خطا در بروزرسانی UI گزارش", uiEx); }
        }

        /// <summary>
        /// Posts itself to the UI thread when needed, formats each value with FormatStat, and shows
        /// a dash when there is no last dav.
        /// </summary>
        private void UpdateStatsLabels(string hoze, string correct, string sent, string white, string upside, string unread, string invalid, string lastDav)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => UpdateStatsLabels(hoze, correct, sent, white, upside, unread, invalid, lastDav))); return; }

            if (lblStatHozeValue != null) lblStatHozeValue.Text = FormatStat(hoze);
            if (lblStatCorrectValue != null) lblStatCorrectValue.Text = FormatStat(correct);
            if (lblStatSentValue != null) lblStatSentValue.Text = FormatStat(sent);
            if (lblStatWhiteValue != null) lblStatWhiteValue.Text = FormatStat(white);
            if (lblStatUpsideValue != null) lblStatUpsideValue.Text = FormatStat(upside);
            if (lblStatUnreadValue != null) lblStatUnreadValue.Text = FormatStat(unread);
            if (lblStatInvalidValue != null) lblStatInvalidValue.Text = FormatStat(invalid);
            if (lblStatLastDav != null)
                lblStatLastDav.Text = string.IsNullOrEmpty(lastDav) ? "◉ داوطلب اخیر: —" : ("◉ داوطلب اخیر: " + lastDav);
        }

        /// <summary>اعداد آماری را با جداکنندهٔ هزارگان بازمی‌گرداند.</summary>
        private static string FormatStat(string raw)
        {
            // A blank value shows as "0"; a value that doesn't parse as a long is shown trimmed
            // but unchanged.
            if (string.IsNullOrWhiteSpace(raw)) return "0";
            if (!long.TryParse(raw.Trim(), out long n)) return raw.Trim();
            // "N0" uses the current culture, so 1234 becomes "1,234" under an English culture.
            return n.ToString("N0");
        }

        /// <summary>
        /// Raises the session counters to at least what the database shows. The sent floor is the
        /// larger of the sent rows and Success minus pending. For example, Success 50 with 5
        /// pending and 40 sent rows gives 45. Database errors are swallowed, leaving the counters
        /// as they were.
        /// </summary>
        private void SyncStatsFromDatabase()
        {
            if (!UserPrivileges.IsValidExamId(_currentAzmonId)) return;
            try
            {
                int pending = DataManager.CountPendingUpload(_currentAzmonId);
                int sentRows = DataManager.CountSentToServer(_currentAzmonId);
                int successReads = DataManager.CountSuccessfulReads(_currentAzmonId);
                int minSent = SessionScanStats.Success - pending;
                if (minSent < 0) minSent = 0;

                SessionScanStats.SyncSuccessAtLeast(successReads);
                SessionScanStats.SyncSentAtLeast(Math.Max(sentRows, minSent));

                // When Sent has passed a non-zero Success, Success is handed to SyncSentAtLeast.
                if (SessionScanStats.Sent > SessionScanStats.Success && SessionScanStats.Success > 0)
                    SessionScanStats.SyncSentAtLeast(SessionScanStats.Success);
            }
            catch { }
        }

        /// <summary>
        /// The hoze tile is passed back from its own label text, which is already formatted. For
        /// example, "1,234" doesn't parse as a long, so FormatStat returns it unchanged.
        /// </summary>
        private void RefreshSessionStatsUi()
        {
            SyncStatsFromDatabase();
            string last = SessionScanStats.LastDav;
            UpdateStatsLabels(
                lblStatHozeValue != null ? lblStatHozeValue.Text : "0",
                SessionScanStats.Success.ToString(),
                SessionScanStats.Sent.ToString(),
                SessionScanStats.White.ToString(),
                SessionScanStats.Upside.ToString(),
                SessionScanStats.Unread.ToString(),
                SessionScanStats.Invalid.ToString(),
                last);

            // A recorded issue reason replaces the scanner status line in red on every refresh
            // while SessionScanStats.LastIssueReason is set.
            if (!string.IsNullOrWhiteSpace(SessionScanStats.LastIssueReason) && lblScanner != null)
            {
                lblScanner.ForeColor = Color.FromArgb(192, 57, 43);
                lblScanner.Text = "⚠️ " + SessionScanStats.LastIssueReason;
            }
        }

        /// <summary>
        /// The button is disabled while it works. It reloads dav data for every listed exam for the
        /// user's hoze, backfills from the "Pas" data, then refreshes the flag, range label and
        /// list. In view 0 it also builds the shortfall report through GetFix.
        /// </summary>
        private async void BtnGetFix_Click(object sender, EventArgs e)
        {
            btnGetFix.Enabled = false;
            try
            {
                if (_azmonList != null && _user != null)
                {
                    await DataManager.LoadDavAsync(_azmonList.Select(a => a.AzmonId).ToList(), _user.HozeId);
                    DataManager.BackfillDavFromPas(_currentAzmonId);
                    ApplyDavCheckFlag();
                    UpdateHozeRangeLabel();
                }
                RefreshFixList();
                if (cmbFixView.SelectedIndex == 0) GetFix();
            }
            finally { btnGetFix.Enabled = true; }
        }

        private void CmbFixView_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshFixList();
        }

        /// <summary>
        /// Rebuilds the side list for the selected view, whose index follows cmbFixView's item
        /// order: 0 shortfalls (loaded asynchronously), 1 and 2 attendance codes, 3 new-number
        /// sheets, 4 invalid labels, 5 every dav of the hoze with its status. Views 4 and 5 show a
        /// notice instead when the official list is empty.
        /// </summary>
        private async void RefreshFixList()
        {
            // With no exam selected the current list and header are left unchanged.
            if (_currentAzmonId == 0) return;
            try
            {
                int hozeId = _user != null ? _user.HozeId : 0;
                int userId = _user != null ? _user.UserId : 0;
                int officialCount = DataManager.CountOfficialDavs(_currentAzmonId, hozeId);
                int view = cmbFixView.SelectedIndex;

                lstFixCandidates.Items.Clear();
                _davListRows.Clear();

                if ((view == 4 || view == 5) && officialCount == 0)
                {
                    lblFixCountHeader.Text = "لیست رسمی حوزه خالی است";
                    AddPlainRow("رنج داوطلب حوزه از سرور نیامده.");
                    AddPlainRow("از همکارت بخواه لیست حوزه را بارگذاری کند.");
                    BindDavList();
                    return;
                }

                if (view == 1)
                {
                    var list = DataManager.GetAttendanceDavs(_currentAzmonId, 1);
                    lblFixCountHeader.Text = list.Count > 0 ? "حاضرها: " + DataManager.ToPersianDigits(list.Count) + " نفر" : "حاضرها: ۰ نفر";
                    FillGroupedDavRows(list, null);
                }
                else if (view == 2)
                {
                    var list = DataManager.GetAttendanceDavs(_currentAzmonId, 2);
                    lblFixCountHeader.Text = list.Count > 0 ? "غایبها: " + DataManager.ToPersianDigits(list.Count) + " نفر" : "غایبها: ۰ نفر";
                    FillGroupedDavRows(list, null);
                }
                else if (view == 3)
                {
                    var labels = DataManager.GetNewNumberSheetLabels(_currentAzmonId);
                    lblFixCountHeader.Text = labels.Count > 0 ? "شماره جدید: " + DataManager.ToPersianDigits(labels.Count) + " برگ" : "شماره جدید: ۰ برگ";
                    foreach (var label in labels) AddPlainRow(label);
                }
                else if (view == 4)
                {
                    var labels = DataManager.GetInvalidDavLabels(_currentAzmonId, hozeId);
                    lblFixCountHeader.Text = labels.Count > 0
                        ? "نامعتبر (خارج از لیست حوزه): " + DataManager.ToPersianDigits(labels.Count) + " نفر"
                        : "نامعتبر (خارج از لیست حوزه): ۰ نفر — برگه‌های کج/خط‌دار در «نخوانده‌ها» هستند";
                    foreach (var label in labels) AddPlainRow(label);
                }
                else if (view == 5)
                {
                    var statusRows = DataManager.GetHozeDavStatus(_currentAzmonId, hozeId);
                    var list = statusRows.Select(x => x.Dav).ToList();
                    lblFixCountHeader.Text = list.Count > 0 ? "کل داوطلبان حوزه: " + DataManager.ToPersianDigits(list.Count) + " نفر" : "کل داوطلبان حوزه: ۰ نفر";
                    FillGroupedDavRows(list, statusRows);
                }
                else
                {
                    // Only this view awaits, so the other branches fill and bind within one
                    // UI-thread pass.
                    var list = await DataManager.GetFixAsync(_currentAzmonId, hozeId, userId) ?? new List<int>();
                    if (cmbFixView.SelectedIndex != view) return;   // another view was chosen meanwhile
                    _davListRows.Clear();   // after the await, so that overlapping refreshes fill the list once
                    lblFixCountHeader.Text = list.Count > 0 ? "کمبودها: " + DataManager.ToPersianDigits(list.Count) + " نفر" : "کمبودها: ۰ نفر";
                    FillGroupedDavRows(list, null);
                }

                // Binding happens once after the branch has filled _davListRows, so the list box
                // items and the rows used by the owner-draw handlers match one to one.
                BindDavList();
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در استخراج لیست داوطلبان", ex);
                lblFixCountHeader.Text = "خطا در دریافت اطلاعات";
            }
        }

        /// <summary>
        /// Builds and opens the shortfall report synchronously. The selected exam is found by the
        /// combo index in _azmonList, which holds only while that list is the combo's DataSource.
        /// Outside that range nothing is generated.
        /// </summary>
        private void GetFix()
        {
            if (_currentAzmonId == 0) { AlertDialog.Show("لطفاً ابتدا یک آزمون را انتخاب کنید!"); return; }
            try
            {
                int hozeId = _user != null ? _user.HozeId : 0;
                int userId = _user != null ? _user.UserId : 0;
                var fixList = DataManager.GetFix(_currentAzmonId, hozeId, userId);
                List<string> fixStrings = fixList != null ? fixList.Select(x => x.ToString()).ToList() : new List<string>();

                if (comboBoxAzmon.SelectedIndex >= 0 && comboBoxAzmon.SelectedIndex < _azmonList.Count)
                {
                    MivoBex.Classes.AzmonItem selectedAzmon = _azmonList[comboBoxAzmon.SelectedIndex];
                    string hozeInfoStr = $"{_user.HozeId}-{_user.HozeName}";
                    ReportGenerator.MakeFix(fixStrings, selectedAzmon.AzmonName, selectedAzmon.Tarikh, hozeInfoStr);
                    ReportGenerator.OpenReportInBrowser(null);
                }
            }
            catch (Exception ex) { _logger.Error("خطا در تولید فایل گزارش فیکس", ex); }
        }

        /// <summary>
        /// Returns a task that the UI thread completes with the user's choice: true replaces the
        /// earlier reading, false skips this image. The dialog defaults to No, and any exception
        /// resolves to false. Without a window handle the dialog runs on the calling thread.
        /// </summary>
        private Task<bool> OnDuplicateDavDetected(ImageProcessor.DuplicateDavInfo info)
        {
            var tcs = new TaskCompletionSource<bool>();
            Action showDialog = () =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(info?.ExistingImagePath) && File.Exists(info.ExistingImagePath))
                        ShowImagePreview(info.ExistingImagePath);

                    string message = "پاسخنامه شماره " + (info != null ? info.Dav.ToString() : "") + " قبلاً قرائت شده است.\n\n"
                        + "آیا می‌خواهید قرائت قبلی پاک شود و قرائت جدید جایگزین گردد؟\n\n"
                        + "بله: قرائت قبلی حذف و این اسکن جایگزین می‌شود.\n"
                        + "خیر: این تصویر رد می‌شود و هیچ تغییری روی قرائت قبلی اعمال نمی‌شود.";

                    var choice = MessageBox.Show(FindForm(), message, "پاسخنامه تکراری",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    AddLog(choice == DialogResult.Yes
                        ? "قرائت تکراری: جایگزینی تأیید شد — " + (info?.Dav)
                        : "قرائت تکراری رد شد (بدون تغییر) — " + (info?.Dav));
                    tcs.TrySetResult(choice == DialogResult.Yes);
                }
                catch (Exception ex)
                {
                    _logger.Error("خطا در تأیید پاسخنامه تکراری", ex);
                    tcs.TrySetResult(false);
                }
            };

            if (IsHandleCreated) BeginInvoke(showDialog);
            else showDialog();
            return tcs.Task;
        }

        /// <summary>
        /// A halting defect always stops the TWAIN loop and the device. It also cancels all three
        /// loops, but only outside folder-only mode and when the processor isn't continuing past
        /// defects. The UI work is posted, and the returned task is already complete, so the
        /// processor does not wait for the dialog.
        /// </summary>
        private Task OnScanDefectDetected(ImageProcessor.ScanDefect defect)
        {
            bool haltScanner = defect != null && defect.HaltScan;

            if (haltScanner)
            {
                _twainLoopStop = true;
                try { _twainScanService?.StopScan(); } catch { }
                if (!_folderOnlyMode && _imageProcessor != null && !_imageProcessor.ContinueOnDefect)
                {
                    try { _processingCts?.Cancel(); } catch { }
                    try { _uploadCts?.Cancel(); } catch { }
                    try { _reportCts?.Cancel(); } catch { }
                }
            }

            Action showDialog = () =>
            {
                try
                {
                    ShowImagePreview(defect?.ImagePath);
                    RefreshSessionStatsUi();
                    string issue = defect?.IssueType ?? "Defect";
                    string reason = defect?.Reason ?? "";

                    // Known issue types get Persian display names; any other value is shown as it
                    // is.
                    string issueFa = issue;
                    if (string.Equals(issue, "Skewed", StringComparison.OrdinalIgnoreCase)) issueFa = "برگه کج";
                    else if (string.Equals(issue, "ScannerLine", StringComparison.OrdinalIgnoreCase)) issueFa = "خط هد اسکنر";
                    else if (string.Equals(issue, "LowResolution", StringComparison.OrdinalIgnoreCase)) issueFa = "وضوح پایین";

                    // A defect counts as handled when in folder-only mode or when the processor
                    // didn't ask to halt. Only unhandled halting defects open the modal dialog and
                    // then reset the session UI.
                    bool defectiveHandled = _folderOnlyMode || (defect != null && !defect.HaltScan);
                    string msg = (defectiveHandled ? "⚠️ برگه معیوب → بخش «پاسخنامه نخوانده»: " : "🛑 اسکن متوقف شد: ")
                                 + issueFa + (string.IsNullOrEmpty(reason) ? "" : " — " + reason);
                    AddLog(msg);
                    ShowFolderModeAlarm(msg + "  |  از منوی «پاسخنامه نخوانده» حذف/بررسی کنید");
                    FlashDefectAlarm(issueFa, reason);

                    if (!defectiveHandled && haltScanner)
                    {
                        using (var dlg = new DefectiveScanDialog(defect?.ImagePath, defect?.Reason, defect?.IssueType))
                            dlg.ShowDialog(FindForm());
                        ResetScanUi("اسکن به‌خاطر برگه معیوب متوقف شد");
                    }
                }
                catch (Exception ex) { _logger.Error("خطا در نمایش اسکن معیوب", ex); }
            };

            if (IsHandleCreated) BeginInvoke(showDialog);
            else showDialog();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called from the processing task after each successful sheet. The preview, counters and
        /// barcode label update on the UI thread, and calls that arrive after disposal are dropped.
        /// </summary>
        private void OnSheetProcessed(string imagePath, string payload)
        {
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                ShowImagePreview(imagePath);
                grpPreview.Text = "🖼 آخرین قرائت موفق";
                RefreshSessionStatsUi();
                RefreshBarcodeSettingsLabel();
            }));
        }

        private Label _lblBarcodeSettings;

        /// <summary>
        /// Added once to the bottom of grpStats; nothing is added when grpStats is missing.
        /// </summary>
        private void EnsureBarcodeSettingsLabel()
        {
            if (_lblBarcodeSettings != null || grpStats == null) return;
            _lblBarcodeSettings = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 42,
                AutoEllipsis = true,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(52, 73, 94),
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(6, 2, 6, 2),
                Text = "تنظیمات بارکد: هنوز ذخیره نشده"
            };
            grpStats.Controls.Add(_lblBarcodeSettings);
            _lblBarcodeSettings.BringToFront();
        }

        private void RefreshBarcodeSettingsLabel()
        {
            try
            {
                EnsureBarcodeSettingsLabel();
                if (_lblBarcodeSettings == null) return;
                // Shows ZbarBarcodeDecoder's description of its last successful decode; any
                // exception leaves the old text.
                _lblBarcodeSettings.Text = "تنظیمات بارکد: " + ZbarBarcodeDecoder.DescribeLastSuccess();
            }
            catch { }
        }

        /// <summary>
        /// Starts a background STA thread that creates ScanService and calls StartScan. The
        /// returned task completes with StartScan's result, not when the thread ends. On success
        /// the thread pumps messages every 20 ms with Application.DoEvents until _twainLoopStop is
        /// set, then stops and cleans up the service on the same thread.
        /// </summary>
        private Task<bool> StartTwainOnStaAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            // Clears the stop flag before the thread starts, so a stop from an earlier session
            // doesn't end this loop immediately.
            _twainLoopStop = false;

            _twainThread = new Thread(() =>
            {
                try
                {
                    _twainScanService = new ScanService();
                    // ScanService log lines come from the STA thread and are posted to AddLog on
                    // the UI thread; failures while posting are ignored.
                    _twainScanService.Log = msg =>
                    {
                        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => AddLog(msg))); } catch { }
                    };

                    bool ok = _twainScanService.StartScan(_twainConfig.ScannerName, _twainConfig, IntPtr.Zero);
                    tcs.TrySetResult(ok);
                    // When StartScan fails the thread returns without the pump loop or Cleanup,
                    // and the awaiting caller sees false.
                    if (!ok) return;

                    while (!_twainLoopStop)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }

                    try { _twainScanService.StopScan(); } catch { }
                    try { _twainScanService.Cleanup(); } catch { }
                }
                catch (Exception ex)
                {
                    _logger.Error("خطا در ترد TWAIN", ex);
                    tcs.TrySetResult(false);
                }
            });

            // TWAIN needs a single-threaded apartment with a message pump. As a background thread
            // it won't keep the process alive when the application exits.
            _twainThread.SetApartmentState(ApartmentState.STA);
            _twainThread.IsBackground = true;
            _twainThread.Name = "TwainScanThread";
            _twainThread.Start();
            return tcs.Task;
        }

        /// <summary>
        /// Shares the copy-then-dispose loading used by UpdateReportUI. It retitles the preview
        /// first, so callers that want another title set it after this call.
        /// </summary>
        private void ShowImagePreview(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return;
            try
            {
                grpPreview.Text = "🖼 پیش‌نمایش";
                using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var old = picPreview.Image;
                    using (var decoded = Image.FromStream(fs))
                        picPreview.Image = new Bitmap(decoded);
                    old?.Dispose();
                }
            }
            catch (Exception ex) { _logger.Error("خطا در پیش‌نمایش اسکن معیوب", ex); }
        }

        /// <summary>
        /// Synchronous Invoke from worker threads means the caller waits until the line is in the
        /// list. Newest entries go on top with an HH:mm:ss stamp, and each is also sent to the file
        /// logger.
        /// </summary>
        public void AddLog(string message)
        {
            if (InvokeRequired) { Invoke(new Action(() => AddLog(message))); return; }
            lstLog.Items.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
            _logger.Info(message);
        }

        private void AddPlainRow(string text)
        {
            _davListRows.Add(new DavListRow { IsPlain = true, Text = text });
        }

        /// <summary>
        /// De-duplicates and sorts the numbers. Up to 200 become plain item rows. Larger lists
        /// become a header per 100 numbers, with item rows only under expanded headers. For
        /// example, 250 numbers give three headers for 100, 100 and 50, each keyed
        /// "first-last-offset", such as "1001-1100-0".
        /// </summary>
        private void FillGroupedDavRows(List<int> davs, List<DavListItem> statusRows)
        {
            if (davs == null || davs.Count == 0) return;
            davs = davs.Distinct().OrderBy(d => d).ToList();

            // Only the first status per dav is kept when statusRows repeats a number.
            var statusByDav = statusRows != null
                ? statusRows.GroupBy(x => x.Dav).ToDictionary(g => g.Key, g => g.First().Status)
                : null;

            if (davs.Count <= ListGroupThreshold)
            {
                foreach (int dav in davs)
                    _davListRows.Add(MakeItemRow(dav, statusByDav));
                return;
            }

            for (int offset = 0; offset < davs.Count; offset += ListChunkSize)
            {
                int count = Math.Min(ListChunkSize, davs.Count - offset);
                var chunk = davs.GetRange(offset, count);
                // The offset in the key keeps it unique even when two chunks would share first and
                // last values.
                string key = chunk[0] + "-" + chunk[chunk.Count - 1] + "-" + offset;

                bool expanded;
                if (!_expandedGroups.TryGetValue(key, out expanded)) expanded = false;

                _davListRows.Add(new DavListRow
                {
                    IsHeader = true,
                    Key = key,
                    Expanded = expanded,
                    Text = BuildHeaderText(chunk, expanded)
                });

                if (expanded)
                {
                    foreach (int dav in chunk)
                        _davListRows.Add(MakeItemRow(dav, statusByDav));
                }
            }
        }

        /// <summary>
        /// Builds text such as "◂  ۱۰۰۱ تا ۱۱۰۰   (۱۰۰ نفر)". The arrow shows open or closed; range
        /// and count are in Persian digits. The list is assumed non-empty and sorted.
        /// </summary>
        private static string BuildHeaderText(List<int> items, bool expanded)
        {
            string arrow = expanded ? "▾  " : "◂  ";
            string range = DataManager.ToPersianDigits(items[0]) + " تا " + DataManager.ToPersianDigits(items[items.Count - 1]);
            string countText = DataManager.ToPersianDigits(items.Count) + " نفر";
            return arrow + range + "   (" + countText + ")";
        }

        /// <summary>
        /// The text is the number in Persian digits, followed by its status when statusByDav has a
        /// non-empty one.
        /// </summary>
        private static DavListRow MakeItemRow(int dav, Dictionary<int, string> statusByDav)
        {
            string text = DataManager.ToPersianDigits(dav);
            string status;
            if (statusByDav != null && statusByDav.TryGetValue(dav, out status) && !string.IsNullOrEmpty(status))
                text = text + "   —   " + status;
            return new DavListRow { Dav = dav, Text = text };
        }

        /// <summary>
        /// Items are the row objects themselves, but drawing and measuring read _davListRows by
        /// index, not the items.
        /// </summary>
        private void BindDavList()
        {
            lstFixCandidates.BeginUpdate();
            lstFixCandidates.Items.Clear();
            foreach (DavListRow row in _davListRows)
                lstFixCandidates.Items.Add(row);
            lstFixCandidates.EndUpdate();
        }

        /// <summary>
        /// OwnerDrawVariable asks for each height as items are added: 25 px for headers and 22 px
        /// for other rows, with 22 for out-of-range indexes.
        /// </summary>
        private void LstFixCandidates_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _davListRows.Count)
            {
                e.ItemHeight = 22;
                return;
            }
            e.ItemHeight = _davListRows[e.Index].IsHeader ? 25 : 22;
        }

        /// <summary>
        /// Headers get a fixed blue-grey background and are never drawn as selected. Selected items
        /// get a blue background with white text; others keep the list's background.
        /// </summary>
        private void LstFixCandidates_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _davListRows.Count) return;
            DavListRow row = _davListRows[e.Index];
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            Color back;
            if (row.IsHeader) back = Color.FromArgb(214, 228, 238);
            else if (selected) back = Color.FromArgb(41, 128, 185);
            else back = e.BackColor;

            Color fore = (selected && !row.IsHeader) ? Color.White : Color.FromArgb(44, 62, 80);

            using (SolidBrush b = new SolidBrush(back))
                e.Graphics.FillRectangle(b, e.Bounds);

            Font font = row.IsHeader ? _davHeaderFont : _davItemFont;
            TextRenderer.DrawText(e.Graphics, row.Text ?? "", font, e.Bounds, fore,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
        }

        /// <summary>
        /// A click on a header flips its stored expanded state and rebuilds the whole list through
        /// RefreshFixList, which queries the data again. Clicks on items or plain rows do nothing.
        /// </summary>
        private void LstFixCandidates_MouseClick(object sender, MouseEventArgs e)
        {
            int idx = lstFixCandidates.IndexFromPoint(e.Location);
            if (idx < 0 || idx >= _davListRows.Count) return;
            DavListRow row = _davListRows[idx];
            if (!row.IsHeader || string.IsNullOrEmpty(row.Key)) return;

            bool expanded;
            _expandedGroups.TryGetValue(row.Key, out expanded);
            _expandedGroups[row.Key] = !expanded;
            RefreshFixList();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private ComboBox lstScanners;
        private Button btnStartScan;
        private Button btnStopScan;
        private Button btnTwainSettings;
        private Button btnTestScanner;
        private Button btnScannerRefresh;
        private Button btnRetryScanner;
        private PictureBox picPreview;
        private ListBox lstFixCandidates;
        private ListBox lstLog;

        /// <summary>
        /// Builds the layout: the top bar with exam, scanner and action controls, the preview, the
        /// statistics tiles, and the tab with the dav list and log. cmbFixView's item order here
        /// defines the view indexes that RefreshFixList branches on.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlTop = new Panel();
            this.lblHozeRange = new Label();
            this.pnlAction = new Panel();
            this.lblHozeInfo = new Label();
            this.lblTitle = new Label();
            this.comboBoxAzmon = new ComboBox();
            this.chkAllowOutOfRange = new CheckBox();
            this.lblAzmon = new Label();
            this.lstScanners = new ComboBox();
            this.btnRetryScanner = new Button();
            this.btnScannerRefresh = new Button();
            this.lblScanner = new Label();
            this.btnStartScan = new Button();
            this.btnStopScan = new Button();
            this.btnTwainSettings = new Button();
            this.btnTestScanner = new Button();
            // کاشی‌های آماری
            this.tlpStats = new TableLayoutPanel();
            this.lblStatHozeTitle = new Label();
            this.lblStatHozeValue = new Label();
            this.lblStatCorrectTitle = new Label();
            this.lblStatCorrectValue = new Label();
            this.lblStatSentTitle = new Label();
            this.lblStatSentValue = new Label();
            this.lblStatWhiteTitle = new Label();
            this.lblStatWhiteValue = new Label();
            this.lblStatUpsideTitle = new Label();
            this.lblStatUpsideValue = new Label();
            this.lblStatUnreadTitle = new Label();
            this.lblStatUnreadValue = new Label();
            this.lblStatInvalidTitle = new Label();
            this.lblStatInvalidValue = new Label();
            this.lblStatLastDav = new Label();
            this.splitContainerMain = new SplitContainer();
            this.grpPreview = new GroupBox();
            this.picPreview = new PictureBox();
            this.splitContainerLeft = new SplitContainer();
            this.grpStats = new GroupBox();
            this.tabLeft = new TabControl();
            this.tabFixPage = new TabPage();
            this.lstFixCandidates = new ListBox();
            this.pnlFixTop = new Panel();
            this.btnGetFix = new Button();
            this.cmbFixView = new ComboBox();
            this.lblFixCountHeader = new Label();
            this.tabLogsPage = new TabPage();
            this.lstLog = new ListBox();

            this.pnlTop.SuspendLayout();
            this.pnlAction.SuspendLayout();
            this.tlpStats.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerMain)).BeginInit();
            this.splitContainerMain.Panel1.SuspendLayout();
            this.splitContainerMain.Panel2.SuspendLayout();
            this.splitContainerMain.SuspendLayout();
            this.grpPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picPreview)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerLeft)).BeginInit();
            this.splitContainerLeft.Panel1.SuspendLayout();
            this.splitContainerLeft.Panel2.SuspendLayout();
            this.splitContainerLeft.SuspendLayout();
            this.tabLeft.SuspendLayout();
            this.tabFixPage.SuspendLayout();
            this.pnlFixTop.SuspendLayout();
            this.tabLogsPage.SuspendLayout();
            this.SuspendLayout();

            // pnlTop
            this.pnlTop.BackColor = Color.White;
            this.pnlTop.Controls.Add(this.lblHozeRange);
            this.pnlTop.Controls.Add(this.pnlAction);
            this.pnlTop.Dock = DockStyle.Top;
            this.pnlTop.ForeColor = Color.Coral;
            this.pnlTop.Location = new Point(0, 0);
            this.pnlTop.Margin = new Padding(2);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new Size(873, 104);
            this.pnlTop.TabIndex = 1;

            // lblHozeRange — نوار «رنج حوزه» (با آبی تأکید روی اعداد)
            this.lblHozeRange.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblHozeRange.BackColor = Color.Transparent;
            this.lblHozeRange.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.lblHozeRange.ForeColor = Color.FromArgb(41, 128, 185);
            this.lblHozeRange.Location = new Point(487, 79);
            this.lblHozeRange.Name = "lblHozeRange";
            this.lblHozeRange.RightToLeft = RightToLeft.Yes;
            this.lblHozeRange.Size = new Size(381, 22);
            this.lblHozeRange.TabIndex = 2;
            this.lblHozeRange.Text = "رنج حوزه: —";
            this.lblHozeRange.TextAlign = ContentAlignment.MiddleLeft;

            // pnlAction
            this.pnlAction.BackColor = Color.WhiteSmoke;
            this.pnlAction.Controls.Add(this.lblHozeInfo);
            this.pnlAction.Controls.Add(this.lblTitle);
            this.pnlAction.Controls.Add(this.comboBoxAzmon);
            this.pnlAction.Controls.Add(this.chkAllowOutOfRange);
            this.pnlAction.Controls.Add(this.lblAzmon);
            this.pnlAction.Controls.Add(this.lstScanners);
            this.pnlAction.Controls.Add(this.btnRetryScanner);
            this.pnlAction.Controls.Add(this.btnScannerRefresh);
            this.pnlAction.Controls.Add(this.lblScanner);
            this.pnlAction.Controls.Add(this.btnStartScan);
            this.pnlAction.Controls.Add(this.btnStopScan);
            this.pnlAction.Controls.Add(this.btnTwainSettings);
            this.pnlAction.Controls.Add(this.btnTestScanner);
            this.pnlAction.Dock = DockStyle.Top;
            this.pnlAction.Location = new Point(0, 0);
            this.pnlAction.Margin = new Padding(2);
            this.pnlAction.Name = "pnlAction";
            this.pnlAction.Size = new Size(873, 96);
            this.pnlAction.TabIndex = 2;

            // lblHozeInfo
            this.lblHozeInfo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblHozeInfo.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblHozeInfo.ForeColor = Color.FromArgb(127, 140, 141);
            this.lblHozeInfo.Location = new Point(592, 52);
            this.lblHozeInfo.Margin = new Padding(2, 0, 2, 0);
            this.lblHozeInfo.Name = "lblHozeInfo";
            this.lblHozeInfo.Size = new Size(273, 24);
            this.lblHozeInfo.TabIndex = 1;
            this.lblHozeInfo.Text = "حوزه: نامشخص";
            this.lblHozeInfo.TextAlign = ContentAlignment.MiddleLeft;

            // lblTitle
            this.lblTitle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            this.lblTitle.ForeColor = Color.FromArgb(41, 128, 185);
            this.lblTitle.Location = new Point(734, 16);
            this.lblTitle.Margin = new Padding(2, 0, 2, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(136, 21);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "📄 قرائت پاسخنامه";

            // comboBoxAzmon
            this.comboBoxAzmon.BackColor = Color.FromArgb(255, 255, 192);
            this.comboBoxAzmon.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxAzmon.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxAzmon.Location = new Point(7, 13);
            this.comboBoxAzmon.Margin = new Padding(2);
            this.comboBoxAzmon.Name = "comboBoxAzmon";
            this.comboBoxAzmon.Size = new Size(254, 25);
            this.comboBoxAzmon.TabIndex = 0;
            this.comboBoxAzmon.SelectedIndexChanged += new EventHandler(this.ComboBoxAzmon_SelectedIndexChanged);

            // chkAllowOutOfRange
            this.chkAllowOutOfRange.AutoSize = true;
            this.chkAllowOutOfRange.Font = new Font("Segoe UI", 8.5f);
            this.chkAllowOutOfRange.ForeColor = Color.FromArgb(52, 73, 94);
            this.chkAllowOutOfRange.Location = new Point(308, 55);
            this.chkAllowOutOfRange.Name = "chkAllowOutOfRange";
            this.chkAllowOutOfRange.Size = new Size(210, 19);
            this.chkAllowOutOfRange.TabIndex = 8;
            this.chkAllowOutOfRange.Text = "قرائت خارج از رنج (حداکثر ۲۰ برگ)";
            this.chkAllowOutOfRange.UseVisualStyleBackColor = true;

            // lblAzmon
            this.lblAzmon.AutoSize = true;
            this.lblAzmon.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblAzmon.Location = new Point(274, 15);
            this.lblAzmon.Margin = new Padding(2, 0, 2, 0);
            this.lblAzmon.Name = "lblAzmon";
            this.lblAzmon.Size = new Size(45, 19);
            this.lblAzmon.TabIndex = 1;
            this.lblAzmon.Text = "آزمون:";

            // lstScanners
            this.lstScanners.DropDownStyle = ComboBoxStyle.DropDownList;
            this.lstScanners.Font = new Font("Segoe UI", 9F);
            this.lstScanners.Location = new Point(422, 17);
            this.lstScanners.Margin = new Padding(2);
            this.lstScanners.Name = "lstScanners";
            this.lstScanners.Size = new Size(220, 23);
            this.lstScanners.TabIndex = 2;
            this.lstScanners.Visible = false;

            // btnRetryScanner (بنر سبک تلاش مجدد در جای لیبل اسکنر)
            this.btnRetryScanner.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnRetryScanner.BackColor = System.Drawing.Color.FromArgb(255, 236, 230);
            this.btnRetryScanner.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRetryScanner.FlatAppearance.BorderColor = System.Drawing.Color.Red;
            this.btnRetryScanner.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRetryScanner.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.btnRetryScanner.ForeColor = System.Drawing.Color.Red;
            this.btnRetryScanner.Location = new System.Drawing.Point(322, 6);
            this.btnRetryScanner.Margin = new System.Windows.Forms.Padding(2);
            this.btnRetryScanner.Name = "btnRetryScanner";
            this.btnRetryScanner.Size = new System.Drawing.Size(401, 32);
            this.btnRetryScanner.TabIndex = 11;
            this.btnRetryScanner.Text = "لطفاً از روشن بودن اسکنر و وصل بودن کابل‌ها مطمئن شوید — دوباره تلاش کنید";
            this.btnRetryScanner.UseVisualStyleBackColor = false;
            this.btnRetryScanner.Visible = false;
            this.btnRetryScanner.Click += new System.EventHandler(this.BtnRetryScanner_Click);

            // btnScannerRefresh
            this.btnScannerRefresh.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnScannerRefresh.BackColor = System.Drawing.Color.White;
            this.btnScannerRefresh.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnScannerRefresh.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(189, 195, 199);
            this.btnScannerRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnScannerRefresh.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.btnScannerRefresh.ForeColor = System.Drawing.Color.FromArgb(41, 128, 185);
            this.btnScannerRefresh.Location = new System.Drawing.Point(357, 9);
            this.btnScannerRefresh.Margin = new System.Windows.Forms.Padding(2);
            this.btnScannerRefresh.Name = "btnScannerRefresh";
            this.btnScannerRefresh.Size = new System.Drawing.Size(25, 25);
            this.btnScannerRefresh.TabIndex = 10;
            this.btnScannerRefresh.Text = "...";
            this.btnScannerRefresh.UseVisualStyleBackColor = false;
            this.btnScannerRefresh.Click += new System.EventHandler(this.BtnScannerRefresh_Click);

            // lblScanner
            this.lblScanner.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblScanner.Font = new Font("Segoe UI", 12.5F, FontStyle.Bold);
            this.lblScanner.Location = new Point(390, 7);
            this.lblScanner.Margin = new Padding(2, 0, 2, 0);
            this.lblScanner.Name = "lblScanner";
            this.lblScanner.Size = new Size(333, 29);
            this.lblScanner.TabIndex = 3;
            this.lblScanner.Text = "اسکنر:";
            this.lblScanner.TextAlign = ContentAlignment.MiddleLeft;

            // btnStartScan
            this.btnStartScan.BackColor = Color.MediumSeaGreen;
            this.btnStartScan.Enabled = false;
            this.btnStartScan.FlatStyle = FlatStyle.Flat;
            this.btnStartScan.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            this.btnStartScan.ForeColor = Color.White;
            this.btnStartScan.Location = new Point(7, 40);
            this.btnStartScan.Margin = new Padding(2);
            this.btnStartScan.Name = "btnStartScan";
            this.btnStartScan.Size = new Size(158, 50);
            this.btnStartScan.TabIndex = 4;
            this.btnStartScan.Text = "شروع قرائت";
            this.btnStartScan.UseVisualStyleBackColor = false;
            this.btnStartScan.Visible = false;
            this.btnStartScan.Click += new EventHandler(this.BtnStartScan_Click);

            // btnStopScan
            this.btnStopScan.BackColor = Color.FromArgb(231, 76, 60);
            this.btnStopScan.Enabled = false;
            this.btnStopScan.FlatStyle = FlatStyle.Flat;
            this.btnStopScan.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            this.btnStopScan.ForeColor = Color.White;
            this.btnStopScan.Location = new Point(172, 40);
            this.btnStopScan.Margin = new Padding(2);
            this.btnStopScan.Name = "btnStopScan";
            this.btnStopScan.Size = new Size(128, 50);
            this.btnStopScan.TabIndex = 5;
            this.btnStopScan.Text = "⏹  توقف";
            this.btnStopScan.UseVisualStyleBackColor = false;
            this.btnStopScan.Visible = false;
            this.btnStopScan.Click += new EventHandler(this.BtnStopScan_Click);

            // btnTwainSettings
            this.btnTwainSettings.BackColor = Color.FromArgb(127, 140, 141);
            this.btnTwainSettings.FlatStyle = FlatStyle.Flat;
            this.btnTwainSettings.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            this.btnTwainSettings.ForeColor = Color.White;
            this.btnTwainSettings.Location = new Point(348, 14);
            this.btnTwainSettings.Margin = new Padding(2);
            this.btnTwainSettings.Name = "btnTwainSettings";
            this.btnTwainSettings.Size = new Size(38, 29);
            this.btnTwainSettings.TabIndex = 6;
            this.btnTwainSettings.Text = "⚙️  تنظیمات اسکن";
            this.btnTwainSettings.UseVisualStyleBackColor = false;
            this.btnTwainSettings.Visible = false;
            this.btnTwainSettings.Click += new EventHandler(this.BtnTwainSettings_Click);

            // btnTestScanner
            this.btnTestScanner.BackColor = Color.FromArgb(52, 152, 219);
            this.btnTestScanner.FlatStyle = FlatStyle.Flat;
            this.btnTestScanner.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            this.btnTestScanner.ForeColor = Color.White;
            this.btnTestScanner.Location = new Point(362, 17);
            this.btnTestScanner.Margin = new Padding(2);
            this.btnTestScanner.Name = "btnTestScanner";
            this.btnTestScanner.Size = new Size(24, 26);
            this.btnTestScanner.TabIndex = 7;
            this.btnTestScanner.Text = "🔍 تست اسکنر";
            this.btnTestScanner.UseVisualStyleBackColor = false;
            this.btnTestScanner.Visible = false;
            this.btnTestScanner.Click += new EventHandler(this.BtnTestScanner_Click);

            // tlpStats — کاشی‌های آماری نشست
            this.tlpStats.BackColor = Color.FromArgb(38, 44, 56);
            this.tlpStats.ColumnCount = 2;
            this.tlpStats.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135f));
            this.tlpStats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            this.tlpStats.Controls.Add(this.lblStatHozeTitle, 0, 0);
            this.tlpStats.Controls.Add(this.lblStatHozeValue, 1, 0);
            this.tlpStats.Controls.Add(this.lblStatCorrectTitle, 0, 1);
            this.tlpStats.Controls.Add(this.lblStatCorrectValue, 1, 1);
            this.tlpStats.Controls.Add(this.lblStatSentTitle, 0, 2);
            this.tlpStats.Controls.Add(this.lblStatSentValue, 1, 2);
            this.tlpStats.Controls.Add(this.lblStatWhiteTitle, 0, 3);
            this.tlpStats.Controls.Add(this.lblStatWhiteValue, 1, 3);
            this.tlpStats.Controls.Add(this.lblStatUpsideTitle, 0, 4);
            this.tlpStats.Controls.Add(this.lblStatUpsideValue, 1, 4);
            this.tlpStats.Controls.Add(this.lblStatUnreadTitle, 0, 5);
            this.tlpStats.Controls.Add(this.lblStatUnreadValue, 1, 5);
            this.tlpStats.Controls.Add(this.lblStatInvalidTitle, 0, 6);
            this.tlpStats.Controls.Add(this.lblStatInvalidValue, 1, 6);
            this.tlpStats.Controls.Add(this.lblStatLastDav, 0, 7);
            this.tlpStats.Dock = DockStyle.Fill;
            this.tlpStats.Location = new Point(0, 22);
            this.tlpStats.Margin = new Padding(0);
            this.tlpStats.Name = "tlpStats";
            this.tlpStats.Padding = new Padding(5, 3, 5, 4);
            this.tlpStats.RightToLeft = RightToLeft.Yes;
            this.tlpStats.RowCount = 8;
            for (int i = 0; i < 7; i++)
                this.tlpStats.RowStyles.Add(new RowStyle(SizeType.Percent, 14.28f));
            this.tlpStats.RowStyles.Add(new RowStyle(SizeType.Absolute, 27f));
            this.tlpStats.Size = new Size(316, 205);
            this.tlpStats.TabIndex = 8;

            // ردیف ۱ — کل حوزه
            this.lblStatHozeTitle.BackColor = Color.FromArgb(46, 53, 67);
            this.lblStatHozeTitle.Dock = DockStyle.Fill;
            this.lblStatHozeTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblStatHozeTitle.ForeColor = Color.FromArgb(200, 206, 218);
            this.lblStatHozeTitle.Location = new Point(176, 4);
            this.lblStatHozeTitle.Margin = new Padding(0, 1, 0, 1);
            this.lblStatHozeTitle.Name = "lblStatHozeTitle";
            this.lblStatHozeTitle.Padding = new Padding(7, 0, 7, 0);
            this.lblStatHozeTitle.Size = new Size(135, 22);
            this.lblStatHozeTitle.TabIndex = 0;
            this.lblStatHozeTitle.Text = "▦ کل حوزه";
            this.lblStatHozeTitle.TextAlign = ContentAlignment.MiddleLeft;

            this.lblStatHozeValue.BackColor = Color.FromArgb(46, 53, 67);
            this.lblStatHozeValue.Dock = DockStyle.Fill;
            this.lblStatHozeValue.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
            this.lblStatHozeValue.ForeColor = Color.Cyan;
            this.lblStatHozeValue.Location = new Point(5, 4);
            this.lblStatHozeValue.Margin = new Padding(0, 1, 0, 1);
            this.lblStatHozeValue.Name = "lblStatHozeValue";
            this.lblStatHozeValue.Padding = new Padding(7, 0, 7, 0);
            this.lblStatHozeValue.Size = new Size(171, 22);
            this.lblStatHozeValue.TabIndex = 1;
            this.lblStatHozeValue.Text = "0";
            this.lblStatHozeValue.TextAlign = ContentAlignment.MiddleLeft;

            // ردیف ۲ — قرائت موفق
            this.lblStatCorrectTitle.BackColor = Color.FromArgb(38, 44, 56);
            this.lblStatCorrectTitle.Dock = DockStyle.Fill;
            this.lblStatCorrectTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblStatCorrectTitle.ForeColor = Color.FromArgb(200, 206, 218);
            this.lblStatCorrectTitle.Location = new Point(176, 28);
            this.lblStatCorrectTitle.Margin = new Padding(0, 1, 0, 1);
            this.lblStatCorrectTitle.Name = "lblStatCorrectTitle";
            this.lblStatCorrectTitle.Padding = new Padding(7, 0, 7, 0);
            this.lblStatCorrectTitle.Size = new Size(135, 22);
            this.lblStatCorrectTitle.TabIndex = 2;
            this.lblStatCorrectTitle.Text = "✔ قرائت موفق";
            this.lblStatCorrectTitle.TextAlign = ContentAlignment.MiddleLeft;

            this.lblStatCorrectValue.BackColor = Color.FromArgb(38, 44, 56);
            this.lblStatCorrectValue.Dock = DockStyle.Fill;
            this.lblStatCorrectValue.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
            this.lblStatCorrectValue.ForeColor = Color.LimeGreen;
            this.lblStatCorrectValue.Location = new Point(5, 28);
            this.lblStatCorrectValue.Margin = new Padding(0, 1, 0, 1);
            this.lblStatCorrectValue.Name = "lblStatCorrectValue";
            this.lblStatCorrectValue.Padding = new Padding(7, 0, 7, 0);
            this.lblStatCorrectValue.Size = new Size(171, 22);
            this.lblStatCorrectValue.TabIndex = 3;
            this.lblStatCorrectValue.Text = "0";
            this.lblStatCorrectValue.TextAlign = ContentAlignment.MiddleLeft;

            // ردیف ۳ — ارسال به سرور
            this.lblStatSentTitle.BackColor = Color.FromArgb(46, 53, 67);
            this.lblStatSentTitle.Dock = DockStyle.Fill;
            this.lblStatSentTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblStatSentTitle.ForeColor = Color.FromArgb(200, 206, 218);
            this.lblStatSentTitle.Location = new Point(176, 52);
            this.lblStatSentTitle.Margin = new Padding(0, 1, 0, 1);
            this.lblStatSentTitle.Name = "lblStatSentTitle";
            this.lblStatSentTitle.Padding = new Padding(7, 0, 7, 0);
            this.lblStatSentTitle.Size = new Size(135, 22);
            this.lblStatSentTitle.TabIndex = 4;
            this.lblStatSentTitle.Text = "☁ ارسال به سرور";
            this.lblStatSentTitle.TextAlign = ContentAlignment.MiddleLeft;

            this.lblStatSentValue.BackColor = Color.FromArgb(46, 53, 67);
            this.lblStatSentValue.Dock = DockStyle.Fill;
            this.lblStatSentValue.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
            this.lblStatSentValue.ForeColor = Color.MediumPurple;
            this.lblStatSentValue.Location = new Point(5, 52);
            this.lblStatSentValue.Margin = new Padding(0, 1, 0, 1);
            this.lblStatSentValue.Name = "lblStatSentValue";
            this.lblStatSentValue.Padding = new Padding(7, 0, 7, 0);
            this.lblStatSentValue.Size = new Size(171, 22);
            this.lblStatSentValue.TabIndex = 5;
            this.lblStatSentValue.Text = "0";
            this.lblStatSentValue.TextAlign = ContentAlignment.MiddleLeft;

            // ردیف ۴ — برگ سفید
            this.lblStatWhiteTitle.BackColor = Color.FromArgb(38, 44, 56);
            this.lblStatWhiteTitle.Dock = DockStyle.Fill;
            this.lblStatWhiteTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblStatWhiteTitle.ForeColor = Color.FromArgb(200, 206, 218);
            this.lblStatWhiteTitle.Location = new Point(176, 76);
            this.lblStatWhiteTitle.Margin = new Padding(0, 1, 0, 1);
            this.lblStatWhiteTitle.Name = "lblStatWhiteTitle";
            this.lblStatWhiteTitle.Padding = new Padding(7, 0, 7, 0);
            this.lblStatWhiteTitle.Size = new Size(135, 22);
            this.lblStatWhiteTitle.TabIndex = 6;
            this.lblStatWhiteTitle.Text = "▢ برگ سفید";
            this.lblStatWhiteTitle.TextAlign = ContentAlignment.MiddleLeft;

            this.lblStatWhiteValue.BackColor = Color.FromArgb(38, 44, 56);
            this.lblStatWhiteValue.Dock = DockStyle.Fill;
            this.lblStatWhiteValue.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
            this.lblStatWhiteValue.ForeColor = Color.LightGray;
            this.lblStatWhiteValue.Location = new Point(5, 76);
            this.lblStatWhiteValue.Margin = new Padding(0, 1, 0, 1);
            this.lblStatWhiteValue.Name = "lblStatWhiteValue";
            this.lblStatWhiteValue.Padding = new Padding(7, 0, 7, 0);
            this.lblStatWhiteValue.Size = new Size(171, 22);
            this.lblStatWhiteValue.TabIndex = 7;
            this.lblStatWhiteValue.Text = "0";
            this.lblStatWhiteValue.TextAlign = ContentAlignment.MiddleLeft;

            // ردیف ۵ — وارونه
            this.lblStatUpsideTitle.BackColor = Color.FromArgb(46, 53, 67);
            this.lblStatUpsideTitle.Dock = DockStyle.Fill;
            this.lblStatUpsideTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblStatUpsideTitle.ForeColor = Color.FromArgb(200, 206, 218);
            this.lblStatUpsideTitle.Location = new Point(176, 100);
            this.lblStatUpsideTitle.Margin = new Padding(0, 1, 0, 1);
            this.lblStatUpsideTitle.Name = "lblStatUpsideTitle";
            this.lblStatUpsideTitle.Padding = new Padding(7, 0, 7, 0);
            this.lblStatUpsideTitle.Size = new Size(135, 22);
            this.lblStatUpsideTitle.TabIndex = 8;
            this.lblStatUpsideTitle.Text = "↻ وارونه";
            this.lblStatUpsideTitle.TextAlign = ContentAlignment.MiddleLeft;

            this.lblStatUpsideValue.BackColor = Color.FromArgb(46, 53, 67);
            this.lblStatUpsideValue.Dock = DockStyle.Fill;
            this.lblStatUpsideValue.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
            this.lblStatUpsideValue.ForeColor = Color.Gold;
            this.lblStatUpsideValue.Location = new Point(5, 100);
            this.lblStatUpsideValue.Margin = new Padding(0, 1, 0, 1);
            this.lblStatUpsideValue.Name = "lblStatUpsideValue";
            this.lblStatUpsideValue.Padding = new Padding(7, 0, 7, 0);
            this.lblStatUpsideValue.Size = new Size(171, 22);
            this.lblStatUpsideValue.TabIndex = 9;
            this.lblStatUpsideValue.Text = "0";
            this.lblStatUpsideValue.TextAlign = ContentAlignment.MiddleLeft;

            // ردیف ۶ — نخوانده
            this.lblStatUnreadTitle.BackColor = Color.FromArgb(38, 44, 56);
            this.lblStatUnreadTitle.Dock = DockStyle.Fill;
            this.lblStatUnreadTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblStatUnreadTitle.ForeColor = Color.FromArgb(200, 206, 218);
            this.lblStatUnreadTitle.Location = new Point(176, 124);
            this.lblStatUnreadTitle.Margin = new Padding(0, 1, 0, 1);
            this.lblStatUnreadTitle.Name = "lblStatUnreadTitle";
            this.lblStatUnreadTitle.Padding = new Padding(7, 0, 7, 0);
            this.lblStatUnreadTitle.Size = new Size(135, 22);
            this.lblStatUnreadTitle.TabIndex = 10;
            this.lblStatUnreadTitle.Text = "⚠ نخوانده";
            this.lblStatUnreadTitle.TextAlign = ContentAlignment.MiddleLeft;

            this.lblStatUnreadValue.BackColor = Color.FromArgb(38, 44, 56);
            this.lblStatUnreadValue.Dock = DockStyle.Fill;
            this.lblStatUnreadValue.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
            this.lblStatUnreadValue.ForeColor = Color.Tomato;
            this.lblStatUnreadValue.Location = new Point(5, 124);
            this.lblStatUnreadValue.Margin = new Padding(0, 1, 0, 1);
            this.lblStatUnreadValue.Name = "lblStatUnreadValue";
            this.lblStatUnreadValue.Padding = new Padding(7, 0, 7, 0);
            this.lblStatUnreadValue.Size = new Size(171, 22);
            this.lblStatUnreadValue.TabIndex = 11;
            this.lblStatUnreadValue.Text = "0";
            this.lblStatUnreadValue.TextAlign = ContentAlignment.MiddleLeft;

            // ردیف ۷ — نامعتبر
            this.lblStatInvalidTitle.BackColor = Color.FromArgb(46, 53, 67);
            this.lblStatInvalidTitle.Dock = DockStyle.Fill;
            this.lblStatInvalidTitle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.lblStatInvalidTitle.ForeColor = Color.FromArgb(200, 206, 218);
            this.lblStatInvalidTitle.Location = new Point(176, 148);
            this.lblStatInvalidTitle.Margin = new Padding(0, 1, 0, 1);
            this.lblStatInvalidTitle.Name = "lblStatInvalidTitle";
            this.lblStatInvalidTitle.Padding = new Padding(7, 0, 7, 0);
            this.lblStatInvalidTitle.Size = new Size(135, 22);
            this.lblStatInvalidTitle.TabIndex = 13;
            this.lblStatInvalidTitle.Text = "✖ نامعتبر";
            this.lblStatInvalidTitle.TextAlign = ContentAlignment.MiddleLeft;

            this.lblStatInvalidValue.BackColor = Color.FromArgb(46, 53, 67);
            this.lblStatInvalidValue.Dock = DockStyle.Fill;
            this.lblStatInvalidValue.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
            this.lblStatInvalidValue.ForeColor = Color.Orange;
            this.lblStatInvalidValue.Location = new Point(5, 148);
            this.lblStatInvalidValue.Margin = new Padding(0, 1, 0, 1);
            this.lblStatInvalidValue.Name = "lblStatInvalidValue";
            this.lblStatInvalidValue.Padding = new Padding(7, 0, 7, 0);
            this.lblStatInvalidValue.Size = new Size(171, 22);
            this.lblStatInvalidValue.TabIndex = 14;
            this.lblStatInvalidValue.Text = "0";
            this.lblStatInvalidValue.TextAlign = ContentAlignment.MiddleLeft;

            // ردیف ۸ — داوطلب اخیر
            this.lblStatLastDav.BackColor = Color.FromArgb(64, 52, 30);
            this.tlpStats.SetColumnSpan(this.lblStatLastDav, 2);
            this.lblStatLastDav.Dock = DockStyle.Fill;
            this.lblStatLastDav.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.lblStatLastDav.ForeColor = Color.FromArgb(255, 192, 255);
            this.lblStatLastDav.Location = new Point(5, 175);
            this.lblStatLastDav.Margin = new Padding(0, 4, 0, 0);
            this.lblStatLastDav.Name = "lblStatLastDav";
            this.lblStatLastDav.Padding = new Padding(7, 0, 7, 0);
            this.lblStatLastDav.Size = new Size(306, 26);
            this.lblStatLastDav.TabIndex = 12;
            this.lblStatLastDav.Text = "◉ داوطلب اخیر: —";
            this.lblStatLastDav.TextAlign = ContentAlignment.MiddleLeft;

            // splitContainerMain
            this.splitContainerMain.Dock = DockStyle.Fill;
            this.splitContainerMain.Location = new Point(0, 104);
            this.splitContainerMain.Margin = new Padding(2);
            this.splitContainerMain.Name = "splitContainerMain";
            this.splitContainerMain.Panel1.Controls.Add(this.grpPreview);
            this.splitContainerMain.Panel1.Padding = new Padding(5);
            this.splitContainerMain.Panel1.RightToLeft = RightToLeft.No;
            this.splitContainerMain.Panel2.Controls.Add(this.splitContainerLeft);
            this.splitContainerMain.Panel2.Padding = new Padding(5);
            this.splitContainerMain.Panel2.RightToLeft = RightToLeft.No;
            this.splitContainerMain.RightToLeft = RightToLeft.No;
            this.splitContainerMain.Size = new Size(873, 491);
            this.splitContainerMain.SplitterDistance = 544;
            this.splitContainerMain.SplitterWidth = 3;
            this.splitContainerMain.TabIndex = 0;

            // grpPreview
            this.grpPreview.BackColor = Color.FromArgb(224, 224, 224);
            this.grpPreview.Controls.Add(this.picPreview);
            this.grpPreview.Dock = DockStyle.Fill;
            this.grpPreview.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.grpPreview.Location = new Point(5, 5);
            this.grpPreview.Margin = new Padding(2);
            this.grpPreview.Name = "grpPreview";
            this.grpPreview.Padding = new Padding(7, 5, 7, 7);
            this.grpPreview.Size = new Size(534, 481);
            this.grpPreview.TabIndex = 0;
            this.grpPreview.TabStop = false;
            this.grpPreview.Text = "🖼 پیش‌نمایش پاسخنامه";

            // picPreview
            this.picPreview.BackColor = Color.WhiteSmoke;
            this.picPreview.Dock = DockStyle.Fill;
            this.picPreview.Location = new Point(7, 21);
            this.picPreview.Margin = new Padding(2);
            this.picPreview.Name = "picPreview";
            this.picPreview.Size = new Size(520, 453);
            this.picPreview.SizeMode = PictureBoxSizeMode.Zoom;
            this.picPreview.TabIndex = 0;
            this.picPreview.TabStop = false;

            // splitContainerLeft
            this.splitContainerLeft.Dock = DockStyle.Fill;
            this.splitContainerLeft.Location = new Point(5, 5);
            this.splitContainerLeft.Margin = new Padding(2);
            this.splitContainerLeft.Name = "splitContainerLeft";
            this.splitContainerLeft.Orientation = Orientation.Vertical;
            this.splitContainerLeft.Panel1.BackColor = Color.FromArgb(38, 44, 56);
            this.splitContainerLeft.Panel1.Controls.Add(this.tlpStats);
            this.splitContainerLeft.Panel1.Controls.Add(this.grpStats);
            this.splitContainerLeft.Panel1.RightToLeft = RightToLeft.Yes;
            this.splitContainerLeft.Panel2.Controls.Add(this.tabLeft);
            this.splitContainerLeft.Panel2.RightToLeft = RightToLeft.No;
            this.splitContainerLeft.Size = new Size(316, 481);
            this.splitContainerLeft.SplitterDistance = 227;
            this.splitContainerLeft.SplitterWidth = 2;
            this.splitContainerLeft.TabIndex = 0;

            // grpStats — عنوان نوار آمار نشست
            this.grpStats.BackColor = Color.Gray;
            this.grpStats.Dock = DockStyle.Top;
            this.grpStats.FlatStyle = FlatStyle.Flat;
            this.grpStats.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.grpStats.ForeColor = Color.White;
            this.grpStats.Location = new Point(0, 0);
            this.grpStats.Margin = new Padding(2);
            this.grpStats.Name = "grpStats";
            this.grpStats.Padding = new Padding(2);
            this.grpStats.RightToLeft = RightToLeft.Yes;
            this.grpStats.Size = new Size(316, 22);
            this.grpStats.TabIndex = 0;
            this.grpStats.TabStop = false;
            this.grpStats.Text = "▤ آمار این نشست";

            // tabLeft
            this.tabLeft.Appearance = TabAppearance.Buttons;
            this.tabLeft.Controls.Add(this.tabFixPage);
            this.tabLeft.Controls.Add(this.tabLogsPage);
            this.tabLeft.Dock = DockStyle.Fill;
            this.tabLeft.Font = new Font("Segoe UI", 9F);
            this.tabLeft.Location = new Point(0, 0);
            this.tabLeft.Margin = new Padding(2);
            this.tabLeft.Name = "tabLeft";
            this.tabLeft.SelectedIndex = 0;
            this.tabLeft.Size = new Size(316, 252);
            this.tabLeft.TabIndex = 0;

            // tabFixPage
            this.tabFixPage.Controls.Add(this.lstFixCandidates);
            this.tabFixPage.Controls.Add(this.pnlFixTop);
            this.tabFixPage.Location = new Point(4, 27);
            this.tabFixPage.Margin = new Padding(2);
            this.tabFixPage.Name = "tabFixPage";
            this.tabFixPage.Padding = new Padding(4, 3, 4, 3);
            this.tabFixPage.Size = new Size(308, 221);
            this.tabFixPage.TabIndex = 0;
            this.tabFixPage.Text = "📋 داوطلبان حوزه";

            // lstFixCandidates
            this.lstFixCandidates.Dock = DockStyle.Fill;
            this.lstFixCandidates.DrawMode = DrawMode.OwnerDrawVariable;
            this.lstFixCandidates.Font = new Font("Tahoma", 10.5F);
            this.lstFixCandidates.IntegralHeight = false;
            this.lstFixCandidates.ItemHeight = 22;
            this.lstFixCandidates.Location = new Point(4, 62);
            this.lstFixCandidates.Margin = new Padding(2);
            this.lstFixCandidates.Name = "lstFixCandidates";
            this.lstFixCandidates.Size = new Size(300, 156);
            this.lstFixCandidates.TabIndex = 0;
            this.lstFixCandidates.MouseClick += new MouseEventHandler(this.LstFixCandidates_MouseClick);
            this.lstFixCandidates.DrawItem += new DrawItemEventHandler(this.LstFixCandidates_DrawItem);
            this.lstFixCandidates.MeasureItem += new MeasureItemEventHandler(this.LstFixCandidates_MeasureItem);

            // pnlFixTop
            this.pnlFixTop.BackColor = SystemColors.InactiveBorder;
            this.pnlFixTop.Controls.Add(this.btnGetFix);
            this.pnlFixTop.Controls.Add(this.cmbFixView);
            this.pnlFixTop.Controls.Add(this.lblFixCountHeader);
            this.pnlFixTop.Dock = DockStyle.Top;
            this.pnlFixTop.Location = new Point(4, 3);
            this.pnlFixTop.Margin = new Padding(2);
            this.pnlFixTop.Name = "pnlFixTop";
            this.pnlFixTop.Size = new Size(300, 59);
            this.pnlFixTop.TabIndex = 1;

            // btnGetFix
            this.btnGetFix.BackColor = Color.FromArgb(41, 128, 185);
            this.btnGetFix.FlatStyle = FlatStyle.Flat;
            this.btnGetFix.ForeColor = Color.White;
            this.btnGetFix.Location = new Point(4, 3);
            this.btnGetFix.Margin = new Padding(2);
            this.btnGetFix.Name = "btnGetFix";
            this.btnGetFix.Size = new Size(122, 29);
            this.btnGetFix.TabIndex = 0;
            this.btnGetFix.Text = "🔄 بروزرسانی لیست";
            this.btnGetFix.UseVisualStyleBackColor = false;
            this.btnGetFix.Click += new EventHandler(this.BtnGetFix_Click);

            // cmbFixView
            this.cmbFixView.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbFixView.Font = new Font("Tahoma", 9F);
            this.cmbFixView.FormattingEnabled = true;
            this.cmbFixView.Items.AddRange(new object[] {
                "کمبودها",
                "حاضرها",
                "غایبها",
                "شماره جدید",
                "داوطلبان نامعتبر",
                "همه داوطلبان حوزه"});
            this.cmbFixView.Location = new Point(129, 5);
            this.cmbFixView.Name = "cmbFixView";
            this.cmbFixView.Size = new Size(169, 22);
            this.cmbFixView.TabIndex = 2;
            this.cmbFixView.SelectedIndexChanged += new EventHandler(this.CmbFixView_SelectedIndexChanged);

            // lblFixCountHeader
            this.lblFixCountHeader.AutoSize = true;
            this.lblFixCountHeader.Font = new Font("Tahoma", 9.5F, FontStyle.Bold);
            this.lblFixCountHeader.Location = new Point(7, 36);
            this.lblFixCountHeader.Margin = new Padding(2, 0, 2, 0);
            this.lblFixCountHeader.Name = "lblFixCountHeader";
            this.lblFixCountHeader.Size = new Size(76, 16);
            this.lblFixCountHeader.TabIndex = 1;
            this.lblFixCountHeader.Text = "تعداد: ۰ نفر";

            // tabLogsPage
            this.tabLogsPage.Controls.Add(this.lstLog);
            this.tabLogsPage.Location = new Point(4, 27);
            this.tabLogsPage.Margin = new Padding(2);
            this.tabLogsPage.Name = "tabLogsPage";
            this.tabLogsPage.Padding = new Padding(4, 3, 4, 3);
            this.tabLogsPage.Size = new Size(308, 213);
            this.tabLogsPage.TabIndex = 1;
            this.tabLogsPage.Text = "📝 لاگ سیستم";

            // lstLog
            this.lstLog.BorderStyle = BorderStyle.None;
            this.lstLog.Dock = DockStyle.Fill;
            this.lstLog.ItemHeight = 15;
            this.lstLog.Location = new Point(4, 3);
            this.lstLog.Margin = new Padding(2);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new Size(300, 207);
            this.lstLog.TabIndex = 0;

            // ScanControl
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.FromArgb(245, 247, 250);
            this.Controls.Add(this.splitContainerMain);
            this.Controls.Add(this.pnlTop);
            this.Font = new Font("Segoe UI", 10F);
            this.Margin = new Padding(2);
            this.Name = "ScanControl";
            this.RightToLeft = RightToLeft.Yes;
            this.Size = new Size(873, 595);

            this.pnlTop.ResumeLayout(false);
            this.pnlAction.ResumeLayout(false);
            this.pnlAction.PerformLayout();
            this.tlpStats.ResumeLayout(false);
            this.splitContainerMain.Panel1.ResumeLayout(false);
            this.splitContainerMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerMain)).EndInit();
            this.splitContainerMain.ResumeLayout(false);
            this.grpPreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picPreview)).EndInit();
            this.splitContainerLeft.Panel1.ResumeLayout(false);
            this.splitContainerLeft.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerLeft)).EndInit();
            this.splitContainerLeft.ResumeLayout(false);
            this.tabLeft.ResumeLayout(false);
            this.tabFixPage.ResumeLayout(false);
            this.pnlFixTop.ResumeLayout(false);
            this.pnlFixTop.PerformLayout();
            this.tabLogsPage.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private Panel pnlTop;
        private Panel pnlAction;
        private Label lblTitle;
        private Label lblAzmon;
        private ComboBox comboBoxAzmon;
        private CheckBox chkAllowOutOfRange;
        private Label lblHozeInfo;
        private Label lblHozeRange;
        private Label lblScanner;
        private TableLayoutPanel tlpStats;
        private Label lblStatHozeTitle;
        private Label lblStatHozeValue;
        private Label lblStatCorrectTitle;
        private Label lblStatCorrectValue;
        private Label lblStatSentTitle;
        private Label lblStatSentValue;
        private Label lblStatWhiteTitle;
        private Label lblStatWhiteValue;
        private Label lblStatUpsideTitle;
        private Label lblStatUpsideValue;
        private Label lblStatUnreadTitle;
        private Label lblStatUnreadValue;
        private Label lblStatInvalidTitle;
        private Label lblStatInvalidValue;
        private Label lblStatLastDav;
        private SplitContainer splitContainerMain;
        private GroupBox grpPreview;
        private SplitContainer splitContainerLeft;
        private GroupBox grpStats;
        private TabControl tabLeft;
        private TabPage tabFixPage;
        private Panel pnlFixTop;
        private Button btnGetFix;
        private ComboBox cmbFixView;
        private Label lblFixCountHeader;
        private TabPage tabLogsPage;

        /// <summary>
        /// One row of the side list, in one of three forms: a chunk header (IsHeader, Key,
        /// Expanded), a plain message (IsPlain with Text), or a dav entry (Dav with Text).
        /// </summary>
        private sealed class DavListRow
        {
            public bool IsHeader { get; set; }
            public bool IsPlain { get; set; }
            public bool Expanded { get; set; }
            public string Key { get; set; }
            public int Dav { get; set; }
            public string Text { get; set; }
        }
    }
}
