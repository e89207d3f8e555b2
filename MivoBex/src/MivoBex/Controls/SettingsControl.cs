/*
 * Shows the installed version next to the latest version reported for the site, and sets a colored
 * status line saying whether an update is needed. When the control loads, the cached
 * AppVersion.LastCheck is applied silently. The button fetches fresh data through
 * DataManager.CheckLatestVersionAsync and applies it with announce set, so the same result also
 * opens an AlertDialog. ApplyVersion is the only method that writes the version and status labels
 * after layout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MivoBex.Classes;
using MivoBex.Forms;
using MivoBex.Utilities;

namespace MivoBex.Controls
{
    public class SettingsControl : UserControl
    {
        private System.ComponentModel.IContainer components;
        private Panel pnlTop;
        private Label lblTitle;
        private Label lblHint;
        private Panel pnlVersion;
        private PictureBox picUpdate;
        private Label lblSection;
        private Label lblCurrentTitle;
        private Label lblCurrentValue;
        private Label lblSiteTitle;
        private Label lblSiteValue;
        private Label lblStatus;
        private Button btnCheckUpdate;

        public SettingsControl()
        {
            InitializeComponent();
            // When hosted in the designer, only the InitializeComponent layout applies; glyphs,
            // theme colors and the Load handler are skipped.
            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
                return;
            picUpdate.Image = UiGlyphs.Get(UiGlyphs.Download, 22, ThemeManager.PrimaryColor);
            btnCheckUpdate.Image = UiGlyphs.Get(UiGlyphs.Update, 16, Color.White);
            btnCheckUpdate.ImageAlign = ContentAlignment.MiddleRight;
            btnCheckUpdate.TextAlign = ContentAlignment.MiddleLeft;
            btnCheckUpdate.TextImageRelation = TextImageRelation.ImageBeforeText;
            btnCheckUpdate.Padding = new Padding(6, 0, 8, 0);
            // Versions are filled on Load from the last cached check, without any dialogs.
            Load += (s, e) => RefreshVersionInfo();
        }

        public void RefreshVersionInfo()
        {
            ApplyVersion(AppVersion.LastCheck, announce: false);
        }

        /// <summary>
        /// The button stays disabled across the await so clicks cannot start overlapping checks.
        /// Any exception from the fetch or from ApplyVersion ends in the red failure status and an
        /// alert. The finally block re-enables the button in every case.
        /// </summary>
        private async void BtnCheckUpdate_Click(object sender, EventArgs e)
        {
            btnCheckUpdate.Enabled = false;
            lblStatus.ForeColor = ThemeManager.SecondaryColor;
            lblStatus.Text = "در حال بررسی...";
            try
            {
                var info = await DataManager.CheckLatestVersionAsync();
                ApplyVersion(info, announce: true);
            }
            catch (Exception)
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "بررسی نسخه انجام نشد";
                AlertDialog.Show("امکان دریافت نسخه سایت وجود ندارد.");
            }
            finally
            {
                btnCheckUpdate.Enabled = true;
            }
        }

        /// <summary>
        /// The current version is written first, so it shows even when no site data exists. A null
        /// info or a blank LatestVersion takes the early return, and the status text is emptied
        /// unless announce is true. Otherwise the trimmed site version is shown, with a suffix when
        /// it came from cache.
        /// </summary>
        private void ApplyVersion(ClientVersionInfo info, bool announce)
        {
            string cur = AppVersion.Current;
            lblCurrentValue.Text = DataManager.ToPersianDigits(cur);

            if (info == null || string.IsNullOrWhiteSpace(info.LatestVersion))
            {
                lblSiteValue.Text = "هنوز از سایت دریافت نشده";
                lblStatus.ForeColor = ThemeManager.SecondaryColor;
                lblStatus.Text = announce ? "فایل نصب روی سایت پیدا نشد" : "";
                if (announce)
                    AlertDialog.Show("فایل نصب در آدرس دانلود سایت پیدا نشد.");
                return;
            }

            string siteValue = (info.LatestVersion ?? "").Trim();
            lblSiteValue.Text = DataManager.ToPersianDigits(siteValue);
            if (info.FromCache)
                lblSiteValue.Text += "  (آخرین ورود)";

            // The comparison rule belongs to AppVersion.IsUpdateNeeded. Here it only selects
            // between the danger and success colors and messages.
            bool needUpdate = AppVersion.IsUpdateNeeded(info);
            if (needUpdate)
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "نیاز به بروزرسانی دارد";
                if (announce)
                    AlertDialog.Show(BuildUpdateMessage(cur, siteValue, AppVersion.SetupDownloadUrl(siteValue)));
            }
            else
            {
                lblStatus.ForeColor = ThemeManager.SuccessColor;
                lblStatus.Text = "نرم\u200Cافزار به\u200Cروز است";
                if (announce)
                    AlertDialog.Show("نسخه فعلی با نسخه سایت مطابقت دارد.");
            }
        }

        /// <summary>
        /// A null site prints a dash. The link is SetupDownloadUrl(site), with downloadUrl used
        /// only when that is blank. If both are blank, no link line is added. ApplyVersion passes
        /// that same SetupDownloadUrl(siteValue) call as downloadUrl, so on that path the fallback
        /// never changes the result.
        /// </summary>
        public static string BuildUpdateMessage(string current, string site, string downloadUrl)
        {
            string text = "نسخه نرم\u200Cافزار شما با نسخه سایت مطابقت ندارد و نیاز به آپدیت دارد." + Environment.NewLine
                          + "نسخه فعلی: " + DataManager.ToPersianDigits(current) + Environment.NewLine
                          + "نسخه سایت: " + DataManager.ToPersianDigits(site ?? "—");

            string dl = AppVersion.SetupDownloadUrl(site);
            if (string.IsNullOrWhiteSpace(dl))
                dl = downloadUrl;
            if (!string.IsNullOrWhiteSpace(dl))
                text += Environment.NewLine + dl;
            return text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout uses fixed pixel positions because AutoScaleMode is None. The whole control is
        /// right-to-left.
        /// </summary>
        private void InitializeComponent()
        {
            pnlTop = new Panel();
            lblTitle = new Label();
            lblHint = new Label();
            pnlVersion = new Panel();
            picUpdate = new PictureBox();
            lblSection = new Label();
            lblCurrentTitle = new Label();
            lblCurrentValue = new Label();
            lblSiteTitle = new Label();
            lblSiteValue = new Label();
            lblStatus = new Label();
            btnCheckUpdate = new Button();
            pnlTop.SuspendLayout();
            pnlVersion.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picUpdate).BeginInit();
            SuspendLayout();

            pnlTop.BackColor = Color.White;
            pnlTop.Controls.Add(lblTitle);
            pnlTop.Controls.Add(lblHint);
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Location = new Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Size = new Size(800, 50);
            pnlTop.TabIndex = 0;

            lblTitle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblTitle.AutoSize = true;
            lblTitle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(41, 128, 185);
            lblTitle.Location = new Point(612, 6);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(168, 21);
            lblTitle.TabIndex = 0;
            lblTitle.Text = "تنظیمات نرم\u200Cافزار";

            lblHint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblHint.Font = new Font("Segoe UI", 7.5f);
            lblHint.ForeColor = Color.FromArgb(127, 140, 141);
            lblHint.Location = new Point(270, 27);
            lblHint.Name = "lblHint";
            lblHint.Size = new Size(510, 18);
            lblHint.TabIndex = 1;
            lblHint.Text = "نسخه نصب\u200Cشده و بررسی بروزرسانی از سایت";
            lblHint.TextAlign = ContentAlignment.MiddleRight;

            pnlVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pnlVersion.BackColor = Color.White;
            pnlVersion.Controls.Add(picUpdate);
            pnlVersion.Controls.Add(lblSection);
            pnlVersion.Controls.Add(lblCurrentTitle);
            pnlVersion.Controls.Add(lblCurrentValue);
            pnlVersion.Controls.Add(lblSiteTitle);
            pnlVersion.Controls.Add(lblSiteValue);
            pnlVersion.Controls.Add(lblStatus);
            pnlVersion.Controls.Add(btnCheckUpdate);
            pnlVersion.Location = new Point(368, 68);
            pnlVersion.Name = "pnlVersion";
            pnlVersion.Size = new Size(414, 216);
            pnlVersion.TabIndex = 1;

            picUpdate.Location = new Point(368, 12);
            picUpdate.Name = "picUpdate";
            picUpdate.Size = new Size(28, 28);
            picUpdate.SizeMode = PictureBoxSizeMode.CenterImage;
            picUpdate.TabIndex = 0;
            picUpdate.TabStop = false;

            lblSection.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblSection.ForeColor = Color.FromArgb(44, 62, 80);
            lblSection.Location = new Point(18, 14);
            lblSection.Name = "lblSection";
            lblSection.Size = new Size(344, 23);
            lblSection.TabIndex = 1;
            lblSection.Text = "نسخه نرم\u200Cافزار";
            lblSection.TextAlign = ContentAlignment.MiddleRight;

            lblCurrentTitle.Font = new Font("Segoe UI", 8.5f);
            lblCurrentTitle.ForeColor = Color.FromArgb(127, 140, 141);
            lblCurrentTitle.Location = new Point(216, 52);
            lblCurrentTitle.Name = "lblCurrentTitle";
            lblCurrentTitle.Size = new Size(176, 18);
            lblCurrentTitle.TabIndex = 2;
            lblCurrentTitle.Text = "نسخه فعلی";
            lblCurrentTitle.TextAlign = ContentAlignment.MiddleRight;

            lblCurrentValue.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            lblCurrentValue.ForeColor = Color.FromArgb(41, 128, 185);
            lblCurrentValue.Location = new Point(18, 70);
            lblCurrentValue.Name = "lblCurrentValue";
            lblCurrentValue.Size = new Size(374, 23);
            lblCurrentValue.TabIndex = 3;
            lblCurrentValue.Text = "—";
            lblCurrentValue.TextAlign = ContentAlignment.MiddleRight;

            lblSiteTitle.Font = new Font("Segoe UI", 8.5f);
            lblSiteTitle.ForeColor = Color.FromArgb(127, 140, 141);
            lblSiteTitle.Location = new Point(216, 99);
            lblSiteTitle.Name = "lblSiteTitle";
            lblSiteTitle.Size = new Size(176, 18);
            lblSiteTitle.TabIndex = 4;
            lblSiteTitle.Text = "نسخه سایت";
            lblSiteTitle.TextAlign = ContentAlignment.MiddleRight;

            lblSiteValue.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblSiteValue.ForeColor = Color.FromArgb(44, 62, 80);
            lblSiteValue.Location = new Point(18, 117);
            lblSiteValue.Name = "lblSiteValue";
            lblSiteValue.Size = new Size(374, 20);
            lblSiteValue.TabIndex = 5;
            lblSiteValue.Text = "هنوز بررسی نشده";
            lblSiteValue.TextAlign = ContentAlignment.MiddleRight;

            lblStatus.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblStatus.ForeColor = Color.FromArgb(46, 204, 113);
            lblStatus.Location = new Point(162, 148);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(230, 20);
            lblStatus.TabIndex = 6;
            lblStatus.TextAlign = ContentAlignment.MiddleRight;

            btnCheckUpdate.BackColor = Color.FromArgb(41, 128, 185);
            btnCheckUpdate.FlatStyle = FlatStyle.Flat;
            btnCheckUpdate.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnCheckUpdate.ForeColor = Color.White;
            btnCheckUpdate.Location = new Point(18, 172);
            btnCheckUpdate.Name = "btnCheckUpdate";
            btnCheckUpdate.Size = new Size(140, 29);
            btnCheckUpdate.TabIndex = 7;
            btnCheckUpdate.Text = "بررسی آپدیت";
            btnCheckUpdate.UseVisualStyleBackColor = false;
            btnCheckUpdate.Click += BtnCheckUpdate_Click;

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(245, 247, 250);
            Controls.Add(pnlVersion);
            Controls.Add(pnlTop);
            Name = "SettingsControl";
            RightToLeft = RightToLeft.Yes;
            Size = new Size(800, 500);
            pnlTop.ResumeLayout(false);
            pnlTop.PerformLayout();
            pnlVersion.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)picUpdate).EndInit();
            ResumeLayout(false);
        }
    }
}
