/*
 * A modal dialog for a scanned image in which no barcode was read. It shows the image and offers
 * three outcomes: enter the candidate number by hand, skip, or stop. The caller reads the outcome
 * from DialogResult (OK, Ignore, Cancel) or from the matching flag properties. EnteredBarcode is
 * set only on confirm. The text box accepts only digits and control keys, up to ten characters.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MivoBex.Utilities;

namespace MivoBex.Forms
{
    public partial class WhiteImageDialog : Form
    {
        private PictureBox picImage;
        private Label lblMessage;
        private Label lblInstruction;
        private TextBox txtManualBarcode;
        private Button btnConfirm;
        private Button btnSkip;
        private Button btnStop;
        
        public string EnteredBarcode { get; private set; }
        public bool UserConfirmed { get; private set; }
        public bool UserSkipped { get; private set; }
        public bool UserStopped { get; private set; }
        
        private string _imagePath;

        public WhiteImageDialog()
        {
            InitializeComponent();
        }

        public WhiteImageDialog(string imagePath) : this()
        {
            // At design time the image is not loaded.
            if (DesignerGuard.IsDesignTime) return;
            _imagePath = imagePath;
            LoadImage();
        }

        private void LoadImage()
        {
            try
            {
                if (File.Exists(_imagePath))
                {
                    // The image is copied into a new Bitmap and the loaded one disposed, so the
                    // form keeps no hold on the file.
                    using (var img = Image.FromFile(_imagePath))
                    {
                        picImage.Image = new Bitmap(img);
                    }
                }
                else
                {
                    // Load problems are appended to the instruction text instead of thrown, so the
                    // dialog still opens and allows manual entry.
                    lblInstruction.Text += "\n\n⚠️ فایل تصویر یافت نشد!";
                }
            }
            catch (Exception ex)
            {
                lblInstruction.Text += $"\n\nخطا در بارگذاری تصویر: {ex.Message}";
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the bitmap copy this form created.
            if (disposing) picImage?.Image?.Dispose();
            base.Dispose(disposing);
        }

        private void BtnConfirm_Click(object sender, EventArgs e)
        {
            string barcode = txtManualBarcode.Text.Trim();
            
            if (string.IsNullOrEmpty(barcode))
            {
                MessageBox.Show("لطفاً شماره داوطلب را وارد کنید!", "خطا", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The value must fit in an int, so "2147483648" is rejected even though it fits the
            // ten-character limit. The parsed number is discarded, and the trimmed text, including
            // any leading zeros, becomes EnteredBarcode.
            if (!int.TryParse(barcode, out int _))
            {
                MessageBox.Show("شماره داوطلب وارد شده معتبر نیست!", "خطا", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            EnteredBarcode = barcode;
            UserConfirmed = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnSkip_Click(object sender, EventArgs e)
        {
            UserSkipped = true;
            DialogResult = DialogResult.Ignore;
            Close();
        }

        private void BtnStop_Click(object sender, EventArgs e)
        {
            UserStopped = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
