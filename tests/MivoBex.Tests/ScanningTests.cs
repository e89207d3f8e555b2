using System.Windows.Forms;
using Config;
using ConnectScanner;
using MivoBex.Classes;
using MivoBex.Controls;
using MivoBex.Forms;
using MivoBex.Services;

namespace MivoBex.Tests
{
    [Collection("App")]
    public class ScanningTests
    {
        public ScanningTests() => AppHost.EnsureServer();

        /// <summary>A feed folder for the stand-in scanner holding the given sheets (file name -> barcode).</summary>
        internal static string Feed(params string[] barcodes)
        {
            // A new folder per call, so pages from earlier tests never reach this scan.
            string feed = Path.Combine(AppHost.Dir, "feed-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(feed);
            // Sheet i carries SampleAnswers(i), which is what the reading-page test compares the
            // server's answers against.
            for (int i = 0; i < barcodes.Length; i++)
                SheetDrawer.Write(Path.Combine(feed, $"sheet{i}.jpg"), barcodes[i], SheetDrawer.SampleAnswers(i));
            Environment.SetEnvironmentVariable("MIVOBEX_SCANNER_FEED", feed);
            return feed;
        }

        /// <summary>Feeds the given sheets and waits until the app has found the stand-in scanner.</summary>
        private static void ConnectFeed(params string[] barcodes)
        {
            Feed(barcodes);
            // Waits for any presence check already running, so the Recheck below starts after the
            // new feed was set.
            WaitFor(() => !ScannerPresence.IsBusy);
            ScannerPresence.Recheck();
            WaitFor(() => !ScannerPresence.IsBusy);
            Assert.True(ScannerPresence.IsConnected);
        }

        private static void WaitFor(Func<bool> done, int seconds = 30)
        {
            // Polls every 100 ms, 300 times for the default 30 seconds, then asserts once more so
            // a condition that became true during the last wait still passes.
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        private static ScanConfig Config(string output) => new ScanConfig { ScannerName = "MivoBex Feed Scanner", OutputPath = output };

        [Fact]
        public void ScannerWritesEachFedPage()
        {
            string feed = Feed("1001001", "1001002");
            string output = Path.Combine(feed, "out");
            var config = Config(output);
            config.FileNameRule = "{Date}";   // a rule without counter or time: still one file a page
            using (var scan = new ScanService())
            {
                // StartScan returns once the run has started; the pages arrive later, hence the
                // wait for two files in the output folder.
                Assert.True(scan.StartScan("MivoBex Feed Scanner", config, IntPtr.Zero));
                WaitFor(() => Directory.Exists(output) && Directory.GetFiles(output, "*.jpg").Length == 2);
            }
        }

        [Fact]
        public void StopScanStopsARun()
        {
            string feed = Feed("1001001", "1001002", "1001003");
            string output = Path.Combine(feed, "out");
            using (var scan = new ScanService())
            {
                // The run is stopped from the first page's callback; the sleep after the wait
                // gives any further page time to arrive, so a single output file shows the run
                // really stopped.
                scan.RawImageCaptured = page => scan.StopScan();
                Assert.True(scan.StartScan("MivoBex Feed Scanner", Config(output), IntPtr.Zero));
                WaitFor(() => Directory.Exists(output) && Directory.GetFiles(output, "*.jpg").Length == 1);
                Thread.Sleep(1500);
            }
            Assert.Single(Directory.GetFiles(output, "*.jpg"));
            // The feed held three sheets; two are expected to remain there, the scanned one gone
            // (the output folder is a subfolder and is not counted).
            Assert.Equal(2, Directory.GetFiles(feed, "*.jpg").Length);
        }

        [Fact]
        public void PresenceFindsTheStandInScannerOnlyWhenItsFeedIsSet()
        {
            ConnectFeed();

            Environment.SetEnvironmentVariable("MIVOBEX_SCANNER_FEED", null);
            ScannerPresence.Recheck();
            WaitFor(() => !ScannerPresence.IsBusy);
            Assert.False(ScannerPresence.IsConnected);
        }

        [Fact]
        public void ScannerTestPageScansOneSheetAndReadsIt()
        {
            ConnectFeed("1001001");
            UiThread.Run(async host =>
            {
                var page = new ScannerTestControl { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                // The page's handlers are private, so they are invoked by reflection once the page
                // has enabled its scan button.
                await UiThread.Until(() => UiThread.Field<Button>(page, "btnRealScan").Enabled);
                await UiThread.Call(page, "BtnRealScan_Click", null, EventArgs.Empty);
                await UiThread.Until(() => UiThread.Field<string>(page, "_lastImagePath") != null);
                Assert.NotNull(UiThread.Field<PictureBox>(page, "picTestResult").Image);

                await UiThread.Call(page, "BtnCheckSettings_Click", null, EventArgs.Empty);
                // The settings check opens a MessageBoxForm, which UiThread records and closes; by
                // then the info label must show the fed sheet's barcode.
                await UiThread.Until(() => UiThread.Dialogs.Contains("MessageBoxForm"));
                Assert.Contains("بارکد: 1001001", UiThread.Field<Label>(page, "lblImageInfo").Text);
            });
        }

        [Fact]
        public void ReadingPageReadsTheFedSheetsAndSendsThem()
        {
            ConnectFeed("2001002", "2001003");
            // Only exam 5002 is offered, so the reading page stores the fed sheets under it.
            var exams = new List<AzmonItem> { new AzmonItem { AzmonId = 5002, AzmonName = "فیزیک", IsActive = true } };
            UiThread.Run(async host =>
            {
                var page = new ScanControl { Dock = DockStyle.Fill };
                host.Controls.Add(page);
                page.SetupData(exams, PagesTests.Scan1);
                await UiThread.Call(page, "StartScanningAsync");
                // Allows up to 90 seconds for both sheets to be read, stored and sent, seen as two
                // rows in state 2.
                await UiThread.Until(() => DataLayerTests.Rows("SELECT 1 FROM result WHERE azmon_id = 5002 AND dav IN (2001002, 2001003) AND state = 2").Count == 2, 90);
                await UiThread.Call(page, "StopScanningAsync");
            }, dialog: f =>
            {
                // The presence prompt is answered OK and, by returning true, left for the page to
                // handle; UiThread closes every other modal dialog.
                if (!(f is PresencePromptDialog)) return false;
                f.DialogResult = DialogResult.OK;   // present
                return true;
            });
            // The server must now hold the answers drawn on sheets 0 and 1.
            Assert.Equal(SheetDrawer.SampleAnswers(0), AppHost.ServerAnswers(5002, 2001002));
            Assert.Equal(SheetDrawer.SampleAnswers(1), AppHost.ServerAnswers(5002, 2001003));
        }

        /// <summary>Reads a folder as the scan page does; returns the rows stored for the exam.</summary>
        internal static List<object[]> ProcessFolder(int azmonId, Action<string> addSheets)
        {
            // One folder per exam id; the wait counts every file in it, so sheets left from an
            // earlier run would raise the expected count.
            string folder = Path.Combine(AppHost.Dir, "scan-" + azmonId);
            Directory.CreateDirectory(folder);
            addSheets(folder);
            int count = Directory.GetFiles(folder).Length;
            var processor = new ImageProcessor { ContinueOnDefect = true };
            using (var cts = new CancellationTokenSource())
            {
                // The run is cancelled once the exam has a row per file; a fault or cancellation
                // from it surfaces from Wait as AggregateException and is ignored.
                var run = Task.Run(() => processor.ProcessImagesAsync(2, azmonId, folder, false, 1, 101, cts.Token));
                WaitFor(() => Convert.ToInt32(DataLayerTests.Scalar($"SELECT COUNT(*) FROM result WHERE azmon_id = {azmonId}")) >= count, 90);
                cts.Cancel();
                try { run.Wait(10000); } catch (AggregateException) { }
            }
            // Ordered by candidate number descending, so the good sheet (1001005), the time-mark
            // sheet (1001004) and the white-barcode sheet (0) come in that order.
            return DataLayerTests.Rows($"SELECT dav, state, vazp, pic_adr, pas FROM result WHERE azmon_id = {azmonId} ORDER BY dav DESC");
        }

        [Fact]
        public void ImageProcessorStoresEachSheetWithItsState()
        {
            var rows = ProcessFolder(6001, folder =>
            {
                SheetDrawer.Write(Path.Combine(folder, "a-good.jpg"), "1001005", SheetDrawer.SampleAnswers(5));
                SheetDrawer.Write(Path.Combine(folder, "b-white.jpg"), null, SheetDrawer.SampleAnswers(6));
                SheetDrawer.Write(Path.Combine(folder, "c-marks.jpg"), "1001004", SheetDrawer.SampleAnswers(7), missingLeftMark: 20);
            });

            Assert.Equal(3, rows.Count);
            // Expected: the good sheet in state 1 with vazp 1 and its answers intact, the
            // time-mark failure in state 12, the white barcode stored as candidate 0 in state 1
            // with vazp 3, and every row's image file on disk.
            Assert.Equal(new object[] { 1001005L, 1L, 1L }, rows[0].Take(3));   // read: pending upload
            Assert.True(OmPayloadParser.TryGetAnswers((string)rows[0][4], out var answers));
            Assert.Equal(SheetDrawer.SampleAnswers(5), answers);
            Assert.Equal(new object[] { 1001004L, 12L }, rows[1].Take(2));       // time-mark failure: unread
            Assert.Equal(new object[] { 0L, 1L, 3L }, rows[2].Take(3));          // white barcode: new number
            Assert.All(rows, r => Assert.True(File.Exists((string)r[3])));
        }
    }
}
