/*
 * Login dialog that checks a username and password with DataManager.LoginUserAsync. On success it
 * builds CurrentUser through Program.ToUser, stores the credentials with SessionStore and closes
 * with DialogResult.OK. Any failure keeps the form open and shows a message.
 */
using MivoBex.Classes;
using MivoBex.Utilities;

namespace MivoBex.Forms
{
    /// <summary>فرم ورود: کاربر با سرور آزمون احراز می‌شود و ورود برای دفعات بعد ذخیره می‌شود.</summary>
    public class LoginForm : Form
    {
        private readonly TextBox txtUsername;
        private readonly TextBox txtPassword;
        private readonly Button btnLogin;

        /// <summary>
        /// Stays null until a login succeeds; the caller reads it after the dialog returns OK.
        /// </summary>
        public User CurrentUser { get; private set; }

        public LoginForm()
        {
            Text = "ورود به سیستم قرائت OMR";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(360, 190);
            BackColor = ThemeManager.BackgroundColor;
            Font = new Font("Tahoma", 9.5f);

            var lblUser = new Label { Text = "نام کاربری", Bounds = new Rectangle(250, 28, 90, 24) };
            txtUsername = new TextBox { Name = "txtUsername", Bounds = new Rectangle(20, 25, 220, 26) };
            var lblPass = new Label { Text = "رمز عبور", Bounds = new Rectangle(250, 73, 90, 24) };
            txtPassword = new TextBox { Name = "txtPassword", Bounds = new Rectangle(20, 70, 220, 26), UseSystemPasswordChar = true };
            btnLogin = new Button
            {
                Name = "btnLogin",
                Text = "ورود",
                Bounds = new Rectangle(20, 120, 320, 40),
                BackColor = ThemeManager.PrimaryColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Tahoma", 10f, FontStyle.Bold)
            };
            btnLogin.Click += BtnLogin_Click;
            Controls.AddRange(new Control[] { lblUser, txtUsername, lblPass, txtPassword, btnLogin });
            // Pressing Enter anywhere in the form triggers login.
            AcceptButton = btnLogin;
        }

        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            // The username is trimmed but the password is used as typed, so leading or trailing
            // spaces count as part of it.
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Text;
            if (username.Length == 0 || password.Length == 0)
            {
                AlertDialog.Show("نام کاربری و رمز عبور را وارد کنید.", "ورود");
                return;
            }

            // The button is disabled during the awaited call to block a second click; finally
            // re-enables it on every path, including the early return.
            btnLogin.Enabled = false;
            try
            {
                var (success, results) = await DataManager.LoginUserAsync(username, password);
                // A false result, a null list, or fewer than six entries are all reported as one
                // failure message.
                if (!success || results == null || results.Count < 6)
                {
                    AlertDialog.Show("نام کاربری یا رمز عبور اشتباه است، یا سرور در دسترس نیست.", "ورود ناموفق");
                    return;
                }

                CurrentUser = Program.ToUser(results);
                // Credentials are saved only after CurrentUser is built. Setting DialogResult
                // closes the form when it is shown modally.
                SessionStore.Save(username, password);
                DialogResult = DialogResult.OK;
            }
            finally
            {
                btnLogin.Enabled = true;
            }
        }
    }
}
