using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using MivoBex.Classes;
using MivoBex.Forms;
using MivoBex.Services;
using MivoBex.Utilities;

namespace MivoBex.Controls
{
    /// <summary>
    /// پاسخنامه‌های نخوانده: فهرست با تصویر، ثبت شماره داوطلب، ترمیم تایم‌مارک و قرائت مجدد، حذف.
    /// </summary>
    public class UnreadSheetsControl : UserControl
    {
        private readonly ILogger _logger = LoggerHelper.GetLogger(nameof(UnreadSheetsControl));

        private User _user = new User(0, "", "", 0, "", "");
        private int _azmonId;
        private Bitmap _work;
        private readonly List<Rectangle> _redRects = new List<Rectangle>();

        private Panel pnlTop;
        private Label lblTitle;
        private Button btnRefresh;
        private Button btnBack;
        private GroupBox grpList;
        private ListView lvSheets;
        private PictureBox picSheet;
        private Panel pnlBottom;
        private Button btnSetNumber;
        private Button btnAutoRepair;
        private Button btnCommitRead;
        private Button btnDelete;
        private Label lblStatus;

        public event EventHandler CloseRequested;

        public UnreadSheetsControl()
        {
            InitializeComponent();
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            btnRefresh.Image = UiGlyphs.Get(UiGlyphs.Refresh, 16, Color.White);
            btnRefresh.TextImageRelation = TextImageRelation.ImageBeforeText;
        }

        public void SetupData(int azmonId, int hozeId, User user)
        {
            if (user != null)
                _user = user;
            _azmonId = azmonId;
            lblTitle.Text = "📄 پاسخنامه نخوانده — آزمون " + azmonId + " / حوزه " + hozeId;
            _ = LoadListAsync();
        }

        private async Task LoadListAsync()
        {
            var items = _azmonId == 0 ? new List<UnreadSheetItem>() : await DataManager.GetUnreadSheetItemsAsync(_azmonId);
            lvSheets.Items.Clear();
            ShowSheet(null);
            foreach (var item in items)
            {
                string dav = item.Dav > 0 ? item.Dav.ToString() : "—";
                lvSheets.Items.Add(new ListViewItem(new[] { item.KindLabel, dav, item.CreatedAt }) { Tag = item });
            }
            grpList.Text = "برگه‌های نخوانده (" + lvSheets.Items.Count + ")";
        }

        private UnreadSheetItem Selected()
        {
            return lvSheets.SelectedItems.Count > 0 ? lvSheets.SelectedItems[0].Tag as UnreadSheetItem : null;
        }

        private void LvSheets_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowSheet(Selected());
        }

        private void ShowSheet(UnreadSheetItem item)
        {
            _redRects.Clear();
            var old = _work;
            _work = item != null && File.Exists(item.FilePath) ? ImageHelper.LoadIndependentFromFile(item.FilePath) : null;
            picSheet.Image = _work;
            old?.Dispose();

            bool timeMark = item != null && item.Kind == UnreadKind.TimeMark;
            btnAutoRepair.Enabled = btnCommitRead.Enabled = timeMark && _work != null;
            btnSetNumber.Enabled = btnDelete.Enabled = item != null;
            lblStatus.Text = item == null ? "برگه‌ای انتخاب نشده"
                : Path.GetFileName(item.FilePath) + (timeMark ? "  |  برای ترمیم، روی محل تایم‌مارک کلیک کنید یا ترمیم خودکار را بزنید" : "");
        }

        private void BtnSetNumber_Click(object sender, EventArgs e)
        {
            var item = Selected();
            if (item == null) return;
            using (var dlg = new WhiteImageDialog(item.FilePath))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || !dlg.UserConfirmed)
                    return;
                int dav = int.Parse(dlg.EnteredBarcode);
                if (DataManager.UpdateUnreadBarcode(item.ResultId, dav))
                {
                    _logger.Info($"Unread sheet {item.ResultId} got dav {dav}");
                    _ = LoadListAsync();
                }
                else
                    AlertDialog.Show("ثبت شماره داوطلب انجام نشد.");
            }
        }

        private void BtnAutoRepair_Click(object sender, EventArgs e)
        {
            if (_work == null) return;
            ApplyRepair(TimeMarkRepairer.AutoRepair(_work));
        }

        private void PicSheet_MouseClick(object sender, MouseEventArgs e)
        {
            var item = Selected();
            if (_work == null || item == null || item.Kind != UnreadKind.TimeMark) return;

            // تبدیل مختصات کلیک به مختصات تصویر در حالت Zoom
            float scale = Math.Min((float)picSheet.ClientSize.Width / _work.Width, (float)picSheet.ClientSize.Height / _work.Height);
            float offX = (picSheet.ClientSize.Width - _work.Width * scale) / 2f;
            float offY = (picSheet.ClientSize.Height - _work.Height * scale) / 2f;
            int x = (int)((e.X - offX) / scale);
            int y = (int)((e.Y - offY) / scale);
            if (x < 0 || y < 0 || x >= _work.Width || y >= _work.Height) return;

            ApplyRepair(TimeMarkRepairer.RepairAtClick(_work, new Point(x, y)));
        }

        private void ApplyRepair(OMRConsoleReader.TimeMarkRepairResult res)
        {
            _redRects.AddRange(res.RedRects);
            picSheet.Invalidate();
            lblStatus.Text = res.Message;
        }

        private async void BtnCommitRead_Click(object sender, EventArgs e)
        {
            var item = Selected();
            if (item == null || _work == null) return;

            btnCommitRead.Enabled = false;
            try
            {
                if (TimeMarkRepairer.CommitBlack(_work, _redRects))
                {
                    string ext = Path.GetExtension(item.FilePath).ToLowerInvariant();
                    if (ext == ".jpg" || ext == ".jpeg")
                        ImageHelper.SaveBitmapAsJpeg(_work, item.FilePath, 95);
                    else
                        _work.Save(item.FilePath);
                    _redRects.Clear();
                    picSheet.Invalidate();
                }

                var result = await BarcodeReader.GetClassifiedAsync(item.FilePath);
                if (result.Kind != OMRConsoleReader.OmrClassifyKind.Success)
                {
                    lblStatus.Text = "قرائت مجدد موفق نبود: " + result.Kind;
                    AlertDialog.Show("برگه پس از ترمیم هم خوانده نشد (" + result.Kind + ").");
                    return;
                }

                string pas = result.PackedOutput.Substring(1);
                if (!OmPayloadParser.TryExtractDav(pas, out int dav))
                    int.TryParse(result.Barcode, out dav);

                if (DataManager.PromoteUnreadToReady(item.ResultId, _azmonId, dav, pas, item.Vazp, item.PicId, item.FilePath, _user.UserId))
                {
                    _logger.Info($"Time-mark repaired and read: result {item.ResultId}, dav {dav}");
                    AlertDialog.Show("برگه ترمیم و قرائت شد. داوطلب: " + dav);
                    await LoadListAsync();
                }
                else
                    AlertDialog.Show("ثبت قرائت برگه انجام نشد.");
            }
            finally
            {
                btnCommitRead.Enabled = _work != null && Selected()?.Kind == UnreadKind.TimeMark;
            }
        }

        private async void BtnDelete_Click(object sender, EventArgs e)
        {
            var item = Selected();
            if (item == null) return;
            if (MessageBox.Show("این برگه و تصویر آن حذف شود؟\nاین کار قابل برگشت نیست.", "حذف برگه",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            ShowSheet(null);
            if (DataManager.DeleteUnreadSheet(_azmonId, item.ResultId, item.FilePath))
                await LoadListAsync();
            else
                AlertDialog.Show("حذف برگه انجام نشد.");
        }

        private async void BtnRefresh_Click(object sender, EventArgs e)
        {
            await LoadListAsync();
        }

        private void BtnBack_Click(object sender, EventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        internal static Button MakeButton(string text, Color back, int x, int width, EventHandler click)
        {
            var b = new Button
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = back,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(x, 7),
                Size = new Size(width, 30),
                Text = text,
                UseVisualStyleBackColor = false
            };
            b.Click += click;
            return b;
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            lblTitle = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Right, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = ThemeManager.PrimaryColor, Location = new Point(430, 12), Size = new Size(460, 26), Text = "📄 پاسخنامه نخوانده", TextAlign = ContentAlignment.MiddleRight };
            btnRefresh = MakeButton("بروزرسانی", ThemeManager.PrimaryColor, 110, 100, BtnRefresh_Click);
            btnBack = MakeButton("بازگشت ↩", Color.FromArgb(127, 140, 141), 7, 95, BtnBack_Click);
            btnRefresh.Anchor = btnBack.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnRefresh.Top = btnBack.Top = 10;
            pnlTop = new Panel { BackColor = Color.White, Dock = DockStyle.Top, Size = new Size(900, 50) };
            pnlTop.Controls.AddRange(new Control[] { lblTitle, btnRefresh, btnBack });

            lvSheets = new ListView { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f), FullRowSelect = true, HideSelection = false, MultiSelect = false, RightToLeftLayout = true, View = View.Details };
            lvSheets.Columns.Add("نوع", 95);
            lvSheets.Columns.Add("داوطلب", 80);
            lvSheets.Columns.Add("تاریخ", 130);
            lvSheets.SelectedIndexChanged += LvSheets_SelectedIndexChanged;
            grpList = new GroupBox { Dock = DockStyle.Right, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Padding = new Padding(5, 4, 5, 5), Width = 330, Text = "برگه‌های نخوانده" };
            grpList.Controls.Add(lvSheets);

            picSheet = new PictureBox { BackColor = Color.FromArgb(236, 240, 241), Cursor = Cursors.Cross, Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, SizeMode = PictureBoxSizeMode.Zoom };
            picSheet.MouseClick += PicSheet_MouseClick;

            btnSetNumber = MakeButton("ثبت شماره داوطلب", Color.FromArgb(39, 174, 96), 760, 130, BtnSetNumber_Click);
            btnAutoRepair = MakeButton("ترمیم خودکار تایم‌مارک", Color.FromArgb(230, 126, 34), 605, 150, BtnAutoRepair_Click);
            btnCommitRead = MakeButton("تأیید ترمیم و قرائت", Color.FromArgb(22, 160, 133), 460, 140, BtnCommitRead_Click);
            btnDelete = MakeButton("حذف برگه", Color.FromArgb(192, 57, 43), 365, 90, BtnDelete_Click);
            lblStatus = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Left, Font = new Font("Segoe UI", 8.5f), ForeColor = ThemeManager.TextColor, Location = new Point(7, 12), Size = new Size(352, 20), TextAlign = ContentAlignment.MiddleRight };
            pnlBottom = new Panel { BackColor = Color.White, Dock = DockStyle.Bottom, Size = new Size(900, 44) };
            pnlBottom.Controls.AddRange(new Control[] { btnSetNumber, btnAutoRepair, btnCommitRead, btnDelete, lblStatus });

            AutoScaleMode = AutoScaleMode.None;
            BackColor = ThemeManager.BackgroundColor;
            Controls.Add(picSheet);
            Controls.Add(grpList);
            Controls.Add(pnlBottom);
            Controls.Add(pnlTop);
            Name = "UnreadSheetsControl";
            RightToLeft = RightToLeft.Yes;
            Size = new Size(900, 560);
            ResumeLayout(false);
        }
    }
}
