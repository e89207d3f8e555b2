/*
 * Windows Forms panel that lists scan statistics for a chosen exam and exports an HTML status
 * report for the user's HozeId. SetupData fills the exam combo, selects the requested exam or else
 * the first one, and starts a load; changing the combo or clicking refresh also reloads.
 * LoadStatsAsync copies the selected id, fetches scan stats and the report on worker threads, then
 * rebuilds the list on the UI thread. The HTML button builds a numbered table of the hoze
 * candidates and opens the generated file in the browser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using MivoBex.Classes;
using MivoBex.Forms;
using MivoBex.Utilities;

namespace MivoBex.Controls
{
    /// <summary>
    /// گزارش‌گیری: آمار قرائت آزمون و گزارش HTML داوطلبان حوزه.
    /// </summary>
    public class ReportsControl : UserControl
    {
        private const string HozeReportFile = "hoze_report.html";
        private readonly ILogger _logger = LoggerHelper.GetLogger(nameof(ReportsControl));

        /// <summary>
        /// A placeholder user lets HozeId and UserId be read before SetupData runs; a null user
        /// passed later keeps the previous one.
        /// </summary>
        private User _user = new User(0, "", "", 0, "", "");
        private List<AzmonItem> _azmonList = new List<AzmonItem>();
        /// <summary>
        /// Zero means no exam is selected; both the stats load and the HTML report stop early on
        /// it.
        /// </summary>
        private int _azmonId;

        private Panel pnlTop;
        private Label lblTitle;
        private Label lblAzmon;
        private ComboBox comboAzmon;
        private Button btnRefresh;
        private Button btnHtmlReport;
        private ListView lvStats;

        public ReportsControl()
        {
            InitializeComponent();
            // In the designer, glyph loading is skipped.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            btnRefresh.Image = UiGlyphs.Get(UiGlyphs.Refresh, 16, Color.White);
            btnHtmlReport.Image = UiGlyphs.Get(UiGlyphs.Chart, 16, Color.White);
            btnRefresh.TextImageRelation = btnHtmlReport.TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        public void SetupData(List<AzmonItem> azmons, User user, int azmonId)
        {
            if (user != null)
                _user = user;
            _azmonList = azmons ?? new List<AzmonItem>();

            // The handler is detached while DataSource and SelectedIndex change, so those
            // assignments trigger no extra loads; SetupData starts one load itself.
            comboAzmon.SelectedIndexChanged -= ComboAzmon_SelectedIndexChanged;
            comboAzmon.DataSource = null;
            if (_azmonList.Count > 0)
            {
                comboAzmon.DataSource = _azmonList;
                comboAzmon.DisplayMember = "AzmonName";
                comboAzmon.ValueMember = "AzmonId";
                int idx = _azmonList.FindIndex(a => a.AzmonId == azmonId);
                // An id not found in the list falls back to the first exam. An empty list leaves
                // _azmonId unchanged.
                comboAzmon.SelectedIndex = idx >= 0 ? idx : 0;
                _azmonId = ((AzmonItem)comboAzmon.SelectedItem).AzmonId;
            }
            comboAzmon.SelectedIndexChanged += ComboAzmon_SelectedIndexChanged;
            // The task is not awaited; exceptions inside LoadStatsAsync are caught there.
            _ = LoadStatsAsync();
        }

        private async void ComboAzmon_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboAzmon.SelectedItem is AzmonItem azmon)
            {
                _azmonId = azmon.AzmonId;
                await LoadStatsAsync();
            }
        }

        private async void BtnRefresh_Click(object sender, EventArgs e)
        {
            await LoadStatsAsync();
        }

        private async Task LoadStatsAsync()
        {
            if (_azmonId == 0) { lvStats.Items.Clear(); return; }
            // The id is copied so both background calls use the exam selected at call time, even
            // if the selection changes during the awaits.
            int azmonId = _azmonId;
            try
            {
                var scan = await Task.Run(() => DataManager.GetDetailedScanStats(azmonId));
                var report = await Task.Run(() => DataManager.GetReport(azmonId, _user.HozeId, _user.UserId));

                // The list is cleared only after both fetches finish, so it changes once; on an
                // exception it shows a single error row instead.
                lvStats.Items.Clear();
                AddRow("کل برگه‌های اسکن‌شده", scan["total"]);
                AddRow("قرائت موفق", scan["successful"]);
                AddRow("ارسال‌شده به سرور", scan["saved"]);
                AddRow("برگه وارونه", scan["upside_down"]);
                AddRow("برگ سفید / بدون شماره", scan["white_image"]);
                AddRow("داوطلبان آزمون", report["count_dav"]);
                AddRow("داوطلبان حوزه", report["count_hoze"]);
                AddRow("قرائت صحیح (محلی)", report["count_corect_scan"]);
                AddRow("نهایی‌شده", report["count_finalized"]);
                // Shows the count and the fix text side by side, separated by spaces.
                AddRow("کمبود پاسخنامه", report["count_fix"] + "   " + report["fix"]);
                AddRow("خارج از لیست حوزه", report["count_invalid"]);
                AddRow("آخرین داوطلب قرائت‌شده", report["dav"]);
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در بارگذاری آمار گزارش", ex);
                lvStats.Items.Clear();
                AddRow("خطا", ex.Message);
            }
        }

        private void AddRow(string title, object value)
        {
            // Null values appear as empty cells, and digits are converted to Persian digits.
            lvStats.Items.Add(new ListViewItem(new[] { title, DataManager.ToPersianDigits(value?.ToString() ?? "") }));
        }

        private void BtnHtmlReport_Click(object sender, EventArgs e)
        {
            if (_azmonId == 0)
            {
                AlertDialog.Show("لطفاً ابتدا یک آزمون را انتخاب کنید!");
                return;
            }
            try
            {
                var rows = new List<List<string>>();
                int i = 1;
                // Rows are numbered from 1 in the order GetHozeDavStatus returns them.
                foreach (var d in DataManager.GetHozeDavStatus(_azmonId, _user.HozeId))
                    rows.Add(new List<string> { (i++).ToString(), d.Dav.ToString(), d.FirstName, d.LastName, d.Status });

                string title = "وضعیت داوطلبان " + comboAzmon.Text + " — حوزه " + _user.HozeId + " " + _user.HozeName;
                var headers = new List<string> { "ردیف", "شماره داوطلب", "نام", "نام خانوادگی", "وضعیت" };
                ReportGenerator.MakeCustomReport(title, headers, rows, HozeReportFile);
                // The file opened is the same file name combined with Application.StartupPath.
                ReportGenerator.OpenReportInBrowser(Path.Combine(Application.StartupPath, HozeReportFile));
            }
            catch (Exception ex)
            {
                _logger.Error("خطا در تولید گزارش HTML حوزه", ex);
                AlertDialog.Show("خطا در تولید گزارش: " + ex.Message);
            }
        }

        /// <summary>
        /// Controls are built in code. The combo's SelectedIndexChanged is wired here and later
        /// detached and reattached by SetupData.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            lblTitle = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Right, AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = ThemeManager.PrimaryColor, Location = new Point(760, 12), Text = "📊 گزارش‌گیری" };
            lblAzmon = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Right, AutoSize = true, Font = new Font("Segoe UI", 9f), Location = new Point(700, 16), Text = "آزمون:" };
            comboAzmon = new ComboBox { Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.FromArgb(255, 255, 192), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f), Location = new Point(470, 13), Size = new Size(225, 25) };
            comboAzmon.SelectedIndexChanged += ComboAzmon_SelectedIndexChanged;
            btnRefresh = new Button { Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = ThemeManager.PrimaryColor, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(360, 11), Size = new Size(100, 29), Text = "بروزرسانی", UseVisualStyleBackColor = false };
            btnRefresh.Click += BtnRefresh_Click;
            btnHtmlReport = new Button { Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.FromArgb(39, 174, 96), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(160, 11), Size = new Size(190, 29), Text = "گزارش HTML داوطلبان حوزه", UseVisualStyleBackColor = false };
            btnHtmlReport.Click += BtnHtmlReport_Click;
            pnlTop = new Panel { BackColor = Color.White, Dock = DockStyle.Top, Size = new Size(900, 50) };
            pnlTop.Controls.AddRange(new Control[] { lblTitle, lblAzmon, comboAzmon, btnRefresh, btnHtmlReport });

            lvStats = new ListView { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), FullRowSelect = true, GridLines = true, RightToLeftLayout = true, View = View.Details };
            lvStats.Columns.Add("شاخص", 300);
            lvStats.Columns.Add("مقدار", 300);

            AutoScaleMode = AutoScaleMode.None;
            BackColor = ThemeManager.BackgroundColor;
            Controls.Add(lvStats);
            Controls.Add(pnlTop);
            Name = "ReportsControl";
            Padding = new Padding(7);
            RightToLeft = RightToLeft.Yes;
            Size = new Size(900, 560);
            ResumeLayout(false);
        }
    }
}
