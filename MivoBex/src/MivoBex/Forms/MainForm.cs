/*
 * Runs the main window: a sidebar of navigation buttons swaps one content panel between page
 * controls that are created on first use and then kept, while a strip at the top follows the
 * scanner's state. The constructor that takes a user styles the sidebar and subscribes to
 * ScannerPresence.Changed. Load binds the UI and shows the scanner test page, then queues
 * LoadDataAsync, scanner startup and the what's-new dialog. LoadDataAsync fills _azmonList and
 * _currentAzmonId, and these two values plus _user are passed to each page control when it is
 * built or shown. Every page switch first copies the scan page's chosen exam back into
 * _currentAzmonId.
 */
using System.ComponentModel;
using System.Data;
using MivoBex.Classes;
using MivoBex.Controls;
using MivoBex.Services;
using MivoBex.Utilities;

namespace MivoBex.Forms
{
    public class MainForm : Form
    {
        private ILogger? _logger;
        /// <summary>
        /// LoadDataAsync assigns a whole new list here rather than changing the old one. It then
        /// calls SetupData again on the scan, verify and reports pages if they already exist, so
        /// those pages are handed the new list.
        /// </summary>
        public List<AzmonItem> _azmonList { get; set; } = new List<AzmonItem>();
        /// <summary>
        /// Zero means no exam is chosen yet. The correction, unread, reports and tools pages then
        /// fall back to the id of the first entry in _azmonList.
        /// </summary>
        public int _currentAzmonId { get; set; }

        /// <summary>
        /// Each page is created on first display by its Get method and reused afterwards.
        /// verifyControl has type UserControl and is cast to VerifyControl wherever data is set.
        /// </summary>
        private ScannerTestControl? scannerTestControl;
        private ScanControl? scanControl;
        private UserControl? verifyControl;
        private BarcodeCorrectionDialog? correctionControl;
        private UnreadSheetsControl? unreadControl;
        private SettingsControl? settingsControl;
        private ReportsControl? reportsControl;
        private ToolsControl? toolsControl;

        /// <summary>
        /// Null only after the parameterless constructor. The user constructor replaces a null
        /// argument with a placeholder whose HozeId is 0.
        /// </summary>
        private Classes.User? _user;

        private IContainer? components = null;
        private Label lblUserInfo;
        private Panel sidebarPanel;
        private Label lblAppTitle;
        private PictureBox picLogo;
        private Panel separator1;
        private Button btnScannerTest;
        private Button btnScan;
        private Button btnVerify;
        private Button btnCorrection;
        private Button btnUnread;
        private Button btnTools;
        private Button btnSettings;
        private Button btnReports;
        private Panel separator2;
        private Button btnExit;
        private Panel contentPanel;
        private Panel pnlScannerBanner;
        private Label lblScannerBanner;

        /// <summary>
        /// Builds the layout only. _logger and _user stay null, and no scanner subscription is
        /// made.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        public MainForm(Classes.User user) : this()
        {
            // At design time the form stops here, before the logger, session data or the static
            // scanner service are touched.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            _logger = LoggerHelper.GetLogger("MainForm");
            _user = user ?? new Classes.User(0, "", "", 0, "", "");

            StyleSidebar();
            // With a HozeId of 0, as with the placeholder user, the user info strip keeps the
            // empty text it gets from InitializeComponent.
            if (_user.HozeId > 0) lblUserInfo.Text = $"👤 {_user.Username}  |  🏢 {_user.HozeName}  |  🆔 {_user.HozeId}";

            // ScannerPresence is static, so this handler stays attached until MainForm_FormClosed
            // removes it.
            ScannerPresence.Changed += ScannerPresence_Changed;
            FormClosed += MainForm_FormClosed;
            ApplyScannerBanner();
        }

        private async void MainForm_Load(object? sender, EventArgs e)
        {
            if (DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            ScannerPresence.BindUi(this);
            ApplyScannerBanner();
            LoadDefaultPage();
            // BeginInvoke posts this work to the message queue, so Load returns and the default
            // page can paint before the exam list arrives. The order is fixed: data first, then
            // scanner startup, then the what's-new dialog.
            BeginInvoke(new Action(async () =>
            {
                await LoadDataAsync();
                ScannerPresence.EnsureStarted();
                WhatsNewForm.ShowIfNeeded(this);
            }));
        }

        private void MainForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            ScannerPresence.Changed -= ScannerPresence_Changed;
        }

        /// <summary>
        /// Changed may be raised from another thread. The handler re-posts itself to the UI thread,
        /// and returns early once the form is disposed so nothing is invoked on a dead handle.
        /// </summary>
        private void ScannerPresence_Changed(object? sender, EventArgs e)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ScannerPresence_Changed(sender, e)));
                return;
            }

            ApplyScannerBanner();
        }

        /// <summary>
        /// Both the banner panel and its label route clicks here. The new state comes back through
        /// Changed, not from this call.
        /// </summary>
        private void LblScannerBanner_Click(object? sender, EventArgs e)
        {
            ScannerPresence.BindUi(this);
            ScannerPresence.Recheck();
        }

        /// <summary>
        /// Connected hides the banner. NotFound and NeedsUserRetry show a red retry message, and
        /// Checking shows an orange searching message. Any other state hides the banner.
        /// </summary>
        private void ApplyScannerBanner()
        {
            if (pnlScannerBanner == null || lblScannerBanner == null)
                return;

            switch (ScannerPresence.State)
            {
                case ScannerPresenceState.Connected:
                    pnlScannerBanner.Visible = false;
                    break;
                case ScannerPresenceState.NotFound:
                case ScannerPresenceState.NeedsUserRetry:
                    pnlScannerBanner.Visible = true;
                    pnlScannerBanner.BackColor = Color.FromArgb(255, 235, 238);
                    lblScannerBanner.ForeColor = Color.FromArgb(176, 0, 32);
                    lblScannerBanner.Text = "لطفاً از روشن بودن اسکنر و وصل بودن کابل‌ها مطمئن شوید — دوباره تلاش کنید";
                    break;
                case ScannerPresenceState.Checking:
                    pnlScannerBanner.Visible = true;
                    pnlScannerBanner.BackColor = Color.FromArgb(255, 243, 224);
                    lblScannerBanner.ForeColor = Color.FromArgb(230, 126, 34);
                    lblScannerBanner.Text = "در حال یافتن اسکنر متصل...";
                    break;
                default:
                    pnlScannerBanner.Visible = false;
                    break;
            }
        }

        /// <summary>
        /// Returns true when _azmonList is ready and has been pushed to the existing pages. It
        /// returns false after showing an alert, either when an unprivileged user gets no exams or
        /// when any step throws.
        /// </summary>
        public async Task<bool> LoadDataAsync()
        {
            try
            {
                _logger?.Info("در حال بارگذاری لیست آزمون‌ها از سرور/دیتابیس...");

                // Call Azmon List service using DataManager
                List<List<object>> result = await DataManager.LoadAzmonAsync(_user?.HozeId ?? 0, _currentAzmonId);

                // When a privileged user gets no rows, the list becomes the single free exam, and
                // it is selected by setting _currentAzmonId to FreeExamId. Anyone else gets an
                // alert, and _azmonList stays as it was.
                if (result == null || result.Count == 0)
                {
                    if (UserPrivileges.IsPrivileged(_user))
                    {
                        _logger?.Info("کاربر ویژه بدون آزمون سرور — قرائت آزاد فعال شد");
                        _azmonList = new List<AzmonItem> { UserPrivileges.CreateFreeExam() };
                        _currentAzmonId = UserPrivileges.FreeExamId;
                    }
                    else
                    {
                        _logger?.Warning("هیچ آزمونی یافت نشد");
                        AlertDialog.Show(
                            "آزمونی برای این حوزه پیدا نشد.\n" +
                            "اگر آزمون تعریف نشده، از سامانه تعریف کنید.\n" +
                            "اگر تعریف شده، اتصال را بررسی کنید.",
                            "آزمون یافت نشد");
                        return false;
                    }
                }
                else
                {
                    // Each row is read by position: 0 is the id, 1 the date, 2 the name and 3 the
                    // active flag. For example, the row {5, d, "n", true} becomes AzmonId 5. A
                    // value that cannot be converted throws, and the catch below handles it.
                    _azmonList = result.Select(a => new AzmonItem
                    {
                        AzmonId = Convert.ToInt32(a[0]),
                        Tarikh = a[1]?.ToString(),
                        AzmonName = a[2]?.ToString(),
                        IsActive = Convert.ToBoolean(a[3])
                    }).ToList();

                    // The free exam goes to index 0, so when nothing is selected yet, the step
                    // below picks it as the default.
                    if (UserPrivileges.IsPrivileged(_user) && !_azmonList.Any(a => a.AzmonId == UserPrivileges.FreeExamId))
                        _azmonList.Insert(0, UserPrivileges.CreateFreeExam());
                }

                _logger?.Info($"تعداد {_azmonList.Count} آزمون با موفقیت بارگذاری شد.");

                // Data for the exam ids is fetched only for a real HozeId above 0. The backfill
                // runs for every exam in the list either way.
                List<int> azmonIds = _azmonList.Select(a => a.AzmonId).ToList();
                if (_user != null && _user.HozeId > 0)
                    await DataManager.LoadDavAsync(azmonIds, _user.HozeId);
                foreach (var apaz in _azmonList)
                    DataManager.BackfillDavFromPas(apaz.AzmonId);

                // An existing selection is kept as it is, even if that id is no longer in the new
                // list.
                if (_azmonList.Count > 0 && _currentAzmonId == 0)
                {
                    _currentAzmonId = _azmonList[0].AzmonId;

                }

                // Propagate User and AzmonList to child controls
                if (scanControl != null) scanControl.SetupData(_azmonList, _user);
                // Pages not created yet get the same data from their Get method when first shown.
                if (verifyControl is VerifyControl verify) verify.SetupData(_azmonList, _user);
                if (reportsControl != null) reportsControl.SetupData(_azmonList, _user, _currentAzmonId);

                return true;
            }
            catch (Exception dbEx)
            {
                // Any failure, from the service call, the row conversion or the later loads, ends
                // up here, so the caller sees false instead of an exception.
                _logger?.Error($"خطا در بارگذاری داده‌های آزمون", dbEx);
                AlertDialog.Show("خطا در دریافت لیست آزمون:\n" + dbEx.Message, "آزمون یافت نشد");
                return false;
            }
        }

        /// <summary>
        /// Page 0 is the scanner test page.
        /// </summary>
        private void LoadDefaultPage()
        {
            ShowPage(0);
            HighlightButton(btnScannerTest);
        }

        /// <summary>
        /// The exit button has no Tag. It clears the stored session and quits only after the user
        /// answers Yes. Every other button maps its Tag to a page index through UiGlyphs.PageTagOf.
        /// </summary>
        private void SidebarButton_Click(object? sender, EventArgs e)
        {
            if (sender is not Button btn)
                return;

            if (btn == btnExit)
            {
                if (MessageBox.Show("با خروج، نشست ورود پاک می‌شود و دفعه بعد باید دوباره وارد شوید.\nآیا مطمئن هستید؟",
                    "خروج از حساب", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    SessionStore.Clear();
                    Application.Exit();
                }
                return;
            }

            if (btn.Tag != null && UiGlyphs.PageTagOf(btn) is int pageIndex)
            {
                ShowPage(pageIndex);
                HighlightButton(btn);
            }
        }

        private void ShowPage(int pageIndex)
        {
            // Capture current azmon before leaving scan
            if (scanControl != null && scanControl is ScanControl scan)
                _currentAzmonId = scan.CurrentAzmonId;

            // Indexes follow the button Tags, not the sidebar order: unread is 7 even though it
            // sits fourth in the sidebar. An index outside 0 to 7 leaves the current page in
            // place.
            switch (pageIndex)
            {
                case 0: SwitchContent(GetScannerTestControl()); break;
                case 1: SwitchContent(GetScanControl()); break;
                case 2: SwitchContent(GetVerifyControl()); break;
                case 3: SwitchContent(GetCorrectionControl()); break;
                case 4: SwitchContent(GetSettingsControl()); break;
                case 5: SwitchContent(GetReportsControl()); break;
                case 6: SwitchContent(GetToolsControl()); break;
                case 7: SwitchContent(GetUnreadControl()); break;
            }
        }

        /// <summary>
        /// Clear only removes the old page from the panel. It does not dispose it, so the cached
        /// instance can be added back later. A null control leaves the current page showing.
        /// </summary>
        private void SwitchContent(UserControl? control)
        {
            if (control == null) return;

            contentPanel.Controls.Clear();
            control.Dock = DockStyle.Fill;
            contentPanel.Controls.Add(control);
        }

        /// <summary>
        /// Sets the label, glyph and accent colour for each navigation entry, and uses the theme
        /// danger colour for exit.
        /// </summary>
        private void StyleSidebar()
        {
            UiGlyphs.StyleNavButton(btnScannerTest, UiGlyphs.Scan, "تست اسکنر", Color.FromArgb(41, 128, 185));
            UiGlyphs.StyleNavButton(btnScan, UiGlyphs.Document, "قرائت پاسخنامه", Color.FromArgb(39, 174, 96));
            UiGlyphs.StyleNavButton(btnVerify, UiGlyphs.Completed, "کنترل قرائت", Color.FromArgb(22, 160, 133));
            UiGlyphs.StyleNavButton(btnCorrection, UiGlyphs.Contact, "داوطلب‌دهی خالی", Color.FromArgb(230, 126, 34));
            UiGlyphs.StyleNavButton(btnUnread, UiGlyphs.Unread, "پاسخنامه نخوانده", Color.FromArgb(192, 57, 43));
            UiGlyphs.StyleNavButton(btnTools, UiGlyphs.Repair, "ابزارهای مدیریت", Color.FromArgb(142, 68, 173));
            UiGlyphs.StyleNavButton(btnSettings, UiGlyphs.Settings, "تنظیمات", Color.FromArgb(127, 140, 141));
            UiGlyphs.StyleNavButton(btnReports, UiGlyphs.Chart, "گزارش‌گیری", Color.FromArgb(241, 196, 15));
            UiGlyphs.StyleNavButton(btnExit, UiGlyphs.Leave, "خروج از برنامه", ThemeManager.DangerColor);
        }

        /// <summary>
        /// Every button is reset first, so only one button looks active at a time.
        /// </summary>
        private void HighlightButton(Button activeBtn)
        {
            ResetAllButtons();
            activeBtn.BackColor = ThemeManager.AccentColor;
            activeBtn.ForeColor = Color.White;
            activeBtn.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            activeBtn.Image = null;
        }

        /// <summary>
        /// The exit button keeps its own colours. Only its font, image and alignment are reset.
        /// </summary>
        private void ResetAllButtons()
        {
            foreach (Control c in sidebarPanel.Controls)
            {
                if (c is Button btn && btn != btnExit)
                {
                    btn.BackColor = ThemeManager.SidebarButtonColor;
                    btn.ForeColor = ThemeManager.TextColor;
                    btn.Font = new Font("Segoe UI", 10, FontStyle.Bold);
                    btn.Image = null;
                    btn.TextAlign = ContentAlignment.MiddleRight;
                }
                else if (c is Button exitBtn && exitBtn == btnExit)
                {
                    exitBtn.Font = new Font("Segoe UI", 10, FontStyle.Bold);
                    exitBtn.Image = null;
                    exitBtn.TextAlign = ContentAlignment.MiddleRight;
                }
            }
        }

        private UserControl? GetScannerTestControl()
        {
            if (scannerTestControl == null)
                scannerTestControl = new ScannerTestControl();
            return scannerTestControl;
        }

        /// <summary>
        /// The scan page receives the list and user only when it is created. Later updates reach it
        /// through LoadDataAsync.
        /// </summary>
        private UserControl? GetScanControl()
        {
            if (scanControl == null)
            {
                scanControl = new ScanControl();
                scanControl.SetupData(_azmonList, _user);
            }
            return scanControl;
        }

        /// <summary>
        /// Unlike the scan page, the verify page is given the current list and user every time it
        /// is shown.
        /// </summary>
        private UserControl? GetVerifyControl()
        {
            if (verifyControl == null)
            {
                VerifyControl vc = new VerifyControl();
                vc.SetupData(_azmonList, _user);
                verifyControl = vc;
            }
            else if (verifyControl is VerifyControl existing)
            {
                existing.SetupData(_azmonList, _user);
            }
            return verifyControl;
        }

        private UserControl? GetCorrectionControl()
        {
            int azmonId = _currentAzmonId;
            if (azmonId == 0 && _azmonList != null && _azmonList.Count > 0)
                azmonId = _azmonList[0].AzmonId;

            // The CloseRequested handler is attached once, when the page is created, and returns
            // the user to the scanner test page. _user is assumed non-null here, which the user
            // constructor ensures.
            if (correctionControl == null)
            {
                correctionControl = new BarcodeCorrectionDialog();
                correctionControl.CloseRequested += (s, e) => { ShowPage(0); HighlightButton(btnScannerTest); };
            }
            correctionControl.SetupData(azmonId, _user!.HozeId, _user);
            return correctionControl;
        }

        private UserControl? GetUnreadControl()
        {
            int azmonId = _currentAzmonId;
            if (azmonId == 0 && _azmonList != null && _azmonList.Count > 0)
                azmonId = _azmonList[0].AzmonId;

            // Same pattern as the correction page: created once with a close handler, then given
            // fresh data every time it is shown.
            if (unreadControl == null)
            {
                unreadControl = new UnreadSheetsControl();
                unreadControl.CloseRequested += (s, e) =>
                {
                    ShowPage(0);
                    HighlightButton(btnScannerTest);
                };
            }

            unreadControl.SetupData(azmonId, _user!.HozeId, _user);
            return unreadControl;
        }

        private UserControl? GetSettingsControl()
        {
            // The settings page is reused, but its version text is refreshed on each display.
            settingsControl ??= new SettingsControl();
            settingsControl.RefreshVersionInfo();
            return settingsControl;
        }

        private UserControl? GetReportsControl()
        {
            // The reports page gets the fallback exam id on every display. For example, with
            // _currentAzmonId at 0 and a list starting with id 12, it receives 12.
            reportsControl ??= new ReportsControl();
            int azmonId = _currentAzmonId;
            if (azmonId == 0 && _azmonList != null && _azmonList.Count > 0)
                azmonId = _azmonList[0].AzmonId;
            reportsControl.SetupData(_azmonList, _user, azmonId);
            return reportsControl;
        }

        private UserControl? GetToolsControl()
        {
            // Like reports, the tools page is created once and given the list, the user and the
            // fallback exam id on every display.
            if (toolsControl == null)
                toolsControl = new ToolsControl();
            int azmonId = _currentAzmonId;
            if (azmonId == 0 && _azmonList != null && _azmonList.Count > 0)
                azmonId = _azmonList[0].AzmonId;
            toolsControl.SetupData(_azmonList, _user, azmonId);
            return toolsControl;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout in code. Docking is applied in reverse order of addition, so the user
        /// info strip sits at the very top, the scanner banner below it, the sidebar on the right,
        /// and the content panel fills the rest. Each navigation button's Tag holds its page index
        /// for SidebarButton_Click.
        /// </summary>
        private void InitializeComponent()
        {
            lblUserInfo = new Label();
            sidebarPanel = new Panel();
            lblAppTitle = new Label();
            picLogo = new PictureBox();
            separator1 = new Panel();
            btnScannerTest = new Button();
            btnScan = new Button();
            btnVerify = new Button();
            btnCorrection = new Button();
            btnUnread = new Button();
            btnTools = new Button();
            btnSettings = new Button();
            btnReports = new Button();
            separator2 = new Panel();
            btnExit = new Button();
            contentPanel = new Panel();
            pnlScannerBanner = new Panel();
            lblScannerBanner = new Label();
            sidebarPanel.SuspendLayout();
            ((ISupportInitialize)picLogo).BeginInit();
            pnlScannerBanner.SuspendLayout();
            SuspendLayout();
            // 
            // lblUserInfo
            // 
            lblUserInfo.BackColor = Color.FromArgb(52, 73, 94);
            lblUserInfo.Dock = DockStyle.Top;
            lblUserInfo.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold, GraphicsUnit.Point);
            lblUserInfo.ForeColor = Color.Yellow;
            lblUserInfo.Location = new Point(0, 0);
            lblUserInfo.Margin = new Padding(2, 0, 2, 0);
            lblUserInfo.Name = "lblUserInfo";
            lblUserInfo.Padding = new Padding(0, 0, 7, 0);
            lblUserInfo.RightToLeft = RightToLeft.Yes;
            lblUserInfo.Size = new Size(1062, 27);
            lblUserInfo.TabIndex = 2;
            lblUserInfo.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // sidebarPanel
            // 
            sidebarPanel.BackColor = Color.FromArgb(235, 240, 245);
            sidebarPanel.Controls.Add(lblAppTitle);
            sidebarPanel.Controls.Add(picLogo);
            sidebarPanel.Controls.Add(separator1);
            sidebarPanel.Controls.Add(btnScannerTest);
            sidebarPanel.Controls.Add(btnScan);
            sidebarPanel.Controls.Add(btnVerify);
            sidebarPanel.Controls.Add(btnCorrection);
            sidebarPanel.Controls.Add(btnUnread);
            sidebarPanel.Controls.Add(btnTools);
            sidebarPanel.Controls.Add(btnSettings);
            sidebarPanel.Controls.Add(btnReports);
            sidebarPanel.Controls.Add(separator2);
            sidebarPanel.Controls.Add(btnExit);
            sidebarPanel.Dock = DockStyle.Right;
            sidebarPanel.Location = new Point(891, 59);
            sidebarPanel.Margin = new Padding(2);
            sidebarPanel.Name = "sidebarPanel";
            sidebarPanel.Padding = new Padding(7, 5, 7, 7);
            sidebarPanel.Size = new Size(171, 571);
            sidebarPanel.TabIndex = 0;
            // 
            // lblAppTitle
            // 
            lblAppTitle.AutoSize = true;
            lblAppTitle.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            lblAppTitle.ForeColor = Color.FromArgb(44, 62, 80);
            lblAppTitle.Location = new Point(7, 63);
            lblAppTitle.Margin = new Padding(2, 0, 2, 0);
            lblAppTitle.Name = "lblAppTitle";
            lblAppTitle.Size = new Size(126, 19);
            lblAppTitle.TabIndex = 0;
            lblAppTitle.Text = "سیستم قرائت OMR";
            // 
            // picLogo
            // 
            picLogo.Image = Properties.Resources.Icon;
            picLogo.Location = new Point(46, 4);
            picLogo.Margin = new Padding(2);
            picLogo.Name = "picLogo";
            picLogo.Size = new Size(65, 56);
            picLogo.SizeMode = PictureBoxSizeMode.StretchImage;
            picLogo.TabIndex = 1;
            picLogo.TabStop = false;
            // 
            // separator1
            // 
            separator1.BackColor = Color.Gold;
            separator1.Location = new Point(7, 85);
            separator1.Margin = new Padding(2);
            separator1.Name = "separator1";
            separator1.Size = new Size(157, 5);
            separator1.TabIndex = 2;
            // 
            // btnScannerTest
            // 
            btnScannerTest.BackColor = Color.FromArgb(247, 249, 252);
            btnScannerTest.FlatAppearance.BorderSize = 0;
            btnScannerTest.FlatStyle = FlatStyle.Flat;
            btnScannerTest.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            btnScannerTest.ForeColor = Color.FromArgb(44, 62, 80);
            btnScannerTest.Location = new Point(7, 95);
            btnScannerTest.Margin = new Padding(2);
            btnScannerTest.Name = "btnScannerTest";
            btnScannerTest.Padding = new Padding(7, 0, 5, 0);
            btnScannerTest.Size = new Size(157, 38);
            btnScannerTest.TabIndex = 3;
            btnScannerTest.Tag = 0;
            btnScannerTest.Text = "🖨\uFE0F  تست اسکنر";
            btnScannerTest.UseVisualStyleBackColor = false;
            btnScannerTest.Click += SidebarButton_Click;
            // 
            // btnScan
            // 
            btnScan.BackColor = Color.FromArgb(247, 249, 252);
            btnScan.FlatAppearance.BorderSize = 0;
            btnScan.FlatStyle = FlatStyle.Flat;
            btnScan.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            btnScan.ForeColor = Color.FromArgb(44, 62, 80);
            btnScan.Location = new Point(7, 137);
            btnScan.Margin = new Padding(2);
            btnScan.Name = "btnScan";
            btnScan.Padding = new Padding(7, 0, 5, 0);
            btnScan.Size = new Size(157, 38);
            btnScan.TabIndex = 4;
            btnScan.Tag = 1;
            btnScan.Text = "📄  قرائت پاسخنامه";
            btnScan.UseVisualStyleBackColor = false;
            btnScan.Click += SidebarButton_Click;
            // 
            // btnVerify
            // 
            btnVerify.BackColor = Color.FromArgb(247, 249, 252);
            btnVerify.FlatAppearance.BorderSize = 0;
            btnVerify.FlatStyle = FlatStyle.Flat;
            btnVerify.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            btnVerify.ForeColor = Color.FromArgb(44, 62, 80);
            btnVerify.Location = new Point(7, 178);
            btnVerify.Margin = new Padding(2);
            btnVerify.Name = "btnVerify";
            btnVerify.Padding = new Padding(7, 0, 5, 0);
            btnVerify.Size = new Size(157, 38);
            btnVerify.TabIndex = 5;
            btnVerify.Tag = 2;
            btnVerify.Text = "✅  کنترل قرائت";
            btnVerify.UseVisualStyleBackColor = false;
            btnVerify.Click += SidebarButton_Click;
            // 
            // btnCorrection
            // 
            btnCorrection.BackColor = Color.FromArgb(247, 249, 252);
            btnCorrection.FlatAppearance.BorderSize = 0;
            btnCorrection.FlatStyle = FlatStyle.Flat;
            btnCorrection.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            btnCorrection.ForeColor = Color.FromArgb(44, 62, 80);
            btnCorrection.Location = new Point(7, 220);
            btnCorrection.Margin = new Padding(2);
            btnCorrection.Name = "btnCorrection";
            btnCorrection.Padding = new Padding(7, 0, 5, 0);
            btnCorrection.Size = new Size(157, 38);
            btnCorrection.TabIndex = 6;
            btnCorrection.Tag = 3;
            btnCorrection.Text = "👤  داوطلب\u200Cدهی خالی";
            btnCorrection.UseVisualStyleBackColor = false;
            btnCorrection.Click += SidebarButton_Click;
            // 
            // btnUnread
            // 
            btnUnread.BackColor = Color.FromArgb(247, 249, 252);
            btnUnread.FlatAppearance.BorderSize = 0;
            btnUnread.FlatStyle = FlatStyle.Flat;
            btnUnread.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            btnUnread.ForeColor = Color.FromArgb(44, 62, 80);
            btnUnread.Location = new Point(7, 261);
            btnUnread.Margin = new Padding(2);
            btnUnread.Name = "btnUnread";
            btnUnread.Padding = new Padding(7, 0, 5, 0);
            btnUnread.Size = new Size(157, 38);
            btnUnread.TabIndex = 12;
            btnUnread.Tag = 7;
            btnUnread.Text = "📄  پاسخنامه نخوانده";
            btnUnread.UseVisualStyleBackColor = false;
            btnUnread.Click += SidebarButton_Click;
            // 
            // btnTools
            // 
            btnTools.BackColor = Color.FromArgb(247, 249, 252);
            btnTools.FlatAppearance.BorderSize = 0;
            btnTools.FlatStyle = FlatStyle.Flat;
            btnTools.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            btnTools.ForeColor = Color.FromArgb(44, 62, 80);
            btnTools.Location = new Point(7, 302);
            btnTools.Margin = new Padding(2);
            btnTools.Name = "btnTools";
            btnTools.Padding = new Padding(7, 0, 5, 0);
            btnTools.Size = new Size(157, 38);
            btnTools.TabIndex = 11;
            btnTools.Tag = 6;
            btnTools.Text = "🧰  ابزارهای مدیریت";
            btnTools.UseVisualStyleBackColor = false;
            btnTools.Click += SidebarButton_Click;
            // 
            // btnSettings
            // 
            btnSettings.BackColor = Color.FromArgb(247, 249, 252);
            btnSettings.FlatAppearance.BorderSize = 0;
            btnSettings.FlatStyle = FlatStyle.Flat;
            btnSettings.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            btnSettings.ForeColor = Color.FromArgb(44, 62, 80);
            btnSettings.Location = new Point(7, 343);
            btnSettings.Margin = new Padding(2);
            btnSettings.Name = "btnSettings";
            btnSettings.Padding = new Padding(7, 0, 5, 0);
            btnSettings.Size = new Size(157, 38);
            btnSettings.TabIndex = 7;
            btnSettings.Tag = 4;
            btnSettings.Text = "⚙\uFE0F  تنظیمات";
            btnSettings.UseVisualStyleBackColor = false;
            btnSettings.Click += SidebarButton_Click;
            // 
            // btnReports
            // 
            btnReports.BackColor = Color.FromArgb(247, 249, 252);
            btnReports.FlatAppearance.BorderSize = 0;
            btnReports.FlatStyle = FlatStyle.Flat;
            btnReports.Font = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point);
            btnReports.ForeColor = Color.FromArgb(44, 62, 80);
            btnReports.Location = new Point(7, 385);
            btnReports.Margin = new Padding(2);
            btnReports.Name = "btnReports";
            btnReports.Padding = new Padding(7, 0, 5, 0);
            btnReports.Size = new Size(157, 38);
            btnReports.TabIndex = 8;
            btnReports.Tag = 5;
            btnReports.Text = "📊  گزارش\u200Cگیری";
            btnReports.UseVisualStyleBackColor = false;
            btnReports.Click += SidebarButton_Click;
            // 
            // separator2
            // 
            separator2.BackColor = Color.Gray;
            separator2.Location = new Point(7, 428);
            separator2.Margin = new Padding(2);
            separator2.Name = "separator2";
            separator2.Size = new Size(157, 4);
            separator2.TabIndex = 9;
            // 
            // btnExit
            // 
            btnExit.BackColor = Color.LavenderBlush;
            btnExit.FlatAppearance.BorderSize = 0;
            btnExit.FlatStyle = FlatStyle.Flat;
            btnExit.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold, GraphicsUnit.Point);
            btnExit.ForeColor = Color.FromArgb(192, 0, 0);
            btnExit.Location = new Point(7, 437);
            btnExit.Margin = new Padding(2);
            btnExit.Name = "btnExit";
            btnExit.Padding = new Padding(7, 0, 5, 0);
            btnExit.Size = new Size(157, 38);
            btnExit.TabIndex = 10;
            btnExit.Text = "🚪  خروج از برنامه";
            btnExit.UseVisualStyleBackColor = false;
            btnExit.Click += SidebarButton_Click;
            // 
            // contentPanel
            // 
            contentPanel.BackColor = Color.FromArgb(245, 247, 250);
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.Location = new Point(0, 59);
            contentPanel.Margin = new Padding(2);
            contentPanel.Name = "contentPanel";
            contentPanel.Padding = new Padding(7, 4, 7, 5);
            contentPanel.Size = new Size(891, 571);
            contentPanel.TabIndex = 1;
            // 
            // pnlScannerBanner
            // 
            pnlScannerBanner.BackColor = Color.FromArgb(255, 243, 224);
            pnlScannerBanner.Controls.Add(lblScannerBanner);
            pnlScannerBanner.Cursor = Cursors.Hand;
            pnlScannerBanner.Dock = DockStyle.Top;
            pnlScannerBanner.Location = new Point(0, 27);
            pnlScannerBanner.Name = "pnlScannerBanner";
            pnlScannerBanner.Size = new Size(1062, 32);
            pnlScannerBanner.TabIndex = 3;
            pnlScannerBanner.Click += LblScannerBanner_Click;
            // 
            // lblScannerBanner
            // 
            lblScannerBanner.Cursor = Cursors.Hand;
            lblScannerBanner.Dock = DockStyle.Fill;
            lblScannerBanner.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold, GraphicsUnit.Point);
            lblScannerBanner.ForeColor = Color.FromArgb(230, 126, 34);
            lblScannerBanner.Location = new Point(0, 0);
            lblScannerBanner.Name = "lblScannerBanner";
            lblScannerBanner.Size = new Size(1062, 32);
            lblScannerBanner.TabIndex = 0;
            lblScannerBanner.Text = "در حال یافتن اسکنر متصل...";
            lblScannerBanner.TextAlign = ContentAlignment.MiddleCenter;
            lblScannerBanner.Click += LblScannerBanner_Click;
            // 
            // MainForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(245, 247, 250);
            ClientSize = new Size(1062, 630);
            Controls.Add(contentPanel);
            Controls.Add(sidebarPanel);
            Controls.Add(pnlScannerBanner);
            Controls.Add(lblUserInfo);
            Margin = new Padding(2);
            MinimumSize = new Size(882, 540);
            Name = "MainForm";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "سامانه مدیریت و قرائت پاسخنامه\u200Cها (OMR)";
            Load += MainForm_Load;
            sidebarPanel.ResumeLayout(false);
            sidebarPanel.PerformLayout();
            ((ISupportInitialize)picLogo).EndInit();
            pnlScannerBanner.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
