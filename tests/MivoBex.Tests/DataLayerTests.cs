using System.Data.SQLite;
using System.Reflection;
using MivoBex.Classes;

namespace MivoBex.Tests
{
    public class DataLayerTests
    {
        public DataLayerTests() => AppHost.EnsureServer();

        internal static object Scalar(string sql) => Rows(sql)[0][0];

        internal static List<object[]> Rows(string sql)
        {
            string cs = (string)typeof(DataManager).GetField("_connectionString", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var rows = new List<object[]>();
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

        internal static int SaveRead(int azmonId, int dav, string answers)
        {
            int picId = DataManager.GetNextPicId();
            Assert.True(DataManager.SaveResultInLocal(azmonId, dav, OmPayloadParser.BuildPas(dav, answers), 1, picId, 101, "/tmp/sheet" + picId + ".jpg", 2, 1));
            return picId;
        }

        [Fact]
        public async Task LoginChecksThePassword()
        {
            var (ok, user) = await DataManager.LoginUserAsync("scan1", "1111");
            Assert.True(ok);
            Assert.Equal(2, Convert.ToInt32(user[0]));
            Assert.Equal(101, Convert.ToInt32(user[3]));

            var (bad, none) = await DataManager.LoginUserAsync("scan1", "wrong");
            Assert.False(bad);
            Assert.Null(none);
        }

        [Fact]
        public async Task ExamsAndCandidatesOfTheZoneAreLoaded()
        {
            var exams = await DataManager.LoadAzmonAsync(101);
            Assert.Equal(new[] { 5001, 5002 }, exams.Select(e => Convert.ToInt32(e[0])).OrderBy(i => i));

            Assert.True(await DataManager.LoadDavAsync(new List<int> { 5001, 5002 }, 101));
            Assert.Equal(5, DataManager.CountOfficialDavs(5001, 101));
            Assert.True(DataManager.CheckDav(1001003, 5001, 101));
            Assert.False(DataManager.CheckDav(1002001, 5001, 101));
        }

        [Fact]
        public async Task ReadSheetIsUploadedCheckedAndDeletedOnTheServer()
        {
            string answers = SheetDrawer.SampleAnswers(3);
            int picId = SaveRead(5001, 1001004, answers);

            var outcome = await DataManager.SendPendingBatchOnceAsync(5001);
            Assert.True(outcome.Sent >= 1);
            Assert.Equal(2L, Scalar($"SELECT state FROM result WHERE pic_id = {picId}"));

            var (_, pas) = await DataManager.GetPasAsync(1001004, 5001);
            Assert.Equal(answers, pas);
            Assert.True(await DataManager.TaeedPasAsync(5001, 1001004, 2, 1));

            var missing = await DataManager.GetMissingDavsAsync(5001, 101);
            Assert.True(missing.Ok);
            Assert.DoesNotContain(1001004, missing.Davs);
            Assert.Contains(1001005, missing.Davs);

            var deleted = await DataManager.DeleteResultAsync(5001, 1001004, picId, 2);
            Assert.True(deleted.success);
            Assert.Contains(1001004, (await DataManager.GetMissingDavsAsync(5001, 101)).Davs);
        }

        [Fact]
        public async Task UploadToAFailingServerKeepsTheRowPending()
        {
            int picId = SaveRead(5002, 2001001, SheetDrawer.SampleAnswers(1));
            var field = typeof(DataManager).GetField("_baseUrl", BindingFlags.NonPublic | BindingFlags.Static);
            field.SetValue(null, "http://127.0.0.1:1");
            try { await DataManager.SendPendingBatchOnceAsync(5002); }
            finally { field.SetValue(null, AppHost.BaseUrl); }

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
            Assert.Equal(new object[] { 1L, 1L }, Rows($"SELECT state, retry_count FROM result WHERE pic_id = {picId}").Single());

            for (int i = 0; i < 5; i++)
                await DataManager.SendPendingBatchOnceAsync(UserPrivileges.FreeExamId);
            Assert.Equal(new object[] { 4L, 6L }, Rows($"SELECT state, retry_count FROM result WHERE pic_id = {picId}").Single());
        }

        [Fact]
        public async Task CorrectionIsSentWithItsPhoto()
        {
            var photo = await DataManager.SendFixedPhotoAsync(5001, 1001002, "jpg", new byte[] { 0xFF, 0xD8, 1, 2, 3 }, 2);
            Assert.True(photo.IsSuccess);
            Assert.Equal(5, photo.Data.size);

            var record = new PendingCorrectionRecord
            {
                AzmonId = 5001, Dav = 1001002, PicId = 900001, Vazp = 3, UserId = 2, Verified = 1,
                Pas = OmPayloadParser.BuildPas(0, SheetDrawer.SampleAnswers(2)), PicAdr = "white.jpg", TimeAdded = "2026-12-10 10:00:00"
            };
            Assert.True(await DataManager.SendCorrectionsToServerAsync(new List<PendingCorrectionRecord> { record }));
            Assert.DoesNotContain(1001002, (await DataManager.GetMissingDavsAsync(5001, 101)).Davs);
            Assert.True(File.Exists((await DataManager.GetPasAsync(1001002, 5001)).picName));
        }

        [Fact]
        public async Task VersionCheckFindsTheNewestSetupFile()
        {
            File.WriteAllText(Path.Combine(AppHost.SetupDir, "MivoBexSetup-1.0.16.exe"), "setup");
            File.WriteAllText(Path.Combine(AppHost.SetupDir, "MivoBexSetup-1.0.17.exe"), "setup");

            var info = await DataManager.CheckLatestVersionAsync();
            Assert.Equal("1.0.17", info.LatestVersion);
            Assert.True(AppVersion.IsUpdateNeeded(info));
            Assert.Same(info, AppVersion.LastCheck);
        }

        [Fact]
        public void VersionRules()
        {
            Assert.True(AppVersion.AreEqual("v1.0.15", "1.0.15.0"));
            Assert.False(AppVersion.AreEqual(null, AppVersion.Current));
            Assert.False(AppVersion.IsUpdateNeeded(new ClientVersionInfo { LatestVersion = AppVersion.Current }));
            Assert.True(AppVersion.IsUpdateNeeded(new ClientVersionInfo { LatestVersion = AppVersion.Current, UpdateRequired = true }));
            Assert.Equal(new[] { "1.0.15" }, ReleaseNotes.Since("1.0.13").Select(n => n.Version));
        }

        [Fact]
        public void FreeExamIsOnlyForUsersWithoutAZone()
        {
            Assert.True(UserPrivileges.IsPrivileged(new User(1, "admin", "", 0, "", "")));
            Assert.False(UserPrivileges.IsPrivileged(new User(2, "scan1", "", 101, "", "")));
            Assert.True(UserPrivileges.IsValidExamId(UserPrivileges.CreateFreeExam().AzmonId));
            Assert.False(UserPrivileges.IsValidExamId(0));
        }
    }
}
