using Config;
using ConnectScanner;
using MivoBex.Classes;
using MivoBex.Services;

namespace MivoBex.Tests
{
    public class ScanningTests
    {
        public ScanningTests() => AppHost.EnsureServer();

        /// <summary>A feed folder for the stand-in scanner holding the given sheets (file name -> barcode).</summary>
        internal static string Feed(params string[] barcodes)
        {
            string feed = Path.Combine(AppHost.Dir, "feed-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(feed);
            for (int i = 0; i < barcodes.Length; i++)
                SheetDrawer.Write(Path.Combine(feed, $"sheet{i}.jpg"), barcodes[i], SheetDrawer.SampleAnswers(i));
            Environment.SetEnvironmentVariable("MIVOBEX_SCANNER_FEED", feed);
            return feed;
        }

        private static void WaitFor(Func<bool> done, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        private static ScanConfig Config(string output) => new ScanConfig { ScannerName = "MivoBex Feed Scanner", OutputPath = output };

        [Fact]
        public void ScannerWritesEachFedPageAndStopsWhenTheFeedIsEmpty()
        {
            string feed = Feed("1001001", "1001002");
            string output = Path.Combine(feed, "out");
            using (var scan = new ScanService())
            {
                Assert.True(scan.StartScan("MivoBex Feed Scanner", Config(output), IntPtr.Zero));
                WaitFor(() => Directory.Exists(output) && Directory.GetFiles(output, "*.jpg").Length == 2);
            }
            Assert.Empty(Directory.GetFiles(feed, "*.jpg"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(feed, "fed")).Length);
        }

        [Fact]
        public void StopScanStopsARun()
        {
            string feed = Feed("1001001", "1001002", "1001003");
            string output = Path.Combine(feed, "out");
            using (var scan = new ScanService())
            {
                scan.RawImageCaptured = page => scan.StopScan();
                Assert.True(scan.StartScan("MivoBex Feed Scanner", Config(output), IntPtr.Zero));
                WaitFor(() => Directory.Exists(output) && Directory.GetFiles(output, "*.jpg").Length == 1);
                Thread.Sleep(1500);
            }
            Assert.Single(Directory.GetFiles(output, "*.jpg"));
            Assert.Equal(2, Directory.GetFiles(feed, "*.jpg").Length);
        }

        [Fact]
        public void PresenceFindsTheStandInScannerOnlyWhenItsFeedIsSet()
        {
            Feed();
            using (var scan = new ScanService())
                Assert.Equal("MivoBex Feed Scanner", ScannerCatalog.FindConnected(scan.GetScannerNames(), null, scan.ProbeSource));
            ScannerPresence.Recheck();
            WaitFor(() => !ScannerPresence.IsBusy);
            Assert.True(ScannerPresence.IsConnected);

            Environment.SetEnvironmentVariable("MIVOBEX_SCANNER_FEED", null);
            using (var scan = new ScanService())
                Assert.Null(ScannerCatalog.FindConnected(scan.GetScannerNames(), null, scan.ProbeSource));
            ScannerPresence.Recheck();
            WaitFor(() => !ScannerPresence.IsBusy);
            Assert.False(ScannerPresence.IsConnected);
        }

        [Fact]
        public void CatalogKeepsPhysicalScannersAndPrefersTheConfiguredOne()
        {
            var physical = ScannerCatalog.PhysicalOnly(new List<string> { "WIA-Canon DR", "TWAIN2 FreeImage Software Scanner", "Kodak i2900", "Avision AD240" });
            Assert.Equal(new[] { "Kodak i2900", "Avision AD240" }, physical);
            Assert.Equal("Avision AD240", ScannerCatalog.FindConnected(physical, "avision ad240", name => true));
            Assert.Equal("Kodak i2900", ScannerCatalog.FindConnected(physical, "Avision AD240", name => name.StartsWith("Kodak")));
            Assert.True(ScannerCatalog.ApplyProfile(new ScanConfig(), "Avision AD240").DocumentScanMode);
        }

        /// <summary>Reads a folder as the scan page does; returns the rows stored for the exam.</summary>
        internal static List<object[]> ProcessFolder(int azmonId, Action<string> addSheets)
        {
            string folder = Path.Combine(AppHost.Dir, "scan-" + azmonId);
            Directory.CreateDirectory(folder);
            addSheets(folder);
            int count = Directory.GetFiles(folder).Length;
            var processor = new ImageProcessor { ContinueOnDefect = true };
            using (var cts = new CancellationTokenSource())
            {
                var run = Task.Run(() => processor.ProcessImagesAsync(2, azmonId, folder, false, 1, 101, cts.Token));
                WaitFor(() => Convert.ToInt32(DataLayerTests.Scalar($"SELECT COUNT(*) FROM result WHERE azmon_id = {azmonId}")) >= count, 90);
                cts.Cancel();
                try { run.Wait(10000); } catch (AggregateException) { }
            }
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
            Assert.Equal(new object[] { 1001005L, 1L, 1L }, rows[0].Take(3));   // read: pending upload
            Assert.True(OmPayloadParser.TryGetAnswers((string)rows[0][4], out var answers));
            Assert.Equal(SheetDrawer.SampleAnswers(5), answers);
            Assert.Equal(new object[] { 1001004L, 12L }, rows[1].Take(2));       // time-mark failure: unread
            Assert.Equal(new object[] { 0L, 1L, 3L }, rows[2].Take(3));          // white barcode: new number
            Assert.All(rows, r => Assert.True(File.Exists((string)r[3])));
        }
    }
}
