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
    /// کنترل قرائت: انتخاب برگه اسکن‌شده یا شماره داوطلب، نمایش قرائت محلی و تصویر،
    /// ثبت صحیح/غلط بودن قرائت و باز کردن کنترل از سرور.
    /// </summary>
    public class VerifyControl : UserControl
    {
        private readonly ILogger _logger = LoggerHelper.GetLogger(nameof(VerifyControl));

        private User _user = new User(0, "", "", 0, "", "");
        private List<AzmonItem> _azmonList = new List<AzmonItem>();
        private int _azmonId;

        private Panel pnlTop;
        private Label lblTitle;
        private Label lblAzmon;
        private ComboBox comboAzmon;
        private Label lblDav;
        private TextBox txtDav;
        private Button btnShow;
        private GroupBox grpList;
        private ListView lvSheets;
        private TextBox txtAnswers;
        private PictureBox picSheet;
        private Panel pnlBottom;
        private Button btnRight;
        private Button btnWrong;
        private Button btnServerCheck;
        private Label lblStatus;

        public VerifyControl()
        {
            InitializeComponent();
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            btnShow.Image = UiGlyphs.Get(UiGlyphs.Refresh, 16, Color.White);
            btnShow.TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        public void SetupData(List<AzmonItem> azmons, User user)
        {
            if (user != null)
                _user = user;
            _azmonList = azmons ?? new List<AzmonItem>();

            int keep = _azmonId;
            comboAzmon.SelectedIndexChanged -= ComboAzmon_SelectedIndexChanged;
            comboAzmon.DataSource = null;
            if (_azmonList.Count > 0)
            {
                comboAzmon.DataSource = _azmonList;
                comboAzmon.DisplayMember = "AzmonName";
                comboAzmon.ValueMember = "AzmonId";
                int idx = _azmonList.FindIndex(a => a.AzmonId == keep);
                comboAzmon.SelectedIndex = idx >= 0 ? idx : 0;
                _azmonId = ((AzmonItem)comboAzmon.SelectedItem).AzmonId;
            }
            comboAzmon.SelectedIndexChanged += ComboAzmon_SelectedIndexChanged;
            LoadSheets();
        }

        private void ComboAzmon_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboAzmon.SelectedItem is AzmonItem azmon)
            {
                _azmonId = azmon.AzmonId;
                LoadSheets();
            }
        }

        private void LoadSheets()
        {
            lvSheets.Items.Clear();
            if (_azmonId == 0) return;
            foreach (var row in DataManager.LoadScannedListItems(_azmonId))
            {
                if (string.IsNullOrEmpty(row.Dav) || row.Dav == "0") continue;
                lvSheets.Items.Add(new ListViewItem(new[] { row.Dav, VazLabel(row.Vaz) }) { Tag = row });
            }
            grpList.Text = "برگه‌های اسکن‌شده (" + lvSheets.Items.Count + ")";
        }

        private static string VazLabel(string vaz)
        {
            switch (vaz)
            {
                case "1": return "حاضر / صحیح";
                case "2": return "غایب";
                case "3": return "شماره جدید";
                case "-1": return "قرائت غلط";
                default: return vaz;
            }
        }

        private async void LvSheets_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lvSheets.SelectedItems.Count == 0) return;
            txtDav.Text = ((ScannedListRow)lvSheets.SelectedItems[0].Tag).Dav;
            await ShowReadingAsync();
        }

        private async void BtnShow_Click(object sender, EventArgs e)
        {
            await ShowReadingAsync();
        }

        private async Task ShowReadingAsync()
        {
            string davText = txtDav.Text.Trim();
            if (!int.TryParse(davText, out _))
            {
                AlertDialog.Show("شماره داوطلبی نامعتبر است");
                return;
            }

            var data = await DataManager.GetDavDataAsync(_azmonId, davText);
            if (txtDav.Text.Trim() != davText) return;   // a later selection owns the view
            SetImage(null);
            if (data == null)
            {
                txtAnswers.Text = "";
                lblStatus.Text = "قرائتی برای داوطلب " + davText + " یافت نشد";
                return;
            }

            OmPayloadParser.TryGetAnswers(data["pas"]?.ToString(), out string answers);
            txtAnswers.Text = ImageShowDialog.FormatPasText(answers);

            string path = data["pic_path"]?.ToString();
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                SetImage(ImageHelper.LoadIndependentFromFile(path));
            lblStatus.Text = "داوطلب " + davText + "  |  وضعیت: " + VazLabel(data["vaz"]?.ToString());
        }

        private void SetImage(Image img)
        {
            var old = picSheet.Image;
            picSheet.Image = img;
            old?.Dispose();
        }

        private async void BtnRight_Click(object sender, EventArgs e)
        {
            await MarkAsync(1);
        }

        private async void BtnWrong_Click(object sender, EventArgs e)
        {
            await MarkAsync(-1);
        }

        private async Task MarkAsync(int vaz)
        {
            string davText = txtDav.Text.Trim();
            if (!int.TryParse(davText, out _))
            {
                AlertDialog.Show("شماره داوطلبی نامعتبر است");
                return;
            }

            btnRight.Enabled = btnWrong.Enabled = false;
            try
            {
                bool ok = await DataManager.VerifyCandidateAsync(_azmonId, davText, vaz, _user.UserId);
                AlertDialog.Show(ok ? "تغییرات ثبت شد" : "خطایی رخ داده است");
                if (ok)
                {
                    _logger.Info($"DAV {davText} verified locally with status {vaz} by user {_user.UserId}");
                    LoadSheets();
                }
            }
            finally
            {
                btnRight.Enabled = btnWrong.Enabled = true;
            }
        }

        private void BtnServerCheck_Click(object sender, EventArgs e)
        {
            using (var dlg = new ImageShowDialog(_azmonId, _user))
                dlg.ShowDialog(this);
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            lblTitle = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Right, AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = ThemeManager.PrimaryColor, Location = new Point(745, 12), Text = "✅ کنترل قرائت" };
            lblAzmon = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Right, AutoSize = true, Font = new Font("Segoe UI", 9f), Location = new Point(690, 16), Text = "آزمون:" };
            comboAzmon = new ComboBox { Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.FromArgb(255, 255, 192), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f), Location = new Point(460, 13), Size = new Size(225, 25) };
            comboAzmon.SelectedIndexChanged += ComboAzmon_SelectedIndexChanged;
            lblDav = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Right, AutoSize = true, Font = new Font("Segoe UI", 9f), Location = new Point(390, 16), Text = "داوطلب:" };
            txtDav = new TextBox { Anchor = AnchorStyles.Top | AnchorStyles.Right, Font = new Font("Segoe UI", 9f), Location = new Point(265, 13), Size = new Size(120, 25), RightToLeft = RightToLeft.No };
            btnShow = new Button { Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = ThemeManager.PrimaryColor, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.White, Location = new Point(160, 11), Size = new Size(100, 29), Text = "نمایش قرائت", UseVisualStyleBackColor = false };
            btnShow.Click += BtnShow_Click;

            pnlTop = new Panel { BackColor = Color.White, Dock = DockStyle.Top, Size = new Size(900, 50) };
            pnlTop.Controls.AddRange(new Control[] { lblTitle, lblAzmon, comboAzmon, lblDav, txtDav, btnShow });

            lvSheets = new ListView { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f), FullRowSelect = true, HideSelection = false, MultiSelect = false, RightToLeftLayout = true, View = View.Details };
            lvSheets.Columns.Add("داوطلب", 80);
            lvSheets.Columns.Add("وضعیت", 85);
            lvSheets.SelectedIndexChanged += LvSheets_SelectedIndexChanged;
            grpList = new GroupBox { Dock = DockStyle.Right, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Padding = new Padding(5, 4, 5, 5), Width = 190, Text = "برگه‌های اسکن‌شده" };
            grpList.Controls.Add(lvSheets);

            txtAnswers = new TextBox { Dock = DockStyle.Right, Font = new Font(FontFamily.GenericMonospace, 8f), Multiline = true, ReadOnly = true, BackColor = Color.White, ScrollBars = ScrollBars.Both, WordWrap = false, RightToLeft = RightToLeft.No, Width = 450 };

            picSheet = new PictureBox { BackColor = Color.FromArgb(236, 240, 241), Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };

            btnRight = UnreadSheetsControl.MakeButton("✔ قرائت صحیح است", Color.FromArgb(39, 174, 96), 750, 135, BtnRight_Click);
            btnWrong = UnreadSheetsControl.MakeButton("✖ قرائت غلط است", Color.FromArgb(192, 57, 43), 608, 135, BtnWrong_Click);
            btnServerCheck = UnreadSheetsControl.MakeButton("🔎 کنترل از سرور", Color.FromArgb(52, 73, 94), 466, 135, BtnServerCheck_Click);
            lblStatus = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Left, Font = new Font("Segoe UI", 8.5f), ForeColor = ThemeManager.TextColor, Location = new Point(7, 12), Size = new Size(452, 20), TextAlign = ContentAlignment.MiddleRight };
            pnlBottom = new Panel { BackColor = Color.White, Dock = DockStyle.Bottom, Size = new Size(900, 44) };
            pnlBottom.Controls.AddRange(new Control[] { btnRight, btnWrong, btnServerCheck, lblStatus });

            AutoScaleMode = AutoScaleMode.None;
            BackColor = ThemeManager.BackgroundColor;
            Controls.Add(picSheet);
            Controls.Add(txtAnswers);
            Controls.Add(grpList);
            Controls.Add(pnlBottom);
            Controls.Add(pnlTop);
            Name = "VerifyControl";
            RightToLeft = RightToLeft.Yes;
            Size = new Size(900, 560);
            ResumeLayout(false);
        }
    }
}
