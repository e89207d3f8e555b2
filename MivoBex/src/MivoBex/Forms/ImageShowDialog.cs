/*
 * Lets an operator look up a candidate's stored answer sheet by number, view its image beside a
 * formatted answer grid, mark the sheet correct or wrong, and upload the image to the server. A
 * search through DataManager.GetPasAsync fills the picture, the grid and a cache of image bytes,
 * extension and candidate number. The upload handler reads only that cache, so a search must come
 * first; the verify buttons use whatever number is currently typed. Each handler disables its
 * buttons while awaiting and turns them back on in finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using MivoBex.Classes;
using MivoBex.Utilities;

namespace MivoBex.Forms
{
    public class ImageShowDialog : Form
    {
        private PictureBox picImage;
        private TextBox txtDav;
        private RichTextBox txtPasText;
        private Button btnSearch;
        private Button btnOk;
        private Button btnWrong;
        private Button btnClose;
        private Button btnSendToServer;

        /// <summary>
        /// The exam id and user are set only by the parameterised constructor. The user's UserId is
        /// sent with every verification and upload.
        /// </summary>
        private readonly int _azmonId;
        private readonly User _user;
        private ILogger? _logger;
        private string? _currentImagePath;
        /// <summary>
        /// Bytes of the last found image, its extension without the dot, and the candidate number
        /// it was found for.
        /// </summary>
        private byte[]? _currentImageData;
        private string? _currentImageExt;
        private int _currentImageDav;

        public ImageShowDialog()
        {
            InitializeComponent();
        }

        public ImageShowDialog(int azmonId, User user)
            : this()
        {
            if (DesignerGuard.IsDesignTime)
                return;
            _azmonId = azmonId;
            _user = user;
        }

        /// <summary>
        /// Creates the logger on first use.
        /// </summary>
        private ILogger Logger
        {
            get
            {
                if (_logger == null)
                    _logger = LoggerHelper.GetLogger("ImageShowDialog");
                return _logger;
            }
        }

        private async void BtnSearch_Click(object? sender, EventArgs e)
        {
            // Trimmed input must parse as an int; for example " 1234 " becomes 1234. The grey
            // placeholder text is not empty but fails parsing, so it gets the invalid-number
            // alert.
            string davText = txtDav.Text.Trim();
            if (string.IsNullOrEmpty(davText))
            {
                AlertDialog.Show("لطفاً شماره داوطلبی را وارد کنید");
                return;
            }

            if (!int.TryParse(davText, out int dav))
            {
                AlertDialog.Show("شماره داوطلبی نامعتبر است");
                return;
            }

            try
            {
                btnSearch.Enabled = false;
                // Upload stays disabled until this search confirms an image file exists.
                btnSendToServer.Enabled = false;

                var (imagePath, pasText) = await DataManager.GetPasAsync(dav, _azmonId);

                // Nothing is found only when both path and text are empty; either one alone still
                // updates the view.
                if (string.IsNullOrEmpty(imagePath) && string.IsNullOrEmpty(pasText))
                {
                    AlertDialog.Show("پاسخنامه‌ای یافت نشد");
                    return;
                }

                _currentImagePath = imagePath;
                // The old image is disposed only after a replacement or null is assigned, so the
                // box never holds a disposed image.
                var oldImage = picImage.Image;

                if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
                {
                    using (var img = Image.FromFile(imagePath))
                        picImage.Image = new Bitmap(img);

                    // خواندن داده و فعال کردن دکمه ارسال
                    _currentImageData = File.ReadAllBytes(imagePath);
                    // Stored without the dot, for example "jpg" from "a.jpg", and sent as the
                    // upload's extension.
                    _currentImageExt = Path.GetExtension(imagePath).TrimStart('.');
                    _currentImageDav = dav;
                    btnSendToServer.Enabled = true;
                    btnSendToServer.Text = "📤 ارسال به سرور";
                    btnSendToServer.Font = new Font("Tahoma", 9F, FontStyle.Bold);
                    btnSendToServer.BackColor = Color.FromArgb(23, 162, 184);
                    btnSendToServer.ForeColor = Color.White;
                    btnSendToServer.FlatStyle = FlatStyle.Flat;
                }
                else
                {
                    // With no image file, clearing the bytes keeps the upload handler from sending
                    // a previous candidate's image.
                    picImage.Image = null;
                    _currentImageData = null;
                    btnSendToServer.Enabled = false;
                }
                oldImage?.Dispose();

                txtPasText.Text = FormatPasText(pasText);

                return;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in BtnSearch_Click", ex);
                AlertDialog.Show("خطا: " + ex.Message);
            }
            finally
            {
                // Only search is re-enabled here, because the upload button's state was already
                // decided above.
                btnSearch.Enabled = true;
            }
        }

        private async void BtnOk_Click(object? sender, EventArgs e)
        {
            // Status 1 marks the sheet correct; BtnWrong_Click sends -1.
            await SendVerification(1);
        }

        private async void BtnWrong_Click(object? sender, EventArgs e)
        {
            await SendVerification(-1);
        }

        private async void BtnSendToServer_Click(object? sender, EventArgs e)
        {
            string davText = txtDav.Text.Trim();
            if (string.IsNullOrEmpty(davText))
            {
                AlertDialog.Show("لطفاً شماره داوطلبی را وارد کنید");
                return;
            }

            if (!int.TryParse(davText, out int dav))
            {
                AlertDialog.Show("شماره داوطلبی نامعتبر است");
                return;
            }

            // The number typed is only validated. The upload itself needs cached bytes from a
            // successful search.
            if (_currentImageData == null || _currentImageData.Length == 0)
            {
                AlertDialog.Show("عکسی برای ارسال وجود ندارد");
                return;
            }
            dav = _currentImageDav;   // عکس متعلق به داوطلبی است که جستجو شده

            var confirmResult = System.Windows.Forms.MessageBox.Show(
                $"آیا از ارسال عکس داوطلب شماره {dav} به سرور اطمینان دارید؟",
                "تأیید ارسال",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);

            if (confirmResult != System.Windows.Forms.DialogResult.Yes)
                return;

            // This flag lets finally keep the button disabled after a success but re-enable it
            // after a failure or exception.
            bool sent = false;
            try
            {
                btnSendToServer.Enabled = false;
                btnSearch.Enabled = false;
                this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

                var result = await DataManager.SendFixedPhotoAsync(
                    _azmonId, dav, _currentImageExt!, _currentImageData, _user.UserId);

                if (result.IsSuccess)
                {
                    // Size is in bytes and integer division gives whole KB, for example 150000
                    // bytes shows as 146 KB.
                    AlertDialog.Show($"عکس با موفقیت به سرور ارسال شد!\nشناسه: {result.Data?.id}\nحجم: {(result.Data?.size ?? 0) / 1024} KB");
                    Logger.Info($"Photo sent to server: azmon_id={_azmonId}, dav={dav}, id={result.Data?.id}");
                    sent = true;
                    btnSendToServer.Enabled = false;
                    btnSendToServer.BackColor = Color.Gray;
                    btnSendToServer.Text = "✓ ارسال شد";
                }
                else
                {
                    AlertDialog.Show("خطا در ارسال عکس:\n" + result.ErrorMessage);
                    Logger.Error("Failed to send photo: " + result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in BtnSendToServer_Click", ex);
                AlertDialog.Show("خطا در ارسال عکس: " + ex.Message);
            }
            finally
            {
                btnSendToServer.Enabled = !sent;
                btnSearch.Enabled = true;
                this.Cursor = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Uses the number in the text box, not the one cached by the last search, and passes vaz
        /// through as the status.
        /// </summary>
        private async Task SendVerification(int vaz)
        {
            string davText = txtDav.Text.Trim();
            if (string.IsNullOrEmpty(davText))
            {
                AlertDialog.Show("لطفاً شماره داوطلبی را وارد کنید");
                return;
            }

            if (!int.TryParse(davText, out int dav))
            {
                AlertDialog.Show("شماره داوطلبی نامعتبر است");
                return;
            }

            try
            {
                btnOk.Enabled = false;
                btnWrong.Enabled = false;

                // Reports only a true or false result, so only successes are logged, with the
                // status and user.
                bool success = await DataManager.TaeedPasAsync(_azmonId, dav, _user.UserId, vaz);

                AlertDialog.Show(success ? "تغییرات ثبت شد" : "خطایی رخ داده است");
                if (success)
                {
                    Logger.Info($"DAV {dav} verified with status {vaz} by user {_user.UserId}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in SendVerification", ex);
                AlertDialog.Show("خطا: " + ex.Message);
            }
            finally
            {
                btnOk.Enabled = true;
                btnWrong.Enabled = true;
            }
        }

        /// <summary>
        /// Each character of pas is the answer to question position + 1. Zeros become blanks, and
        /// padding to 350 fills a 50-row by 7-column grid. Row i shows questions i, i+50, ...,
        /// i+300; for example, row 3 lists 3, 53, 103, 153, 203, 253 and 303. A dashed rule follows
        /// every tenth row, and characters past the 350th are never shown.
        /// </summary>
        public static string FormatPasText(string pas)
        {
            if (string.IsNullOrEmpty(pas))
                return "پاسخنامه خالی است";

            pas = pas.Replace('0', ' ');
            pas = pas.PadRight(350, ' ');

            string headerRule = "\n" + new string('=', 77) + "\n";
            string groupRule = "\n" + new string('-', 77) + "\n";

            string result = " Q   A      " + "|" + "Q  A     " + "|" + "Q   A     " + "|" +
                           "Q   A     " + "|" + "Q   A     " + "|" + "Q   A     " + "|" +
                           "Q   A    " + "|" + headerRule;

            for (int i = 1; i <= 50; i++)
            {
                for (int j = 0; j < 7; j++)
                {
                    int idx = j * 50 + i;
                    string question = idx.ToString().PadLeft(3);
                    char answer = idx - 1 < pas.Length ? pas[idx - 1] : ' ';
                    result += $"{question}  {answer}     ";
                }
                result += (i % 10 == 0) ? groupRule : "\n";
            }

            return result;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
        }

        /// <summary>
        /// Builds a 7-column table with a 40 px control row and a fill row. The picture spans
        /// columns 0 to 3 and the answer grid spans 4 to 6. The number box shows a grey
        /// placeholder: Enter or the first key press clears it, and Leave restores it when the box
        /// is blank. Key presses other than digits and control keys such as backspace are rejected,
        /// and at most 7 characters fit. Enter triggers search through AcceptButton.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "چک تصویر";
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(900, 666);
            this.MinimumSize = new Size(684, 504);
            this.StartPosition = FormStartPosition.CenterScreen;

            TableLayoutPanel tableLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 7,
                RowCount = 2,
                Padding = new Padding(9),
            };
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10f));
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15f));
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15f));
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            btnClose = new Button
            {
                Text = "بازگشت",
                Font = new Font("Tahoma", 9F),
                BackColor = Color.Gray,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(72, 29),
            };
            btnClose.Click += (s, e) => Close();
            tableLayout.Controls.Add(btnClose, 0, 0);

            btnSearch = new Button
            {
                Text = "جستجو",
                Font = new Font("Tahoma", 9F),
                BackColor = Color.FromArgb(0, 123, 255),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(72, 29),
            };
            btnSearch.Click += BtnSearch_Click;
            tableLayout.Controls.Add(btnSearch, 1, 0);

            txtDav = new TextBox
            {
                Font = new Font("Tahoma", 11F),
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 7,
                Text = "شماره داوطلبی",
                ForeColor = Color.Gray,
                Size = new Size(135, 29),
            };
            txtDav.Enter += (s, e) =>
            {
                if (txtDav.Text == "شماره داوطلبی")
                {
                    txtDav.Text = "";
                    txtDav.ForeColor = Color.Black;
                }
            };
            txtDav.Leave += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtDav.Text))
                {
                    txtDav.Text = "شماره داوطلبی";
                    txtDav.ForeColor = Color.Gray;
                }
            };
            txtDav.KeyPress += (s, e) =>
            {
                if (txtDav.Text == "شماره داوطلبی")
                {
                    txtDav.Text = "";
                    txtDav.ForeColor = Color.Black;
                }
                if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                {
                    e.Handled = true;
                }
            };
            tableLayout.Controls.Add(txtDav, 2, 0);

            btnOk = new Button
            {
                Text = "✓",
                Font = new Font("Tahoma", 9F),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(45, 29),
            };
            btnOk.Click += BtnOk_Click;
            tableLayout.Controls.Add(btnOk, 4, 0);

            btnWrong = new Button
            {
                Text = "✗",
                Font = new Font("Tahoma", 9F),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(45, 29),
            };
            btnWrong.Click += BtnWrong_Click;
            tableLayout.Controls.Add(btnWrong, 5, 0);

            btnSendToServer = new Button
            {
                Text = "📤 ارسال به سرور",
                Font = new Font("Tahoma", 8F, FontStyle.Bold),
                BackColor = Color.FromArgb(23, 162, 184),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(108, 29),
            };
            btnSendToServer.Click += BtnSendToServer_Click;
            btnSendToServer.Enabled = false; // تا زمانی که عکسی جستجو نشود غیرفعال است
            tableLayout.Controls.Add(btnSendToServer, 6, 0);

            picImage = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(240, 240, 240),
                BorderStyle = BorderStyle.FixedSingle,
            };
            tableLayout.Controls.Add(picImage, 0, 1);
            tableLayout.SetColumnSpan(picImage, 4);

            txtPasText = new RichTextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Courier New", 8F),
                ReadOnly = true,
                BackColor = Color.White,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both,
            };
            tableLayout.Controls.Add(txtPasText, 4, 1);
            tableLayout.SetColumnSpan(txtPasText, 3);

            this.Controls.Add(tableLayout);
            this.AcceptButton = btnSearch;
        }
    }
}
