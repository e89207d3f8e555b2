/*
 * Shows a fixed-size, right-to-left warning window that explains why a scan was stopped and shows
 * the rejected sheet. The three-argument constructor first builds the layout through
 * InitializeComponent. It then fills the label with a localized heading for the issue code, the
 * given reason and a fixed instruction, and loads a copy of the sheet image.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MivoBex.Utilities;

namespace MivoBex.Forms
{
    public class DefectiveScanDialog : Form
    {
        private Label lblReason;
        private PictureBox picImage;
        private Button btnClose;

        public DefectiveScanDialog()
        {
            InitializeComponent();
        }

        public DefectiveScanDialog(string imagePath, string reason, string issueType)
            : this()
        {
            // At design time the designer-built texts stay in place and no image file is touched.
            if (DesignerGuard.IsDesignTime)
                return;

            Text = "هشدار — اسکن متوقف شد";
            lblReason.Text = TranslateIssue(issueType) + "\n\n" + reason + "\n\nاسکنر متوقف شد. برگه را بررسی کنید و دوباره شروع کنید.";
            TryLoadImage(imagePath);
        }

        /// <summary>
        /// Known issue codes map to localized headings. Any other code is shown unchanged, and a
        /// null code falls back to a fixed placeholder.
        /// </summary>
        private static string TranslateIssue(string issueType)
        {
            switch (issueType)
            {
                case "LowResolution": return "رزولوشن پایین";
                case "White": return "برگه سفید / بدون بارکد";
                case "UpsideDown": return "برگه وارونه";
                case "Skewed": return "برگه کج اسکن شده";
                case "ScannerLine": return "خط عمودی هد اسکنر";
                case "WhiteBarcode": return "بارکد سفید";
                case "Unread": return "عدم خواندن بارکد یا OMR";
                case "ZeroBarcode": return "بارکد صفر یا نامعتبر";
                case "OmrFailed": return "خطا در قرائت پاسخنامه";
                case "Duplicate": return "پاسخنامه تکراری";
                case "Exception": return "خطای پردازش";
                default: return issueType ?? "نامشخص";
            }
        }

        private void TryLoadImage(string imagePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(imagePath) && System.IO.File.Exists(imagePath))
                {
                    // Image.FromFile keeps the file locked while the image lives, so the dialog
                    // shows a Bitmap copy and disposes the loaded image at once.
                    using (var img = Image.FromFile(imagePath))
                        picImage.Image = new Bitmap(img);
                }
            }
            catch
            {
                // An unreadable or corrupt file leaves the picture empty instead of failing the
                // dialog.
                picImage.Image = null;
            }
        }

        private void InitializeComponent()
        {
            lblReason = new Label();
            picImage = new PictureBox();
            btnClose = new Button();

            ((System.ComponentModel.ISupportInitialize)picImage).BeginInit();
            SuspendLayout();

            // lblReason
            lblReason.Dock = DockStyle.Top;
            lblReason.Font = new Font("Tahoma", 16F, FontStyle.Bold);
            lblReason.ForeColor = Color.FromArgb(176, 0, 32);
            lblReason.Location = new Point(0, 0);
            lblReason.Name = "lblReason";
            lblReason.Padding = new Padding(16, 10, 16, 10);
            lblReason.Size = new Size(760, 150);
            lblReason.TabIndex = 1;
            lblReason.TextAlign = ContentAlignment.MiddleCenter;

            // picImage
            picImage.BackColor = Color.White;
            picImage.BorderStyle = BorderStyle.FixedSingle;
            picImage.Dock = DockStyle.Fill;
            picImage.Location = new Point(0, 150);
            picImage.Name = "picImage";
            picImage.Size = new Size(760, 422);
            picImage.SizeMode = PictureBoxSizeMode.Zoom;
            picImage.TabIndex = 0;
            picImage.TabStop = false;

            // btnClose
            btnClose.BackColor = Color.FromArgb(220, 53, 69);
            btnClose.DialogResult = DialogResult.OK;
            btnClose.Dock = DockStyle.Bottom;
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.Font = new Font("Tahoma", 12F, FontStyle.Bold);
            btnClose.ForeColor = Color.White;
            btnClose.Location = new Point(0, 572);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(760, 48);
            btnClose.TabIndex = 2;
            btnClose.Text = "متوجه شدم";
            btnClose.UseVisualStyleBackColor = false;

            // form
            AcceptButton = btnClose;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(255, 245, 245);
            ClientSize = new Size(760, 620);
            Controls.Add(picImage);
            Controls.Add(lblReason);
            Controls.Add(btnClose);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(594, 432);
            Name = "DefectiveScanDialog";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            Text = "اسکن معیوب — اسکنر متوقف شد";

            ((System.ComponentModel.ISupportInitialize)picImage).EndInit();
            ResumeLayout(false);
        }
    }
}
