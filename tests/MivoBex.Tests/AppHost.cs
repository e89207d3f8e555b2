using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MivoBex.Classes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivoBex.Tests
{
    /// <summary>The app's tests share one collection, whose end stops the exam server's stand-in.</summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppCollection.ServerStopper>
    {
        public sealed class ServerStopper : IDisposable
        {
            public void Dispose() => AppHost.StopServer();
        }
    }

    /// <summary>
    /// Starts the exam server's stand-in on a free loopback port and points the app's settings at it,
    /// as App.config does for the program, before DataManager is first used.
    /// </summary>
    public static class AppHost
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string SetupDir = Path.Combine(Dir, "setup");
        public static string BaseUrl { get; private set; }
        private static Process _server;
        private static readonly object Lock = new object();

        public static void EnsureServer()
        {
            lock (Lock)
            {
                // The server outlives a single test class and is shared by the whole collection;
                // it is started again only if it was never started or has exited.
                if (_server != null && !_server.HasExited) return;
                // Emptied on every start, so only setup files written during this run can look
                // like a newer release.
                if (Directory.Exists(SetupDir)) Directory.Delete(SetupDir, true);
                Directory.CreateDirectory(SetupDir);
                int port;
                // Port 0 lets the OS pick a free loopback port. The probe is stopped so the server
                // can bind that port itself.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = "http://127.0.0.1:" + port;
                _server = Process.Start(new ProcessStartInfo("mono",
                    $"\"{Path.Combine(Dir, "ExamServer.exe")}\" {BaseUrl}/ \"{Path.Combine(Dir, "data.json")}\" \"{SetupDir}\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
                var output = _server.StandardOutput;
                // Blocks until the server prints its first line, so no test calls BaseUrl before
                // the server is listening.
                output.ReadLine(); // "listening"
                // Keeps draining stdout so a full redirected pipe cannot stall the server.
                Task.Run(() => { while (output.ReadLine() != null) { } });

                // These are private statics set by name through reflection. Renaming the fields in
                // DataManager or AppVersion breaks this with a null field.
                SetDataManager("_baseUrl", BaseUrl);
                typeof(AppVersion).GetField("_setupBaseUrl", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, BaseUrl + "/setup");

                // a fresh local database beside the tests (the program keeps it beside MivoBex.exe)
                string db = Path.Combine(Dir, "DB", "localDB.db");
                if (Directory.Exists(Path.GetDirectoryName(db))) Directory.Delete(Path.GetDirectoryName(db), true);
                Directory.CreateDirectory(Path.GetDirectoryName(db));
                // The paths and connection string must be set before CreateTables, which opens the
                // database they name.
                SetDataManager("_basePath", Dir);
                SetDataManager("_dbPath", db);
                SetDataManager("_connectionString", "Data Source=" + db + ";Version=3;BusyTimeout=8000;Journal Mode=Wal;Pooling=True;");
                DataManager.CreateTables();
                DataManager.UpdateDatabaseSchema();
            }
        }

        private static void SetDataManager(string field, string value) =>
            typeof(DataManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        public static void StopServer()
        {
            lock (Lock)
            {
                // The process can exit between the check and Kill; that exception is ignored and
                // the wait below still runs.
                try { if (_server != null && !_server.HasExited) _server.Kill(); } catch { }
                _server?.WaitForExit(5000);
                _server = null;
            }
        }

        /// <summary>The answers the server holds for a candidate, asked as the client asks (getPas).</summary>
        public static string ServerAnswers(int azmonId, int dav) => DataManager.GetPasAsync(dav, azmonId).GetAwaiter().GetResult().pas;
    }
}
