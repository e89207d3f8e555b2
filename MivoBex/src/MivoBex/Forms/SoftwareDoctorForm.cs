/*
 * Diagnostic window that, once shown, runs four checks (server, TWAIN, scanner, local database)
 * and writes one ✅ or ❌ line per check into a read-only text box. The server check runs first and
 * is awaited; the other three then run in sequence on one worker thread.
 */
using System.Configuration;
using System.Threading.Tasks;
using ConnectScanner;
using MivoBex.Classes;
using MivoBex.Services;

namespace MivoBex.Forms
{
    /// <summary>دکتر نرم‌افزار: بررسی سرور، TWAIN، اسکنر و دیتابیس محلی.</summary>
    public class SoftwareDoctorForm : Form
    {
        private readonly TextBox txtReport;

        public SoftwareDoctorForm()
        {
            Text = "دکتر نرم‌افزار";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 260);
            Font = new Font("Tahoma", 9.5f);

            txtReport = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, BackColor = Color.White, Text = "در حال بررسی..." };
            var btnClose = new Button { Text = "بستن", Dock = DockStyle.Bottom, Height = 34, DialogResult = DialogResult.OK };
            Controls.Add(txtReport);
            Controls.Add(btnClose);
            // The placeholder text stays until all checks finish, then it is replaced in one
            // assignment.
            Shown += async (s, e) => txtReport.Text = string.Join(Environment.NewLine, await RunChecksAsync());
        }

        private static async Task<string[]> RunChecksAsync()
        {
            string server = await CheckServerAsync();
            // Lines come back in a fixed order: server, TWAIN, scanner, database.
            return await Task.Run(() => new[] { server, CheckTwain(), CheckScanner(), CheckDatabase() });
        }

        private static string Line(bool ok, string name, string detail) => (ok ? "✅ " : "❌ ") + name + ": " + detail;

        private static async Task<string> CheckServerAsync()
        {
            string url = ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "";
            try
            {
                // Any HTTP response counts as reachable, even 404 or 500. Only an exception, such
                // as the 8-second timeout or an unusable URL, marks the check as failed, and the
                // inner exception's message is preferred.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                using (var resp = await http.GetAsync(url))
                    return Line(true, "سرور", url + " پاسخ داد (HTTP " + (int)resp.StatusCode + ")");
            }
            catch (Exception ex)
            {
                return Line(false, "سرور", url + " در دسترس نیست — " + (ex.InnerException ?? ex).Message);
            }
        }

        private static string CheckTwain()
        {
            using (var svc = new ScanService())
            {
                // This check always reports success, with the DSM description and the raw source
                // count; the ScanService is disposed afterwards.
                int sources = svc.GetScannerNamesRaw().Count;
                return Line(true, "TWAIN", TwainBootstrap.DescribeDsm() + " | منابع: " + sources);
            }
        }

        private static string CheckScanner()
        {
            ScannerPresence.Recheck();
            // Polls up to 100 times at 100 ms intervals, about 10 seconds, while the presence
            // check is busy, then reports whatever state it has reached.
            for (int i = 0; i < 100 && ScannerPresence.IsBusy; i++)
                System.Threading.Thread.Sleep(100);
            return ScannerPresence.IsConnected
                ? Line(true, "اسکنر", ScannerPresence.ActiveName)
                : Line(false, "اسکنر", "اسکنر فیزیکی پیدا نشد");
        }

        private static string CheckDatabase()
        {
            try
            {
                // The size uses integer division; e.g. 1536 bytes shows as 1 KB.
                DataManager.EnsureHealthyDatabase(force: true);
                string path = DataManager.GetDatabasePath();
                return Line(true, "دیتابیس", path + " (" + new FileInfo(path).Length / 1024 + " KB)");
            }
            catch (Exception ex)
            {
                return Line(false, "دیتابیس", ex.Message);
            }
        }
    }
}
