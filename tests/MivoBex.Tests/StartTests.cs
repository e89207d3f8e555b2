using System.Reflection;
using System.Windows.Forms;
using MivoBex.Classes;
using MivoBex.Forms;

namespace MivoBex.Tests
{
    [Collection("App")]
    public class StartTests
    {
        public StartTests() => AppHost.EnsureServer();

        [Fact]
        public void LoginFormLogsInAndSavesTheSession()
        {
            // Starts with no saved session, so only this login can create one.
            SessionStore.Clear();
            LoginForm form = null;
            UiThread.Run(async host =>
            {
                form = new LoginForm();
                form.Show();
                var user = UiThread.Field<TextBox>(form, "txtUsername");
                var password = UiThread.Field<TextBox>(form, "txtPassword");
                var login = UiThread.Field<Button>(form, "btnLogin");

                user.Text = "scan1";
                // An empty password and then a wrong one each raise one dialog; waiting for two
                // dialogs with the button enabled again means both attempts ended without closing
                // the form or setting a user.
                login.PerformClick();                     // empty password
                password.Text = "wrong";
                login.PerformClick();
                await UiThread.Until(() => UiThread.Dialogs.Count == 2 && login.Enabled);
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Null(form.CurrentUser);

                password.Text = "1111";
                login.PerformClick();
                await UiThread.Until(() => form.DialogResult == DialogResult.OK);
                form.Close();
            });
            Assert.Equal(101, form.CurrentUser.HozeId);
            Assert.Equal("حوزه ۱۰۱ تهران", form.CurrentUser.HozeName);
            Assert.True(SessionStore.TryGet(out var name, out var pass));
            Assert.Equal(("scan1", "1111"), (name, pass));
            Assert.DoesNotContain("1111", File.ReadAllLines(Path.Combine(MivoBex.Services.PathManager.GetAppDir(), "DB", "session.dat")));   // kept protected, not in clear
        }

        [Fact]
        public void MainWindowLoadsTheZoneExamsAndCandidates()
        {
            // Empties the candidate table so the count below reaches 5 only once the main window
            // has loaded exam 5001's candidates for zone 101.
            DataLayerTests.Rows("DELETE FROM tbl_dav");
            UiStateStore.RememberWhatsNew(AppVersion.Current);
            List<int> exams = null;
            UiThread.Run(async host =>
            {
                var main = new MainForm(PagesTests.Scan1);
                main.Show();
                try
                {
                    await UiThread.Until(() => DataManager.CountOfficialDavs(5001, 101) == 5);
                    // Sorting makes the check independent of the order in which the exams were
                    // loaded.
                    exams = main._azmonList.Select(a => a.AzmonId).OrderBy(i => i).ToList();
                }
                finally { main.Close(); }
            });
            Assert.Equal(new[] { 5001, 5002 }, exams);
        }

        /// <summary>
        /// TryAutoLogin is a private static method of Program, so it is invoked by reflection with
        /// no arguments.
        /// </summary>
        private static User TryAutoLogin() =>
            (User)typeof(LoginForm).Assembly.GetType("MivoBex.Program")
                .GetMethod("TryAutoLogin", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        [Fact]
        public void SavedSessionLogsInByItselfUntilTheServerRefusesIt()
        {
            SessionStore.Save("scan1", "1111");
            Assert.Equal(2, TryAutoLogin().UserId);
            Assert.True(SessionStore.TryGet(out _, out _));

            // With a password the server refuses, auto-login gives null and the saved session is
            // removed.
            SessionStore.Save("scan1", "changed");
            Assert.Null(TryAutoLogin());
            Assert.False(SessionStore.TryGet(out _, out _));
        }
    }
}
