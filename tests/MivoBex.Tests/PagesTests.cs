using System.Drawing;
using System.Windows.Forms;
using MivoBex.Classes;
using MivoBex.Controls;
using MivoBex.Forms;

namespace MivoBex.Tests
{
    [Collection("App")]
    public class PagesTests
    {
        /// <summary>
        /// Zone 101 matches the zone the stored readings and the pages use.
        /// </summary>
        internal static readonly User Scan1 = new User(2, "scan1", "", 101, "حوزه ۱۰۱", "");
        private static readonly List<AzmonItem> Exams = new List<AzmonItem> { new AzmonItem { AzmonId = 5001, AzmonName = "ریاضی", IsActive = true } };

        public PagesTests() => AppHost.EnsureServer();

        [Fact]
        public void CheckReadingsPageShowsAReadingAndStoresTheMark()
        {
            int picId = DataLayerTests.SaveRead(5001, 1001003, SheetDrawer.SampleAnswers(8));
            string image = (string)DataLayerTests.Scalar($"SELECT pic_adr FROM result WHERE pic_id = {picId}");
            // SaveRead leaves plain text at the image path; a drawn sheet replaces it so the page
            // can show a picture.
            SheetDrawer.Write(image, "1001003", SheetDrawer.SampleAnswers(8));

            UiThread.Run(async host =>
            {
                var page = new VerifyControl { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                page.SetupData(Exams, Scan1);
                Assert.Contains(UiThread.Field<ListView>(page, "lvSheets").Items.Cast<ListViewItem>(), i => i.Text == "1001003");

                UiThread.Field<TextBox>(page, "txtDav").Text = "1001003";
                await UiThread.Call(page, "ShowReadingAsync");
                Assert.Equal(ImageShowDialog.FormatPasText(SheetDrawer.SampleAnswers(8)), UiThread.Field<TextBox>(page, "txtAnswers").Text);
                Assert.NotNull(UiThread.Field<PictureBox>(page, "picSheet").Image);

                // Stores -1 as vazp, checked after the UI run ends.
                await UiThread.Call(page, "MarkAsync", -1);

                // the server check: the photo searched for goes up under its own number, though the box was edited since
                await DataManager.SendPendingBatchOnceAsync(5001);
                var check = new ImageShowDialog(5001, Scan1);
                check.Show();
                UiThread.Field<TextBox>(check, "txtDav").Text = "1001003";
                await UiThread.Call(check, "BtnSearch_Click", null, EventArgs.Empty);
                await UiThread.Until(() => UiThread.Field<Button>(check, "btnSendToServer").Enabled);
                // The box is changed after the search. The upload must still use 1001003, as the
                // picName check below proves.
                UiThread.Field<TextBox>(check, "txtDav").Text = "1001002";
                await UiThread.Call(check, "BtnSendToServer_Click", null, EventArgs.Empty);
                await UiThread.Until(() => UiThread.Field<Button>(check, "btnSendToServer").Text == "✓ ارسال شد");
                check.Close();
            }, dialog: f =>
            {
                // Only the confirmation titled like this is answered Yes; returning false leaves
                // other dialogs to the helper.
                if (f.Text != "تأیید ارسال") return false;
                f.DialogResult = DialogResult.Yes;
                return true;
            });
            Assert.Equal(-1L, DataLayerTests.Scalar($"SELECT vazp FROM result WHERE pic_id = {picId}"));
            Assert.EndsWith("photo_5001_1001003.jpg", DataManager.GetPasAsync(1001003, 5001).GetAwaiter().GetResult().picName);
        }

        private static void WithUnreadPage(int azmonId, Func<UnreadSheetsControl, ListView, Task> job, Func<Form, bool> dialog = null) =>
            UiThread.Run(async host =>
            {
                var page = new UnreadSheetsControl { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                page.SetupData(azmonId, 101, Scan1);
                var list = UiThread.Field<ListView>(page, "lvSheets");
                // The list fills asynchronously; selecting item 0 before it has rows would throw.
                await UiThread.Until(() => list.Items.Count > 0);
                await job(page, list);
            }, dialog);

        /// <summary>A sheet without a readable number, stored for exam 5001 as ImageProcessor stores it (pas "0$answers").</summary>
        private static int StoreSheetWithoutNumber(string name, int seed, int vazp, int state)
        {
            string image = Path.Combine(AppHost.Dir, name);
            SheetDrawer.Write(image, null, SheetDrawer.SampleAnswers(seed));
            int picId = DataManager.GetNextPicId();
            Assert.True(DataManager.SaveResultInLocal(5001, 0, OmPayloadParser.BuildPas(0, SheetDrawer.SampleAnswers(seed)), vazp, picId, 101, image, 2, state));
            return picId;
        }

        [Fact]
        public void UnreadPageGivesAnUnreadSheetItsNumber()
        {
            // State 10 is an unreadable barcode. Once a number is given, the row must carry dav
            // 1001005 and state 1, pending upload.
            int picId = StoreSheetWithoutNumber("notread.jpg", 9, 1, 10);   // barcode unreadable

            WithUnreadPage(5001, async (page, list) =>
            {
                list.Items[0].Selected = true;
                await UiThread.Call(page, "BtnSetNumber_Click", null, EventArgs.Empty);
            }, dialog: f =>
            {
                if (!(f is WhiteImageDialog)) return false;
                UiThread.Field<TextBox>(f, "txtManualBarcode").Text = "1001005";
                UiThread.Field<Button>(f, "btnConfirm").PerformClick();
                return true;
            });

            Assert.Contains(nameof(WhiteImageDialog), UiThread.Dialogs);
            var row = DataLayerTests.Rows($"SELECT dav, state FROM result WHERE pic_id = {picId}").Single();
            Assert.Equal(new object[] { 1001005L, 1L }, row);

            DataManager.SendPendingBatchOnceAsync(5001).GetAwaiter().GetResult();
            // The uploaded answers are the ones drawn with seed 9.
            Assert.Equal(SheetDrawer.SampleAnswers(9), AppHost.ServerAnswers(5001, 1001005));
        }

        [Fact]
        public void UnreadPageRepairsATimeMarkFailureAndReadsItAgain()
        {
            // A left time mark missing over 30 makes the reader store state 12.
            ScanningTests.ProcessFolder(6003, folder =>
                SheetDrawer.Write(Path.Combine(folder, "marks.jpg"), "1001002", SheetDrawer.SampleAnswers(10), missingLeftMark: 30));
            Assert.Equal(12L, DataLayerTests.Scalar("SELECT state FROM result WHERE azmon_id = 6003"));

            WithUnreadPage(6003, async (page, list) =>
            {
                list.Items[0].Selected = true;
                await UiThread.Call(page, "BtnAutoRepair_Click", null, EventArgs.Empty);
                Assert.NotEmpty(UiThread.Field<List<Rectangle>>(page, "_redRects"));
                // Invoked without awaiting; the list emptying is the sign that the re-read
                // finished.
                page.GetType().GetMethod("BtnCommitRead_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(page, new object[] { null, EventArgs.Empty });
                await UiThread.Until(() => list.Items.Count == 0);
            });

            var row = DataLayerTests.Rows("SELECT dav, state, pas FROM result WHERE azmon_id = 6003").Single();
            Assert.Equal(new object[] { 1001002L, 1L }, row.Take(2));
            Assert.True(OmPayloadParser.TryGetAnswers((string)row[2], out var answers));
            Assert.Equal(SheetDrawer.SampleAnswers(10), answers);
        }

        [Fact]
        public void ReportsPageWritesTheZoneCandidatesReport()
        {
            string report = Path.Combine(Application.StartupPath, "hoze_report.html");
            // Removed first so the read below can only see a report written by this run;
            // File.Delete does not throw on a missing file.
            File.Delete(report);
            UiThread.Run(async host =>
            {
                // Loads zone 101's candidates from the server; 1001001 and 1001005 must come from
                // that data.
                await DataManager.LoadDavAsync(new List<int> { 5001 }, 101);
                var page = new ReportsControl { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                page.SetupData(Exams, Scan1, 5001);
                await UiThread.Until(() => UiThread.Field<ListView>(page, "lvStats").Items.Count > 0);
                await UiThread.Call(page, "BtnHtmlReport_Click", null, EventArgs.Empty);
            });
            string html = File.ReadAllText(report);
            Assert.Contains("1001001", html);
            Assert.Contains("1001005", html);
        }

        [Fact]
        public void BlankNumberPageSendsAWhiteBarcodeSheetWithItsNumber()
        {
            // vazp 3 marks a white barcode. Two such sheets give the page two records to step
            // through.
            int picId = StoreSheetWithoutNumber("white.jpg", 11, 3, 1);   // white barcode: new number
            int nextPicId = StoreSheetWithoutNumber("white2.jpg", 12, 3, 1);

            UiThread.Run(async host =>
            {
                var page = new BarcodeCorrectionDialog { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                page.SetupData(5001, 101, Scan1);
                await UiThread.Until(() => UiThread.Field<List<ZeroBarcodeRecord>>(page, "_records").Count == 2);
                var box = UiThread.Field<TextBox>(page, "_barcodeTextBox");
                box.Text = "1001002";
                await UiThread.Call(page, "SaveButton_Click", null, EventArgs.Empty);
                // The second press comes while the first save is still awaiting. It must not
                // advance past the second sheet; after 1.5 s there must be no completion dialog.
                await UiThread.Call(page, "SaveButton_Click", null, EventArgs.Empty);   // pressed again while the save awaits
                await UiThread.Until(() => UiThread.Field<int>(page, "_currentIndex") == 1);
                await Task.Delay(1500);
                Assert.Empty(UiThread.Dialogs);   // the second sheet is not taken as done

                box.Text = "1001001";
                await UiThread.Call(page, "SaveButton_Click", null, EventArgs.Empty);
                // The completion message appears only after the last record is saved.
                await UiThread.Until(() => UiThread.Dialogs.Contains("MessageBoxForm"));   // "sent to the server"
            });
            Assert.Equal(2L, DataLayerTests.Scalar($"SELECT state FROM result WHERE pic_id = {picId}"));
            Assert.Equal(2L, DataLayerTests.Scalar($"SELECT state FROM result WHERE pic_id = {nextPicId}"));
            // Each sheet reached the server under the number typed for it, in order: seed 11 for
            // the first, seed 12 for the second.
            Assert.Equal(SheetDrawer.SampleAnswers(11), AppHost.ServerAnswers(5001, 1001002));
            Assert.Equal(SheetDrawer.SampleAnswers(12), AppHost.ServerAnswers(5001, 1001001));
        }

        [Fact]
        public void ToolsPageDeletesOneExamsReadingsAndKeepsTheOthers()
        {
            int gone = DataLayerTests.SaveRead(6005, 1001001, SheetDrawer.SampleAnswers(1));
            int kept = DataLayerTests.SaveRead(6006, 1001001, SheetDrawer.SampleAnswers(1));
            string goneImage = (string)DataLayerTests.Scalar($"SELECT pic_adr FROM result WHERE pic_id = {gone}");
            string keptImage = (string)DataLayerTests.Scalar($"SELECT pic_adr FROM result WHERE pic_id = {kept}");
            var exams = new List<AzmonItem> { new AzmonItem { AzmonId = 6005, AzmonName = "الف" }, new AzmonItem { AzmonId = 6006, AzmonName = "ب" } };

            // The queued file only has to exist while SetupData lists the folder, and is removed
            // right after.
            string queued = Path.Combine(MivoBex.Services.PathManager.GetScanQueueDir(), "queued.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(queued));
            File.WriteAllText(queued, "image");

            UiThread.Run(async host =>
            {
                var page = new ToolsControl { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                page.SetupData(exams, Scan1, 6005);
                File.Delete(queued);
                Assert.NotEmpty(UiThread.Field<ListBox>(page, "lstFiles").Items);   // the first folder's files are listed
                await UiThread.Call(page, "BtnDeleteExamData_Click", null, EventArgs.Empty);
            }, dialog: f =>
            {
                if (f.Text != "حذف کل قرائت آزمون") return false;
                f.DialogResult = DialogResult.Yes;
                return true;
            });

            Assert.Empty(DataLayerTests.Rows("SELECT 1 FROM result WHERE azmon_id = 6005"));
            Assert.False(File.Exists(goneImage));
            Assert.Single(DataLayerTests.Rows("SELECT 1 FROM result WHERE azmon_id = 6006"));
            Assert.True(File.Exists(keptImage));
        }

        [Fact]
        public void SettingsPageFindsANewerSetup()
        {
            // A setup named with a newer version, placed in the folder the server serves under
            // /setup.
            File.WriteAllText(Path.Combine(AppHost.SetupDir, "MivoBexSetup-1.0.16.exe"), "setup");
            UiThread.Run(async host =>
            {
                var page = new SettingsControl { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                await UiThread.Call(page, "BtnCheckUpdate_Click", null, EventArgs.Empty);
                await UiThread.Until(() => UiThread.Dialogs.Contains("MessageBoxForm"));   // AlertDialog: "needs an update"
                // The version found is shown with Persian digits.
                Assert.Equal(DataManager.ToPersianDigits("1.0.16"), UiThread.Field<Label>(page, "lblSiteValue").Text);
                Assert.Equal("نیاز به بروزرسانی دارد", UiThread.Field<Label>(page, "lblStatus").Text);
            });
        }

        [Fact]
        public void WhatsNewIsShownOncePerVersion()
        {
            // Marks an older version as seen, so the current one is shown. The second call must
            // not show it again.
            UiStateStore.RememberWhatsNew("1.0.13");
            UiThread.Run(host => { WhatsNewForm.ShowIfNeeded(host); WhatsNewForm.ShowIfNeeded(host); return Task.CompletedTask; });
            Assert.Single(UiThread.Dialogs, nameof(WhatsNewForm));
            Assert.Equal(AppVersion.Current, UiStateStore.LastShownWhatsNewVersion);
        }
    }
}
