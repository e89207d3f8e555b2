using System.Data.SQLite;
using System.Reflection;
using MivoBex.Classes;

namespace MivoBex.Tests
{
    [Collection("App")]
    public class DataLayerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test calls EnsureServer, which
        /// returns at once while the server process is still running.
        /// </summary>
        public DataLayerTests() => AppHost.EnsureServer();

        /// <summary>
        /// Gives the first column of the first row; a query returning no rows makes the list index
        /// throw. SQLite integers come back as long, hence expectations such as 2L.
        /// </summary>
        internal static object Scalar(string sql) => Rows(sql)[0][0];

        internal static List<object[]> Rows(string sql)
        {
            // Reads DataManager's private connection string by reflection, so the helper opens the
            // same database file AppHost pointed the data layer at.
            string cs = (string)typeof(DataManager).GetField("_connectionString", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var rows = new List<object[]>();
            // A fresh connection per call; ExecuteReader also runs statements without results,
            // such as the DELETE that StartTests sends through here, giving an empty list.
            using (var conn = new SQLiteConnection(cs).OpenAndReturn())
            using (var reader = new SQLiteCommand(sql, conn).ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            return rows;
        }

        /// <summary>Stores a read sheet as ImageProcessor does (state 1: pending upload), its image under the tests' folder.</summary>
        internal static int SaveRead(int azmonId, int dav, string answers, int state = 1)
        {
            int picId = DataManager.GetNextPicId();
            string image = Path.Combine(AppHost.Dir, "sheets", picId + ".jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(image));
            // The placeholder text gives the row an image path that exists on disk; it is not a
            // real image.
            File.WriteAllText(image, "image");
            // The answers are packed with the client's own BuildPas so the stored pas has the
            // shape real reads have; Assert.True fails the test if the insert reports failure.
            Assert.True(DataManager.SaveResultInLocal(azmonId, dav, OmPayloadParser.BuildPas(dav, answers), 1, picId, 101, image, 2, state));
            return picId;
        }

        [Fact]
        public async Task ReadSheetIsUploadedAndConfirmedOnTheServer()
        {
            int picId = SaveRead(5001, 1001004, SheetDrawer.SampleAnswers(3));

            // Sent counts rows uploaded in this batch, which must include this one; the row then
            // moves from state 1 to 2, and the server's confirmation call for the candidate must
            // succeed.
            var outcome = await DataManager.SendPendingBatchOnceAsync(5001);
            Assert.True(outcome.Sent >= 1);
            Assert.Equal(2L, Scalar($"SELECT state FROM result WHERE pic_id = {picId}"));
            Assert.True(await DataManager.TaeedPasAsync(5001, 1001004, 2, 1));
        }

        [Fact]
        public void ReadAndSentFiguresCountOnlyGoodReadingsAndSentRows()
        {
            // One row in each of states 1, 2, 10 and 12, for candidates 1001002, 1001003, 1001011
            // and 1001013; the report, the detailed stats and the reading page's counters are all
            // expected to count only states 1 and 2 as good readings and only state 2 as sent.
            foreach (int state in new[] { 1, 2, 10, 12 })
                SaveRead(6004, 1001001 + state, SheetDrawer.SampleAnswers(state), state);

            var report = DataManager.GetReport(6004, 101, 2);
            Assert.Equal(2, report["count_corect_scan"]);
            Assert.Equal(1, report["count_sended_to_server"]);
            var stats = DataManager.GetDetailedScanStats(6004);
            Assert.Equal(2, stats["successful"]);
            Assert.Equal(1, stats["saved"]);
            Assert.Equal(2, DataManager.CountSuccessfulReads(6004));   // the reading page's figures
            Assert.Equal(1, DataManager.CountSentToServer(6004));
        }

        [Fact]
        public async Task UploadToAFailingServerKeepsTheRowPending()
        {
            int picId = SaveRead(5002, 2001001, SheetDrawer.SampleAnswers(1));
            var field = typeof(DataManager).GetField("_baseUrl", BindingFlags.NonPublic | BindingFlags.Static);
            field.SetValue(null, "http://127.0.0.1:1");
            try { await DataManager.SendPendingBatchOnceAsync(5002); }
            finally { field.SetValue(null, AppHost.BaseUrl); }

            // A failed upload leaves the row pending with one retry counted, and the next batch
            // against the real server sends it.
            Assert.Equal(1L, Scalar($"SELECT state FROM result WHERE pic_id = {picId}"));
            Assert.Equal(1L, Scalar($"SELECT retry_count FROM result WHERE pic_id = {picId}"));

            await DataManager.SendPendingBatchOnceAsync(5002);
            Assert.Equal(2L, Scalar($"SELECT state FROM result WHERE pic_id = {picId}"));
        }

        [Fact]
        public async Task RowTheServerRejectsIsRetriedThenSetAside()
        {
            int picId = SaveRead(UserPrivileges.FreeExamId, 1001001, SheetDrawer.SampleAnswers(4));   // an exam the server doesn't know
            await DataManager.SendPendingBatchOnceAsync(UserPrivileges.FreeExamId);
            // After one rejected batch the row stays pending, state 1, with retry_count 1.
            Assert.Equal(new object[] { 1L, 1L }, Rows($"SELECT state, retry_count FROM result WHERE pic_id = {picId}").Single());

            // Five more batches make six attempts in all: retry_count reaches 6 and the row moves
            // to state 4, out of the pending set.
            for (int i = 0; i < 5; i++)
                await DataManager.SendPendingBatchOnceAsync(UserPrivileges.FreeExamId);
            Assert.Equal(new object[] { 4L, 6L }, Rows($"SELECT state, retry_count FROM result WHERE pic_id = {picId}").Single());
        }

        [Fact]
        public void VersionRules()
        {
            // These assertions fix the comparison rules: a leading v and a trailing .0 are
            // ignored, null never matches, an equal latest version needs no update unless
            // UpdateRequired is set, and the notes since 1.0.13 are just 1.0.15.
            Assert.True(AppVersion.AreEqual("v1.0.15", "1.0.15.0"));
            Assert.False(AppVersion.AreEqual(null, AppVersion.Current));
            Assert.False(AppVersion.IsUpdateNeeded(new ClientVersionInfo { LatestVersion = AppVersion.Current }));
            Assert.True(AppVersion.IsUpdateNeeded(new ClientVersionInfo { LatestVersion = AppVersion.Current, UpdateRequired = true }));
            Assert.Equal(new[] { "1.0.15" }, ReleaseNotes.Since("1.0.13").Select(n => n.Version));
        }

        [Fact]
        public void FreeExamIsOnlyForUsersWithoutAZone()
        {
            // A user with zone 0 counts as privileged and one in zone 101 does not.
            Assert.True(UserPrivileges.IsPrivileged(new User(1, "admin", "", 0, "", "")));
            Assert.False(UserPrivileges.IsPrivileged(new User(2, "scan1", "", 101, "", "")));
        }
    }
}
