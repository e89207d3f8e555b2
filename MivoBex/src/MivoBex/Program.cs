/*
 * Starts the desktop application. It configures the runtime and shows any unhandled exception in a
 * message box. It then initialises TWAIN and picks the user, either from a stored session or from
 * the login dialog, before running the main form. TryAutoLogin replays saved credentials through
 * DataManager.LoginUserAsync, and ToUser turns the returned list into a User. A rejected or short
 * answer clears the stored session, so the next start shows the login form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MivoBex.Classes;
using MivoBex.Forms;

namespace MivoBex
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            MivoBex.Utilities.WindowsCompatibility.Configure();

            // CatchException sends UI-thread exceptions to the ThreadException handler below
            // rather than ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.ThreadException += (s, e) =>
            {
                MessageBox.Show(e.Exception.Message, "خطا",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                MessageBox.Show(ex?.Message ?? "خطای ناشناخته", "خطا",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // مقداردهی اولیهٔ TWAIN
            try { ConnectScanner.TwainBootstrap.Ensure(); } catch { }

            try
            {
                // ورود خودکار: اگر session ذخیره‌شده و هنوز معتبر است، بدون فرم لاگین می‌رویم جلو
                User user = TryAutoLogin();

                if (user == null)
                {
                    using (var loginForm = new LoginForm())
                    {
                        // Cancelling the dialog, or an OK with no user, leaves Main without ever
                        // opening the main form.
                        if (loginForm.ShowDialog() != DialogResult.OK || loginForm.CurrentUser == null)
                            return;
                        user = loginForm.CurrentUser;
                    }
                }

                Application.Run(new MainForm(user));
            }
            catch (Exception ex)
            {
                MessageBox.Show("برنامه نتوانست شروع شود:\n" + ex.Message,
                    "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static User TryAutoLogin()
        {
            try
            {
                if (!SessionStore.TryGet(out var username, out var password))
                    return null;

                var task = DataManager.LoginUserAsync(username, password);
                // A login still running after 15 seconds gives null here. One that failed makes
                // Wait throw into the catch below. In both cases the stored session is kept.
                task.Wait(15_000);
                if (task.Status != TaskStatus.RanToCompletion)
                    return null;

                var (success, results) = task.Result;
                if (!success || results == null)
                {
                    // رمز عوض شده یا session منقضی شده → این نوبت manual
                    SessionStore.Clear();
                    return null;
                }

                // ToUser reads indexes 0 to 5, so a shorter list is handled like a rejected login.
                if (results.Count < 6)
                {
                    SessionStore.Clear();
                    return null;
                }

                return ToUser(results);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>کاربر را از فهرست برگشتی LoginUserAsync می‌سازد (ورود خودکار و فرم ورود).</summary>
        internal static User ToUser(System.Collections.IList list)
        {
            bool isMainMode = true;
            // The seventh element is optional: a six-item list gives true, and a seven-item list
            // holding false gives false.
            if (list.Count > 6)
                isMainMode = Convert.ToBoolean(list[6]);

            return new User(
                Convert.ToInt32(list[0]),
                list[1]?.ToString(),
                list[2]?.ToString(),
                Convert.ToInt32(list[3]),
                list[4]?.ToString(),
                list[5]?.ToString(),
                isMainMode);
        }
    }
}
