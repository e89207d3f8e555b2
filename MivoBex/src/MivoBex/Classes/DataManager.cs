/*
 * Keeps a local SQLite store of scanned image results, and the HTTP calls to a result server, in
 * one static class. The static constructor reads the server base URL and key from App.config and
 * sets default request headers. It then builds the database path under the startup folder, checks
 * the file and creates or migrates the tables, and recovers a damaged file if any of that fails.
 * Every query opens its own connection through GetNewConnection, which runs the health check first
 * and repairs the file once when opening reports corruption. Result rows carry a state number that
 * drives the rest: SaveResultInLocal writes them, GetPendingRecords feeds
 * SendPendingBatchOnceAsync, and UpdateRecordsFromServerResponse moves each row to state 2 or
 * raises its retry count, while the official tbl_dav list refilled by LoadDavAsync backs the
 * checks, reports and missing lists.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using MivoBex.Services;

namespace MivoBex.Classes
{
    /// <summary>
    /// All members are static, so the paths, connection string, health flag and HTTP client below
    /// are shared by every caller and thread. _connectionLock guards only the health check and
    /// recovery; ordinary queries open independent connections and rely on SQLite's own locking and
    /// the busy timeout in the connection string.
    /// </summary>
    public static class DataManager
    {
        private static readonly ILogger _logger = LoggerHelper.GetLogger("Data");
        
        private static string _basePath;
        private static string _dbPath;
        private static string _baseUrl;
        private static string _apiKey;
        /// <summary>
        /// A C# lock is reentrant for the thread that already holds it. That is what lets
        /// RecoverCorruptDatabase run CreateTables and reach GetNewConnection and
        /// EnsureHealthyDatabase again without deadlocking on this same object.
        /// </summary>
        private static readonly object _connectionLock = new object();
        /// <summary>
        /// Built once by InitializePaths. Every connection in this class uses this string,
        /// including the plain ones opened without GetNewConnection.
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// Volatile so that the unlocked fast-path read in EnsureHealthyDatabase sees writes made
        /// by other threads. It becomes true after a passed quick_check, an absent file or a
        /// finished recovery. GetNewConnection clears it when an open fails with a corruption
        /// message.
        /// </summary>
        private static volatile bool _dbHealthy;
        /// <summary>
        /// Nesting depth of RecoverCorruptDatabase on the thread holding the lock. Trace: the first
        /// call raises it from 0 to 1. A nested call made during its own CreateTables sees 1, which
        /// is not above 1, and goes to 2. A third nested call sees 2, logs and returns, so recovery
        /// nests at most twice.
        /// </summary>
        private static int _recoverDepth;

        // Client-level HttpClient (shared across all calls)
        private static readonly HttpClient _httpClient = new HttpClient 
        { 
            Timeout = TimeSpan.FromMinutes(10) 
        };

        /// <summary>
        /// Step order matters. Headers are set before any request, and InitializePaths must fill
        /// _dbPath and _connectionString before CreateDatabaseDirectory and the health check use
        /// them. CreateTables must also run before UpdateDatabaseSchema adds columns to result.
        /// Only the database steps sit inside the try, so a failure in path setup escapes the
        /// static constructor and leaves the class unusable with a TypeInitializationException.
        /// </summary>
        static DataManager()
        {
            // Load config from App.config if exists
            _baseUrl = ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "https://scanserver.example";
            // With no ApiKey setting the key stays empty, and the X-API-KEY header below is never
            // added.
            _apiKey = ConfigurationManager.AppSettings["ApiKey"] ?? "";

            // Initialize default headers for all requests
            if (!string.IsNullOrWhiteSpace(_apiKey) && !_httpClient.DefaultRequestHeaders.Contains("X-API-KEY"))
            {
                _httpClient.DefaultRequestHeaders.Add("X-API-KEY", _apiKey);
            }

            if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
            {
                // TryAddWithoutValidation takes the agent string as given, even if it does not
                // parse as standard product tokens, where Add would throw.
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", AppVersion.UserAgent);
            }

            InitializePaths();
            CreateDatabaseDirectory();
            try
            {
                // force makes the quick_check run even if a previous call already set the flag. On
                // a first run with no file it only creates the folder and marks the database
                // healthy.
                EnsureHealthyDatabase(force: true);
                CreateTables();
                UpdateDatabaseSchema();
            }
            catch (Exception ex)
            {
                _logger.Error("راه‌اندازی دیتابیس ناموفق — تلاش برای بازیابی", ex);
                try
                {
                    // RecoverCorruptDatabase already runs CreateTables and UpdateDatabaseSchema
                    // itself. Calling them again here only finds existing tables and columns,
                    // because both rely on IF NOT EXISTS or ColumnExists checks.
                    RecoverCorruptDatabase("startup: " + ex.Message);
                    CreateTables();
                    UpdateDatabaseSchema();
                }
                catch (Exception ex2)
                {
                    // A second failure is only logged, so the class still initialises. Later calls
                    // go through GetNewConnection, which runs the health check and recovery again.
                    _logger.Error("بازیابی دیتابیس هم ناموفق بود", ex2);
                }
            }
        }
        /// <summary>
        /// Full path of the database file as set by InitializePaths: the DB subfolder of the
        /// startup folder, file localDB.db.
        /// </summary>
        public static string GetDatabasePath() => _dbPath;
        private static void InitializePaths()
        {
            // Application.StartupPath is the folder of the executable, independent of the
            // process's current directory.
            _basePath = Application.StartupPath;
            _dbPath = Path.Combine(Path.Combine(_basePath, "DB"), "localDB.db");
            // BusyTimeout waits up to 8000 ms for a lock held by another connection before
            // failing. WAL lets readers run while one writer works. Pooling keeps closed
            // connections reusable, which is why RecoverCorruptDatabase clears the pools before
            // deleting the file.
            _connectionString = "Data Source=" + _dbPath + ";Version=3;BusyTimeout=8000;Journal Mode=Wal;Pooling=True;";
        }

        private static void CreateDatabaseDirectory()
        {
            // Yields the DB folder; the directory is created only when it does not exist yet.
            string? directoryPath = Path.GetDirectoryName(_dbPath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        // =====================================================================
        //  بازیابی خودکار دیتابیس خراب (malformed)
        // =====================================================================

        private static bool IsMalformedException(Exception? ex)
        {
            // Decides whether an error means a damaged file, by searching the message plus any
            // inner message for fixed words, ignoring case. Example: "database disk image is
            // malformed" contains "malformed" and gives true. A locked-database message matches
            // none of the words and gives false, so the exception filters that call this let it
            // pass to the caller. Null gives false.
            if (ex == null) return false;
            string msg = (ex.Message + " " + (ex.InnerException?.Message ?? "")).ToLowerInvariant();
            return msg.Contains("malformed")
                || msg.Contains("disk image is malformed")
                || msg.Contains("file is not a database")
                || msg.Contains("not a database")
                || msg.Contains("corrupt");
        }

        public static void EnsureHealthyDatabase(bool force = false)
        {
            if (_dbHealthy && !force) return;
            lock (_connectionLock)
            {
                // Checked again under the lock, because a thread that waited here may find that
                // another thread already finished the check or the recovery.
                if (_dbHealthy && !force) return;
                CreateDatabaseDirectory();
                if (!File.Exists(_dbPath))
                {
                    _dbHealthy = true;
                    return;
                }

                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        ApplyPragmas(conn);
                        using (var cmd = new SQLiteCommand("PRAGMA quick_check;", conn))
                        {
                            // quick_check returns the single row "ok" when it finds nothing wrong;
                            // otherwise its first row describes a problem. A null result becomes
                            // an empty string, so both cases fail the comparison.
                            object? res = cmd.ExecuteScalar();
                            string s = res != null ? res.ToString() : "";
                            if (!string.Equals(s, "ok", StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("quick_check failed: " + s);
                        }
                    }
                    _dbHealthy = true;
                }
                catch (Exception ex)
                {
                    _logger.Error("دیتابیس محلی خراب است: " + ex.Message, ex);
                    // Called while this thread still holds _connectionLock. Recovery takes the
                    // same lock again, which the holding thread is allowed to do.
                    RecoverCorruptDatabase(ex.Message);
                    // Set even when recovery ended with a new empty file, so later calls skip the
                    // check until GetNewConnection sees another corruption error.
                    _dbHealthy = true;
                }
            }
        }

        private static void ApplyPragmas(SQLiteConnection conn)
        {
            try
            {
                using (var pc = conn.CreateCommand())
                {
                    pc.CommandText = "PRAGMA busy_timeout=8000;";
                    pc.ExecuteNonQuery();
                    pc.CommandText = "PRAGMA journal_mode=WAL;";
                    pc.ExecuteNonQuery();
                    pc.CommandText = "PRAGMA synchronous=NORMAL;";
                    pc.ExecuteNonQuery();
                    pc.CommandText = "PRAGMA temp_store=MEMORY;";
                    pc.ExecuteNonQuery();
                }
            }
            catch { /* ignore pragma errors on very old sqlite */ }
        }

        /// <summary>
        /// Replaces a damaged database in this order: copy it aside under a timestamp, dump its
        /// readable rows into a second file, delete the original with its -wal and -shm files, and
        /// move the dump in if it worked. It then opens the path and rebuilds tables and columns.
        /// With no file at the path it only creates the tables. Any exception after the depth guard
        /// is logged and rethrown, and finally restores the depth counter.
        /// </summary>
        public static void RecoverCorruptDatabase(string reason)
        {
            lock (_connectionLock)
            {
                // Stops endless nesting when the rebuilt file also fails: a call made at depth 2
                // logs and returns without touching any file.
                if (_recoverDepth > 1) { _logger.Error("RecoverCorruptDatabase: عمق بازیابی بیش از حد"); return; }
                _recoverDepth++;
                try
                {
                    string? dbDir = Path.GetDirectoryName(_dbPath) ?? "DB";
                    Directory.CreateDirectory(dbDir);
                    // The timestamp has one-second resolution, so a second recovery within the
                    // same second overwrites the earlier backup, because the copy uses overwrite:
                    // true.
                    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string corruptBackup = Path.Combine(dbDir, "localDB_corrupt_" + stamp + ".db");
                    string recoveredDbPath = Path.Combine(dbDir, "localDB_recovered_" + stamp + ".db");

                    if (File.Exists(_dbPath))
                    {
                        // A failed backup copy is only a warning; recovery goes on, and the dump
                        // below still reads from the original path.
                        try { File.Copy(_dbPath, corruptBackup, overwrite: true); _logger.Warning("بکاپ دیتابیس خراب: " + corruptBackup + " | reason=" + reason); }
                        catch (Exception er) { _logger.Warning("کپی بکاپ ناموفق: " + er.Message); }

                        // The dump must come before the deletes below, since it reads from the
                        // file at _dbPath.
                        bool recovered = TryDumpRecover(_dbPath, recoveredDbPath);
                        // Pooled connections may still hold the file open, so clearing them first
                        // gives the deletes a chance to succeed. Each delete ignores its own
                        // failure, so a file that stays locked is left in place.
                        try { SQLiteConnection.ClearAllPools(); } catch { }
                        try { File.Delete(_dbPath); } catch { }
                        // The WAL and shared-memory files belong to the old database. Leaving them
                        // would pair stale journal data with whatever file ends up at the path.
                        try { File.Delete(_dbPath + "-wal"); } catch { }
                        try { File.Delete(_dbPath + "-shm"); } catch { }

                        if (recovered && File.Exists(recoveredDbPath))
                        {
                            // File.Move throws if the original could not be deleted above. That
                            // ends in the catch, which rethrows to the caller.
                            File.Move(recoveredDbPath, _dbPath);
                            _logger.Info("دیتابیس از dump بازیابی شد: " + _dbPath);
                        }
                        else
                        {
                            // Without a dump the path is left empty. The open below then creates a
                            // fresh file, and the earlier rows exist only in the backup copy.
                            _logger.Warning("dump ممکن نبود — دیتابیس خالی جدید ساخته می‌شود. تصاویر در پوشه Azmon باقی می‌مانند.");
                        }
                    }
                    // Set before opening, so that CreateTables and UpdateDatabaseSchema, which
                    // both go through GetNewConnection, skip the health check. Without it they
                    // would start another quick_check on a file that is still being rebuilt.
                    _dbHealthy = true;

                    // Opening creates the database file when none exists, and ApplyPragmas puts it
                    // in WAL mode before the tables are made.
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        ApplyPragmas(conn);
                    }
                    CreateTables();
                    UpdateDatabaseSchema();
                    _dbHealthy = true;
                }
                catch (Exception ex)
                {
                    _logger.Error("RecoverCorruptDatabase failed", ex);
                    // Rethrown so that callers such as the static constructor and
                    // EnsureHealthyDatabase see that recovery failed.
                    throw;
                }
                finally { _recoverDepth--; }
            }
        }

        /// <summary>
        /// Best-effort copy of a damaged file into a new one. The source opens read-only with
        /// FailIfMissing, so a source that cannot be opened returns false before anything is
        /// created. The destination gets the result, tbl_dav and scan_batch tables, then
        /// CopyTableBestEffort copies each table. The method returns true only if the destination
        /// file exists and is not empty; any exception deletes the partial destination and returns
        /// false.
        /// </summary>
        private static bool TryDumpRecover(string sourcePath, string destPath)
        {
            try
            {
                // Clears a destination left by an earlier attempt in the same second, since both
                // names share the timestamp.
                if (File.Exists(destPath)) File.Delete(destPath);
                using (var src = new SQLiteConnection("Data Source=" + sourcePath + ";Version=3;Read Only=True;FailIfMissing=True;"))
                {
                    try { src.Open(); }
                    catch { return false; }
                    using (var dst = new SQLiteConnection("Data Source=" + destPath + ";Version=3;"))
                    {
                        dst.Open();
                        ApplyPragmas(dst);
                        using (var cmd = dst.CreateCommand())
                        {
                            // Unlike CreateTables, this schema already includes batch_id and
                            // scan_batch, so every column listed below has a target.
                            // UpdateDatabaseSchema later finds them present.
                            cmd.CommandText = @"
                                CREATE TABLE IF NOT EXISTS result(
                                    result_id INTEGER PRIMARY KEY AUTOINCREMENT,
                                    azmon_id INTEGER, dav INTEGER, pas TEXT, vazp INTEGER,
                                    pic_id INTEGER, user_id INTEGER, verified INTEGER DEFAULT 0,
                                    time_added TEXT, pic_adr TEXT, state INTEGER DEFAULT 1,
                                    retry_count INTEGER DEFAULT 0, is_sent_to_server INTEGER DEFAULT 0,
                                    sent_to_server_at TEXT, batch_id INTEGER DEFAULT 0);
                                CREATE TABLE IF NOT EXISTS tbl_dav (
                                    azmon_id INTEGER, dav INTEGER, hoze_id INTEGER,
                                    first_name TEXT, last_name TEXT);
                                CREATE TABLE IF NOT EXISTS scan_batch (
                                    batch_id INTEGER PRIMARY KEY AUTOINCREMENT,
                                    azmon_id INTEGER, user_id INTEGER, started_at TEXT, ended_at TEXT, label TEXT);";
                            cmd.ExecuteNonQuery();
                        }

                        // result is copied without result_id, so restored rows receive new
                        // AUTOINCREMENT ids. scan_batch keeps its batch_id values, so
                        // result.batch_id still points at the right batch.
                        CopyTableBestEffort(src, dst, "result",
                            "azmon_id,dav,pas,vazp,pic_id,user_id,verified,time_added,pic_adr,state,retry_count,is_sent_to_server,sent_to_server_at,batch_id");
                        CopyTableBestEffort(src, dst, "tbl_dav",
                            "azmon_id,dav,hoze_id,first_name,last_name");
                        CopyTableBestEffort(src, dst, "scan_batch",
                            "batch_id,azmon_id,user_id,started_at,ended_at,label");
                    }
                }
                return File.Exists(destPath) && new FileInfo(destPath).Length > 0;
            }
            catch (Exception ex)
            {
                _logger.Warning("TryDumpRecover: " + ex.Message);
                try { if (File.Exists(destPath)) File.Delete(destPath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Copies the listed columns of one table row by row inside one destination transaction,
        /// and skips a table the source does not have. A cell that cannot be read becomes NULL, and
        /// a row whose insert fails is skipped, so damaged parts drop out one at a time. An error
        /// that escapes the loop, such as a failing Read, disposes the uncommitted transaction,
        /// rolling back every row of that table, and is then logged as a warning.
        /// </summary>
        private static void CopyTableBestEffort(SQLiteConnection src, SQLiteConnection dst, string table, string cols)
        {
            try
            {
                using (var chk = src.CreateCommand())
                {
                    chk.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@t";
                    chk.Parameters.AddWithValue("@t", table);
                    // ExecuteScalar returns null when the query yields no row, meaning the table
                    // is not in the source schema.
                    if (chk.ExecuteScalar() == null) return;
                }
                using (var q = src.CreateCommand())
                {
                    // Table and column names are joined into the SQL text; they come from the
                    // fixed strings passed by TryDumpRecover.
                    q.CommandText = "SELECT " + cols + " FROM " + table;
                    using (var r = q.ExecuteReader())
                    using (var tx = dst.BeginTransaction())
                    using (var ins = dst.CreateCommand())
                    {
                        var names = cols.Split(',');
                        ins.Transaction = tx;
                        // One numbered placeholder per column. Example: for tbl_dav's five columns
                        // the text ends in VALUES (@p0,@p1,@p2,@p3,@p4). INSERT OR IGNORE drops
                        // rows that would break a key, such as a repeated scan_batch batch_id.
                        ins.CommandText = "INSERT OR IGNORE INTO " + table + " (" + cols + ") VALUES (" +
                            string.Join(",", names.Select((_, i) => "@p" + i)) + ")";
                        int n = 0;
                        while (r.Read())
                        {
                            // The same command serves every row, so the previous row's parameters
                            // are removed before the new values are bound.
                            ins.Parameters.Clear();
                            for (int i = 0; i < names.Length; i++)
                            {
                                object val;
                                try { val = r.IsDBNull(i) ? (object)DBNull.Value : r.GetValue(i); }
                                catch { val = DBNull.Value; }
                                ins.Parameters.AddWithValue("@p" + i, val ?? DBNull.Value);
                            }
                            // n counts every insert that did not throw. A row dropped by OR IGNORE
                            // raises no error, so it is counted too.
                            try { ins.ExecuteNonQuery(); n++; }
                            catch { }
                        }
                        tx.Commit();
                        _logger.Info("بازیابی جدول " + table + ": " + n + " ردیف");
                    }
                }
            }
            catch (Exception ex) { _logger.Warning("CopyTable " + table + ": " + ex.Message); }
        }

        /// <summary>
        /// Opens and returns a new connection, which the caller must dispose. The health gate runs
        /// first. When opening fails with a corruption message, it clears the healthy flag,
        /// recovers the file and opens once more. A second failure, or any error
        /// IsMalformedException does not match, goes to the caller.
        /// </summary>
        private static SQLiteConnection GetNewConnection()
        {
            EnsureHealthyDatabase(force: false);
            try
            {
                var conn = new SQLiteConnection(_connectionString);
                conn.Open();
                ApplyPragmas(conn);
                return conn;
            }
            catch (Exception ex) when (IsMalformedException(ex))
            {
                _logger.Error("Open SQLite malformed — recover", ex);
                _dbHealthy = false;
                RecoverCorruptDatabase(ex.Message);
                var conn = new SQLiteConnection(_connectionString);
                conn.Open();
                ApplyPragmas(conn);
                return conn;
            }
        }

        /// <summary>
        /// Creates result without batch_id, and creates tbl_dav. scan_batch and result.batch_id
        /// come only from UpdateDatabaseSchema, so the two must run in this order. Both statements
        /// use IF NOT EXISTS and leave existing tables and data unchanged. Errors are not caught
        /// here.
        /// </summary>
        public static void CreateTables()
        {
            using (var conn = GetNewConnection())
            {
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS result(
                            result_id INTEGER PRIMARY KEY AUTOINCREMENT, 
                            azmon_id INTEGER, 
                            dav INTEGER, 
                            pas TEXT, 
                            vazp INTEGER, 
                            pic_id INTEGER, 
                            user_id INTEGER, 
                            verified INTEGER DEFAULT 0, 
                            time_added TEXT, 
                            pic_adr TEXT, 
                            state INTEGER DEFAULT 1,
                            retry_count INTEGER DEFAULT 0,
                            is_sent_to_server INTEGER DEFAULT 0,  
                            sent_to_server_at TEXT
                        )";
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS tbl_dav (
                            azmon_id INTEGER,
                            dav INTEGER,
                            hoze_id INTEGER,
                            first_name TEXT,
                            last_name TEXT
                        )";
                    cmd.ExecuteNonQuery();
                }
            }
            
            _logger.Info("✅ دیتابیس محلی با موفقیت ایجاد/بروزرسانی شد");
        }

        public static void UpdateDatabaseSchema()
        {
            try
            {
                using (var conn = GetNewConnection())
                {
                    // A result table made by CreateTables already has verified, user_id and
                    // retry_count, so these three ALTERs only run for a file whose table lacks
                    // them.
                    if (!ColumnExists(conn, "result", "verified"))
                    {
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = "ALTER TABLE result ADD COLUMN verified INTEGER DEFAULT 0";
                            cmd.ExecuteNonQuery();
                            _logger.Info("Added verified column to result table");
                        }
                    }

                    if (!ColumnExists(conn, "result", "user_id"))
                    {
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = "ALTER TABLE result ADD COLUMN user_id INTEGER DEFAULT 0";
                            cmd.ExecuteNonQuery();
                            _logger.Info("Added user_id column to result table");
                        }
                    }
                    
                    if (!ColumnExists(conn, "result", "retry_count"))
                    {
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = "ALTER TABLE result ADD COLUMN retry_count INTEGER DEFAULT 0";
                            cmd.ExecuteNonQuery();
                            _logger.Info("Added retry_count column to result table");
                        }
                    }

                        // --- batch tracking ---
                        if (!ColumnExists(conn, "result", "batch_id"))
                        {
                            // CreateTables' result table never has batch_id, so on a newly created
                            // file this ALTER always runs. DEFAULT 0 gives existing rows batch 0,
                            // which never matches a scan_batch id because AUTOINCREMENT ids start
                            // at 1.
                            using (var cmd = new SQLiteCommand(conn))
                            {
                                cmd.CommandText = "ALTER TABLE result ADD COLUMN batch_id INTEGER DEFAULT 0";
                                cmd.ExecuteNonQuery();
                                _logger.Info("Added batch_id column to result table");
                            }
                        }
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            // scan_batch is created here rather than in CreateTables.
                            // AUTOINCREMENT keeps a deleted batch's number from being reused.
                            cmd.CommandText = @"
                            CREATE TABLE IF NOT EXISTS scan_batch (
                                batch_id INTEGER PRIMARY KEY AUTOINCREMENT,
                                azmon_id INTEGER,
                                user_id INTEGER,
                                started_at TEXT,
                                ended_at TEXT,
                                label TEXT
                            )";
                            cmd.ExecuteNonQuery();
                        }

                    _logger.Info("Database schema updated successfully");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error updating database schema", ex);
            }
        }
        // Create a new scan batch and return its id
        public static long CreateScanBatch(int azmonId, int userId, string label = null)
        {
            // Inserts a batch row and reads its id back in the same command. started_at uses the
            // round-trip "o" format. last_insert_rowid is tracked per connection, so it returns
            // this insert's id. A null or DBNull result gives 0.
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                string startedAt = DateTime.Now.ToString("o");
                // A blank or null label becomes a fixed prefix plus the current local date and
                // minute, so two batches created within the same minute get the same label.
                if (string.IsNullOrWhiteSpace(label))
                {
                    // default label: بچ DATE TIME
                    label = "بچ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                }
                cmd.CommandText = @"
                    INSERT INTO scan_batch (azmon_id, user_id, started_at, label)
                    VALUES (@azmonId, @userId, @startedAt, @label);
                    SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                cmd.Parameters.AddWithValue("@userId", userId);
                cmd.Parameters.AddWithValue("@startedAt", startedAt);
                cmd.Parameters.AddWithValue("@label", label ?? "");

                object res = cmd.ExecuteScalar();
                long id = res != null && res != DBNull.Value ? Convert.ToInt64(res) : 0;
                _logger.Info($"Scan batch created: batch_id={id}, azmon={azmonId}");
                return id;
            }
        }

        // List batches for a given azmon
        /// <summary>
        /// بچ‌هایی که برگه خوانده شده دارند را فهرست می‌کند.
        /// بچ‌های مانده از رکورد قبلی که بدون خواندن برگه ثبت شده‌اند، حذف می‌شوند.
        /// </summary>
        public static List<ScanBatchInfo> ListScanBatches(int azmonId)
        {
            // رکوردهای bootstrap/اشتباه قبلی پاک شوند تا فولدر خالی-با-تعداد دیده نشود
            PurgeEmptyBatches(azmonId);

            // PurgeEmptyBatches has already deleted batches with no result rows, but it swallows
            // its own errors; the count filter in the loop still hides empty batches if the purge
            // failed. The correlated subquery counts rows per batch, and ORDER BY batch_id DESC
            // lists the newest batch first.
            var list = new List<ScanBatchInfo>();
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"
                    SELECT b.batch_id, b.azmon_id, b.user_id, b.started_at, b.label,
                           (SELECT COUNT(*) FROM result r WHERE r.batch_id = b.batch_id) AS cnt
                    FROM scan_batch b
                    WHERE b.azmon_id = @azmonId
                    ORDER BY b.batch_id DESC";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // COUNT(*) is never NULL, so a batch without rows has cnt 0 and is
                        // skipped. Example: batch 7 with 12 rows and batch 6 with 0 rows give one
                        // entry, batch 7 with ResultCount 12.
                        int count = reader["cnt"] != DBNull.Value ? Convert.ToInt32(reader["cnt"]) : 0;
                        if (count <= 0)
                            continue; // فقط بچ‌های واقعی (حداقل یک برگه خوانده)
                        list.Add(new ScanBatchInfo
                        {
                            BatchId = Convert.ToInt64(reader["batch_id"]),
                            AzmonId = Convert.ToInt32(reader["azmon_id"]),
                            UserId = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : 0,
                            StartedAt = reader["started_at"]?.ToString(),
                            Label = reader["label"]?.ToString(),
                            ResultCount = count
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>حذف batch_idهای بدون رکورد در result (پاک‌سازی ردپای قبل از شروع بچ جدید).</summary>
        public static int PurgeEmptyBatches(int azmonId = 0)
        {
            // Deletes scan_batch rows that no result row refers to, limited to one azmon_id when
            // one is given and covering all batches for 0. A result row of any azmon_id keeps the
            // batch it names alive. Returns the number deleted, or 0 after logging when anything
            // fails.
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(conn))
                {
                    if (azmonId != 0)
                    {
                        // The subquery leaves out NULL because NOT IN against a list that contains
                        // NULL is never true, which would make the delete remove nothing.
                        cmd.CommandText = @"
                            DELETE FROM scan_batch
                            WHERE azmon_id = @azmonId
                              AND batch_id NOT IN (
                                  SELECT DISTINCT batch_id FROM result
                                  WHERE batch_id IS NOT NULL AND batch_id > 0
                              )";
                        cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    }
                    else
                    {
                        cmd.CommandText = @"
                            DELETE FROM scan_batch
                            WHERE batch_id NOT IN (
                                SELECT DISTINCT batch_id FROM result
                                WHERE batch_id IS NOT NULL AND batch_id > 0
                            )";
                    }
                    int n = cmd.ExecuteNonQuery();
                    if (n > 0) _logger.Info($"Purged {n} empty scan batches");
                    return n;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning("PurgeEmptyBatches failed: " + ex.Message);
                return 0;
            }
        }

        // Delete all results for a batch (and its images)
        public static int DeleteResultsByBatch(long batchId, bool deleteImages = true)
        {
            // Paths are read before the rows are deleted, since they cannot be found afterwards.
            // The result rows and then the scan_batch row are removed on one connection, without a
            // transaction. Image files are deleted only after the connection is closed, and each
            // failure is ignored. The return value is the number of non-blank paths collected, not
            // the number of rows removed, and it is 0 whenever deleteImages is false.
            var imagePaths = new List<string>();
            using (var conn = GetNewConnection())
            {
                if (deleteImages)
                {
                    using (var qCmd = new SQLiteCommand("SELECT pic_adr FROM result WHERE batch_id = @batchId", conn))
                    {
                        qCmd.Parameters.AddWithValue("@batchId", batchId);
                        using (var reader = qCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var p = reader["pic_adr"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(p))
                                    imagePaths.Add(p);
                            }
                        }
                    }
                }

                using (var cmd = new SQLiteCommand("DELETE FROM result WHERE batch_id = @batchId", conn))
                {
                    cmd.Parameters.AddWithValue("@batchId", batchId);
                    int affected = cmd.ExecuteNonQuery();

                    using (var bcmd = new SQLiteCommand("DELETE FROM scan_batch WHERE batch_id = @batchId", conn))
                    {
                        bcmd.Parameters.AddWithValue("@batchId", batchId);
                        bcmd.ExecuteNonQuery();
                    }

                    _logger.Info($"Deleted batch {batchId}: {affected} results");
                }
            }

            if (deleteImages)
            {
                foreach (string path in imagePaths)
                {
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                }
            }

            return imagePaths.Count;
        }

        // Delete ALL results for an exam when user accepts "حذف همه"
        public static int DeleteResultsByExam(int azmonId, bool deleteImages = true)
        {
            // Same sequence as DeleteResultsByBatch, keyed by azmon_id: every result row and every
            // scan_batch row of that azmon_id is removed. The return value again counts collected
            // image paths, not deleted rows.
            var imagePaths = new List<string>();
            using (var conn = GetNewConnection())
            {
                if (deleteImages)
                {
                    using (var qCmd = new SQLiteCommand("SELECT pic_adr FROM result WHERE azmon_id = @azmonId", conn))
                    {
                        qCmd.Parameters.AddWithValue("@azmonId", azmonId);
                        using (var reader = qCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var p = reader["pic_adr"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(p))
                                    imagePaths.Add(p);
                            }
                        }
                    }
                }

                using (var cmd = new SQLiteCommand("DELETE FROM result WHERE azmon_id = @azmonId", conn))
                {
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    int affected = cmd.ExecuteNonQuery();

                    using (var bcmd = new SQLiteCommand("DELETE FROM scan_batch WHERE azmon_id = @azmonId", conn))
                    {
                        bcmd.Parameters.AddWithValue("@azmonId", azmonId);
                        bcmd.ExecuteNonQuery();
                    }

                    _logger.Info($"Deleted all results for exam {azmonId}: {affected} rows");
                }
            }

            if (deleteImages)
            {
                foreach (string path in imagePaths)
                {
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                }
            }

            return imagePaths.Count;
        }

        /// <summary>
        /// Reads an integer field from a server item. An absent field gives 0, a number uses
        /// GetInt32, and a string is parsed, so "1005" and 1005 both give 1005 and "x" gives 0. A
        /// JSON null yields a null string that fails to parse and also gives 0. A boolean, object
        /// or array makes GetString throw, and a number with a fraction or beyond Int32 makes
        /// GetInt32 throw; both errors go to the caller.
        /// </summary>
        private static int ReadInt(JsonElement item, string name)
        {
            if (!item.TryGetProperty(name, out var prop))
                return 0;
            if (prop.ValueKind == JsonValueKind.Number)
                return prop.GetInt32();
            if (int.TryParse(prop.GetString(), out int value))
                return value;
            return 0;
        }

        /// <summary>
        /// An absent field gives an empty string. A non-string value is returned as its JSON text,
        /// so the number 12 becomes "12".
        /// </summary>
        private static string ReadString(JsonElement item, string name)
        {
            if (!item.TryGetProperty(name, out var prop))
                return "";
            if (prop.ValueKind != JsonValueKind.String)
                return prop.ToString();
            return prop.GetString() ?? "";
        }

        private static bool ColumnExists(SQLiteConnection conn, string tableName, string columnName)
        {
            using (var cmd = new SQLiteCommand($"PRAGMA table_info({tableName})", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (reader["name"].ToString() == columnName)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns min_hoze and max_hoze for one azmon_id and hoze_id, and min_az and max_az for
        /// the whole azmon_id, all taken from tbl_dav. Column 0 holds MAX and column 1 holds MIN,
        /// so the reader indices map to the keys in reverse order. Example: davs 1001, 1005 and
        /// 1010 give min 1001 and max 1010.
        /// </summary>
        public static Dictionary<string, object> GetDomain(int azmonId, int hozeId)
        {
            var dict = new Dictionary<string, object>();
            
            using (var conn = GetNewConnection())
            {
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = @"
                        SELECT MAX(dav), MIN(dav) FROM tbl_dav 
                        WHERE azmon_id = @azmonId AND hoze_id = @hozeId";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    cmd.Parameters.AddWithValue("@hozeId", hozeId);
                    
                    using (var reader = cmd.ExecuteReader())
                    {
                        // An aggregate without GROUP BY always returns one row. When nothing
                        // matches, the values arrive as NULL and become 0 here, without reaching
                        // the else branch.
                        if (reader.Read())
                        {
                            dict["min_hoze"] = reader[1] != DBNull.Value ? Convert.ToInt32(reader[1]) : 0;
                            dict["max_hoze"] = reader[0] != DBNull.Value ? Convert.ToInt32(reader[0]) : 0;
                        }
                        else
                        {
                            dict["min_hoze"] = 0;
                            dict["max_hoze"] = 0;
                        }
                    }
                }
                
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT MAX(dav), MIN(dav) FROM tbl_dav WHERE azmon_id = @azmonId";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            dict["min_az"] = reader[1] != DBNull.Value ? Convert.ToInt32(reader[1]) : 0;
                            dict["max_az"] = reader[0] != DBNull.Value ? Convert.ToInt32(reader[0]) : 0;
                        }
                        else
                        {
                            dict["min_az"] = 0;
                            dict["max_az"] = 0;
                        }
                    }
                }
            }
            
            return dict;
        }

        /// <summary>
        /// Builds the report dictionary from several counts on this connection, plus helper calls
        /// that open their own connections. GetFix may ask the server for the missing list and
        /// blocks until it answers or falls back. COUNT(dav) skips rows whose dav is NULL. Values
        /// are boxed ints, except last_pic, dav and fix, which are strings.
        /// </summary>
        public static Dictionary<string, object> GetReport(int azmonId, int hozeId, int userId)
        {
            var dict = new Dictionary<string, object>();
            
            using (var conn = GetNewConnection())
            {
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT COUNT(dav) FROM tbl_dav WHERE azmon_id = @azmonId";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    // COUNT always yields a value, so the ?? 0 fallback matters only if
                    // ExecuteScalar returned null.
                    dict["count_dav"] = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
                
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT COUNT(dav) FROM tbl_dav WHERE azmon_id = @azmonId AND hoze_id = @hozeId";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    cmd.Parameters.AddWithValue("@hozeId", hozeId);
                    dict["count_hoze"] = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
                
                using (var cmd = new SQLiteCommand(conn))
                {
                    // A correct scan has state at least 1, a state other than 4, 10 or 12, and a
                    // positive dav. GetLiveDashboardStats and TryGetExistingSuccessfulResult use
                    // the same test.
                    cmd.CommandText = "SELECT COUNT(dav) FROM result WHERE azmon_id = @azmonId AND state >= 1 AND state NOT IN (4, 10, 12) AND dav > 0";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    dict["count_corect_scan"] = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
                
                using (var cmd = new SQLiteCommand(conn))
                {
                    // State 2 or 3 counts as sent. count_finalized below counts state 3 alone, so
                    // it is always part of this number.
                    cmd.CommandText = "SELECT COUNT(dav) FROM result WHERE azmon_id = @azmonId AND state IN (2, 3)";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    dict["count_sended_to_server"] = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
                
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT COUNT(dav) FROM result WHERE azmon_id = @azmonId AND state = 3";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    dict["count_finalized"] = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
                
                using (var cmd = new SQLiteCommand(conn))
                {
                    // The latest image is the row with the highest pic_id for this azmon_id. With
                    // no rows, both fields are empty strings.
                    cmd.CommandText = @"
                        SELECT pic_adr, dav FROM result 
                        WHERE azmon_id = @azmonId 
                        ORDER BY pic_id DESC LIMIT 1";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            dict["last_pic"] = reader["pic_adr"]?.ToString() ?? "";
                            dict["dav"] = reader["dav"]?.ToString() ?? "";
                        }
                        else
                        {
                            dict["last_pic"] = "";
                            dict["dav"] = "";
                        }
                    }
                }
                
                List<int> missing = GetFix(azmonId, hozeId, userId);
                dict["count_fix"] = missing.Count;
                // GetInvalidDavs returns nothing when the hoze has no official list, so
                // count_invalid is 0 in that case whatever was scanned.
                dict["count_invalid"] = GetInvalidDavs(azmonId, hozeId).Count;
                // آیا برای حوزه فعلی فهرست رسمی (tbl_dav) وجود دارد؟
                dict["has_official_davs"] = CountOfficialDavs(azmonId, hozeId) > 0 ? 1 : 0;
                
                // Only the first three missing numbers are shown. Example: missing [4, 7, 9, 12]
                // gives "4, 7, 9...", missing [4, 7] gives "4, 7", and an empty list gives an
                // empty string.
                List<int> subset = missing.Count > 3 ? missing.GetRange(0, 3) : missing;
                string fixText = string.Join(", ", subset);
                if (missing.Count > 3)
                    fixText += "...";
                dict["fix"] = fixText;
                
                // Dashboard-in stats
                Dictionary<string, int> live = GetLiveDashboardStats(azmonId);
                // GetLiveDashboardStats fills both keys with 0 up front and keeps them after an
                // error, so these lookups always find a value.
                dict["white_image"] = live.ContainsKey("white_image") ? live["white_image"] : 0;
                dict["upside_down"] = live.ContainsKey("upside_down") ? live["upside_down"] : 0;
            }
            
            return dict;
        }

        public static bool CheckDav(int dav, int azmonId)
        {
            // Passing hozeId 0 takes the branch of the other overload that ignores hoze_id, so a
            // dav listed under any hoze of the azmon_id is accepted.
            return CheckDav(dav, azmonId, 0);
        }

        public static bool CheckDav(int dav, int azmonId, int hozeId)
        {
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                // A positive hozeId limits the match to that hoze's official list; zero or a
                // negative value accepts any hoze. ExecuteScalar is null when no row matches,
                // which gives false.
                if (hozeId > 0)
                {
                    cmd.CommandText = "SELECT 1 FROM tbl_dav WHERE dav = @dav AND azmon_id = @azmonId AND hoze_id = @hozeId LIMIT 1";
                    cmd.Parameters.AddWithValue("@hozeId", hozeId);
                }
                else
                {
                    cmd.CommandText = "SELECT 1 FROM tbl_dav WHERE dav = @dav AND azmon_id = @azmonId LIMIT 1";
                }
                cmd.Parameters.AddWithValue("@dav", dav);
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Counts official entries for one azmon_id and hoze_id, counting each duplicate dav row in
        /// tbl_dav. GetInvalidDavs and GetReport take a zero result to mean the hoze has no
        /// official list.
        /// </summary>
        public static int CountOfficialDavs(int azmonId, int hozeId)
        {
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = "SELECT COUNT(dav) FROM tbl_dav WHERE azmon_id = @azmonId AND hoze_id = @hozeId";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                cmd.Parameters.AddWithValue("@hozeId", hozeId);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
        }

        public static string ToPersianDigits(int value) => ToPersianDigits(value.ToString());
        /// <summary>
        /// Replaces each ASCII digit with the character at the same offset from '۰' and leaves
        /// every other character as it is. Example: "12-3" becomes "۱۲-۳". Null or empty input is
        /// returned unchanged.
        /// </summary>
        public static string ToPersianDigits(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= '0' && chars[i] <= '9')
                    chars[i] = (char)('۰' + (chars[i] - '0'));
            }
            return new string(chars);
        }        public static HozeRangeInfo GetHozeRangeInfo(int azmonId, int hozeId)
        {
            // With no official entries, an untouched HozeRangeInfo is returned. Otherwise the list
            // is sorted, so Min is the first element and Max the last. Example: 1010, 1001, 1005
            // give Count 3, Min 1001 and Max 1010.
            var info = new HozeRangeInfo();
            List<int> davs = GetOfficialDavs(azmonId, hozeId);
            
            if (davs == null || davs.Count == 0)
                return info;
                
            davs.Sort();
            info.Count = davs.Count;
            info.Min = davs[0];
            info.Max = davs[davs.Count - 1];
            return info;
        }

        public static List<int> GetOfficialDavs(int azmonId, int hozeId)
        {
            var list = new List<int>();
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                // Sorted by dav; duplicate rows in tbl_dav show up as repeated numbers.
                cmd.CommandText = "SELECT dav FROM tbl_dav WHERE azmon_id = @azmonId AND hoze_id = @hozeId ORDER BY dav";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                cmd.Parameters.AddWithValue("@hozeId", hozeId);
                
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(Convert.ToInt32(reader["dav"]));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Lists dav and vaz text for the azmon_id, newest row first, limited to one batch when
        /// batchId is positive; SELECT * lets the loop find the vazp column by name. When the query
        /// fails with a corruption error, the file is recovered and a simpler query is run. Other
        /// exceptions reach the caller. A failure of the retry is only logged, and whatever rows
        /// were read are returned.
        /// </summary>
        public static List<ScannedListRow> LoadScannedListItems(int azmonId, long batchId = 0)
        {
            var items = new List<ScannedListRow>();
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(
                    batchId > 0 ? "SELECT * FROM result WHERE azmon_id = @azmonId AND batch_id = @batchId ORDER BY ROWID DESC" : "SELECT * FROM result WHERE azmon_id = @azmonId ORDER BY ROWID DESC", conn))
                {
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    if (batchId > 0) cmd.Parameters.AddWithValue("@batchId", batchId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string dav = reader["dav"] != DBNull.Value ? reader["dav"].ToString() : "";
                            string vaz = "0";
                            // Takes the first non-NULL column named vaz or vazp, compared in lower
                            // case. If neither has a value, vaz stays "0".
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string col = reader.GetName(i).ToLowerInvariant();
                                if (col == "vaz" || col == "vazp")
                                {
                                    if (reader.GetValue(i) != DBNull.Value)
                                    {
                                        vaz = reader.GetValue(i).ToString();
                                        break;
                                    }
                                }
                            }
                            items.Add(new ScannedListRow { Dav = dav, Vaz = vaz });
                        }
                    }
                }
            }
            catch (Exception ex) when (IsMalformedException(ex))
            {
                _logger.Error("LoadScannedListItems malformed", ex);
                RecoverCorruptDatabase(ex.Message);
                try
                {
                    // The retry names its columns directly and drops the batch filter, so after a
                    // recovery every row of the azmon_id is listed.
                    using (var conn = GetNewConnection())
                    using (var cmd = new SQLiteCommand("SELECT dav, vazp FROM result WHERE azmon_id=@azmonId ORDER BY ROWID DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@azmonId", azmonId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                items.Add(new ScannedListRow {
                                    Dav = reader["dav"] != DBNull.Value ? reader["dav"].ToString() : "",
                                    Vaz = reader["vazp"] != DBNull.Value ? reader["vazp"].ToString() : "0"
                                });
                        }
                    }
                }
                catch (Exception ex2) { _logger.Error("LoadScannedListItems after recover", ex2); }
            }
            return items;
        }

        /// <summary>
        /// Returns the distinct positive dav values scanned for this azmon_id that are absent from
        /// the given hoze's official list, in ascending order. Result rows are filtered by azmon_id
        /// only, so a sheet from another hoze of the same azmon_id counts as invalid here. Example:
        /// official {1001, 1002} and scans 1001, 1003, 1003 and 0 give [1003].
        /// </summary>
        public static List<int> GetInvalidDavs(int azmonId, int hozeId)
        {
            var list = new List<int>();
            // اگر کلا فهرست داوطلبان برای این آزمون/حوزه تعریف نشده باشد،
            // هر داوطلبی قابل قبول است و نباید به عنوان نامعتبر علامت‌گذاری شود.
            if (CountOfficialDavs(azmonId, hozeId) == 0)
                return list;

            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"
                    SELECT DISTINCT r.dav FROM result r
                    WHERE r.azmon_id = @azmonId AND r.dav > 0
                    AND r.dav NOT IN (
                        SELECT dav FROM tbl_dav WHERE azmon_id = @azmonId AND hoze_id = @hozeId
                    )
                    ORDER BY r.dav";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                cmd.Parameters.AddWithValue("@hozeId", hozeId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(Convert.ToInt32(reader["dav"]));
                }
            }
            return list;
        }

        /// <summary>
        /// One display string per invalid number, in the same ascending order as GetInvalidDavs.
        /// </summary>
        public static List<string> GetInvalidDavLabels(int azmonId, int hozeId)
        {
            var list = new List<string>();
            foreach (int dav in GetInvalidDavs(azmonId, hozeId))
            {
                list.Add(dav + " — خارج از لیست رسمی حوزه");
            }
            return list;
        }

        /// <summary>
        /// Walks the hoze's official list and attaches to each dav the largest vazp among that
        /// azmon_id's result rows. The status follows vazp 1, 2 or 3 first; otherwise any matching
        /// result row gives the fourth label, and no row gives the fifth. Example: a dav scanned
        /// twice, with vazp 1 and 3, has MAX 3 and gets the third label. A dav whose rows all have
        /// NULL vazp still has result_dav and gets the fourth.
        /// </summary>
        public static List<DavListItem> GetHozeDavStatus(int azmonId, int hozeId)
        {
            var list = new List<DavListItem>();
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"
                    SELECT d.dav, d.first_name, d.last_name, r.vazp, r.dav AS result_dav
                    FROM tbl_dav d
                    LEFT JOIN (
                        SELECT dav, MAX(vazp) AS vazp
                        FROM result
                        WHERE azmon_id = @azmonId AND dav > 0
                        GROUP BY dav
                    ) r ON r.dav = d.dav
                    WHERE d.azmon_id = @azmonId AND d.hoze_id = @hozeId
                    ORDER BY d.dav";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                cmd.Parameters.AddWithValue("@hozeId", hozeId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int? vazp = reader["vazp"] != DBNull.Value ? Convert.ToInt32(reader["vazp"]) : (int?)null;
                        bool hasResult = reader["result_dav"] != DBNull.Value;
                        string status = vazp == 1 ? "حاضر" :
                            vazp == 2 ? "غایب" :
                            vazp == 3 ? "شماره جدید" :
                            hasResult ? "قرائت‌شده" : "کمبود";
                        list.Add(new DavListItem
                        {
                            Dav = Convert.ToInt32(reader["dav"]),
                            FirstName = reader["first_name"]?.ToString() ?? "",
                            LastName = reader["last_name"]?.ToString() ?? "",
                            Status = status
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Fills in dav from the pas text for rows of the azmon_id that have none, using
        /// OmPayloadParser.TryExtractDav; rows it cannot parse are left alone. The candidates are
        /// read into a list, and the reader is closed before updating on the same connection. The
        /// UPDATE repeats the empty-dav condition, so a row that got a dav in the meantime is not
        /// overwritten. Returns the number of rows changed.
        /// </summary>
        public static int BackfillDavFromPas(int azmonId)
        {
            int fixedCount = 0;
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = "SELECT result_id, pas FROM result WHERE azmon_id = @azmonId AND (dav IS NULL OR dav = 0) AND pas IS NOT NULL AND pas <> ''";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                var pending = new List<Tuple<int, string>>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        pending.Add(Tuple.Create(Convert.ToInt32(reader["result_id"]), reader["pas"]?.ToString() ?? ""));
                }
                foreach (var item in pending)
                {
                    int parsed;
                    if (!OmPayloadParser.TryExtractDav(item.Item2, out parsed)) continue;
                    using (var upd = new SQLiteCommand("UPDATE result SET dav = @dav WHERE result_id = @id AND (dav IS NULL OR dav = 0)", conn))
                    {
                        upd.Parameters.AddWithValue("@dav", parsed);
                        upd.Parameters.AddWithValue("@id", item.Item1);
                        fixedCount += upd.ExecuteNonQuery();
                    }
                }
            }
            if (fixedCount > 0) _logger.Info($"BackfillDavFromPas: {fixedCount} رکورد برای آزمون {azmonId} شماره داوطلب گرفت");
            return fixedCount;
        }

            /// <summary>
            /// Inserts one result row with verified 0 and the caller's state and batch, and returns
            /// whether a positive id came back. Null pas or picAdr is stored as an empty string,
            /// and time_added uses the round-trip "o" format. Only a state 1 row with a positive
            /// dav is handed to UploadStatusHub; rows in other states are stored without being
            /// queued.
            /// </summary>
            public static bool SaveResultInLocal(int azmonId, int dav, string pas, int vazp, 
                                             int picId, int hozeId, string picAdr, 
                                             int userId, int status, long batchId = 0)
        {
            // شناسه ردیف درج‌شده تا صف آپلود نام فایل نهایی را بداند
            int resultId = 0;
            // The delegate's return value becomes ok. The delegate also stores the new row id in
            // resultId, which the enqueue step after it reads.
            bool ok = SqliteGate.Write<bool>(() =>
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(conn))
                {
                    string timeAdded = DateTime.Now.ToString("o");

                    cmd.CommandText = @"
                        INSERT INTO result (azmon_id, dav, pas, vazp, pic_id, time_added, state, pic_adr, user_id, verified, batch_id)
                        VALUES (@azmonId, @dav, @pas, @vazp, @picId, @timeAdded, @state, @picAdr, @userId, 0, @batchId);
                        SELECT last_insert_rowid();";

                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    cmd.Parameters.AddWithValue("@dav", dav);
                    cmd.Parameters.AddWithValue("@pas", pas ?? "");
                    cmd.Parameters.AddWithValue("@vazp", vazp);
                    cmd.Parameters.AddWithValue("@picId", picId);
                    cmd.Parameters.AddWithValue("@timeAdded", timeAdded);
                    cmd.Parameters.AddWithValue("@state", status);
                    cmd.Parameters.AddWithValue("@picAdr", picAdr ?? "");
                    cmd.Parameters.AddWithValue("@userId", userId);
                    cmd.Parameters.AddWithValue("@batchId", batchId);

                    object res = cmd.ExecuteScalar();
                    // The id comes from last_insert_rowid in the second statement. DBNull or null
                    // gives 0, which makes the method return false.
                    resultId = res != null && res != DBNull.Value ? Convert.ToInt32(res) : 0;

                    _logger.Info($"Result for DAV {dav} saved in local DB (state={status}, batch={batchId}, id={resultId})");
                    return resultId > 0;
                }
            });

            // صف آپلود فقط برگه قطعی با شماره داوطلب (state=1)
            if (ok && status == 1 && dav > 0 && resultId > 0)
            {
                // notify: true here. GetPendingRecords enqueues the same ids with notify false
                // when a batch is picked up.
                Services.UploadStatusHub.Enqueue(resultId, dav, picId, notify: true);
            }
            return ok;
        }

        /// <summary>
        /// Next picture number across the whole table, not per azmon_id: MAX(pic_id) + 1, or 1 when
        /// the table is empty. Example: a highest pic_id of 41 gives 42. The number is only
        /// computed, not reserved; the insert happens later in SaveResultInLocal.
        /// </summary>
        public static int GetNextPicId()
        {
            return SqliteGate.Write<int>(() =>
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand("SELECT MAX(pic_id) FROM result", conn))
                {
                    object result = cmd.ExecuteScalar();
                    int max = (result != DBNull.Value && result != null ? Convert.ToInt32(result) : 0);
                    return max + 1;
                }
            });
        }

        /// <summary>
        /// Distinct positive dav values of the azmon_id whose rows carry the given vazp, in
        /// ascending order. Example: rows (1001, vazp 1), (1001, vazp 1) and (1002, vazp 2),
        /// queried with vazp 1, give [1001].
        /// </summary>
        public static List<int> GetAttendanceDavs(int azmonId, int vazp)
        {
            var list = new List<int>();
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"
                    SELECT DISTINCT dav FROM result
                    WHERE azmon_id = @azmonId AND dav > 0 AND vazp = @vazp
                    ORDER BY dav";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                cmd.Parameters.AddWithValue("@vazp", vazp);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) 
                        list.Add(Convert.ToInt32(reader["dav"]));
                }
            }
            return list;
        }

        /// <summary>
        /// One label per vazp 3 row, in pic_id order. Rows with a positive dav show the number;
        /// rows without one show their picture id instead, so a NULL dav counts as 0 and takes the
        /// second form.
        /// </summary>
        public static List<string> GetNewNumberSheetLabels(int azmonId)
        {
            var list = new List<string>();
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"
                    SELECT pic_id, dav
                    FROM result
                    WHERE azmon_id = @azmonId AND vazp = 3
                    ORDER BY pic_id";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int picId = reader["pic_id"] != DBNull.Value ? Convert.ToInt32(reader["pic_id"]) : 0;
                        int dav = reader["dav"] != DBNull.Value ? Convert.ToInt32(reader["dav"]) : 0;
                        if (dav > 0)
                            list.Add("شماره جدید — " + dav);
                        else
                            list.Add("شماره جدید — بدون داوطلب (تصویر " + picId + ")");
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Local missing list: official davs of the hoze that have no result row of any state for
        /// the azmon_id, in ascending order. GetFix and GetMissingDavs fall back to this list when
        /// the server cannot answer.
        /// </summary>
        public static List<int> GetLocalFix(int azmonId, int hozeId)
        {
            var list = new List<int>();
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"
                    SELECT dav FROM tbl_dav 
                    WHERE azmon_id = @azmonId AND hoze_id = @hozeId 
                    AND dav NOT IN (SELECT dav FROM result WHERE azmon_id = @azmonId)
                    ORDER BY dav";
                
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                cmd.Parameters.AddWithValue("@hozeId", hozeId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(Convert.ToInt32(reader["dav"]));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Asks the server first. When GetMissingDavsAsync reports Ok, its list is returned as is,
        /// even if empty; otherwise the local list from GetLocalFix is used. GetMissingDavsAsync
        /// catches its own errors, so a network failure arrives here as Ok false rather than as an
        /// exception.
        /// </summary>
        public static async Task<List<int>> GetFixAsync(int azmonId, int hozeId, int userId)
        {
            var serverResult = await GetMissingDavsAsync(azmonId, hozeId).ConfigureAwait(false);
            if (serverResult != null && serverResult.Ok)
            {
                return serverResult.Davs ?? new List<int>();
            }

            _logger.Warning("GetFix: دریافت کمبود از سرور ناموفق بود، از لیست محلی استفاده شد");
            return GetLocalFix(azmonId, hozeId);
        }

        // Keep sync version for backward compatibility (will call async internally)
        public static List<int> GetFix(int azmonId, int hozeId, int userId)
        {
            // Blocks the calling thread until the async path finishes. The awaits inside
            // GetFixAsync and GetMissingDavsAsync use ConfigureAwait(false), so their
            // continuations do not need the blocked thread's synchronization context. Any
            // exception that still escapes falls back to the local list.
            try
            {
                return GetFixAsync(azmonId, hozeId, userId).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.Error("GetFix fallback to local: " + ex.Message, ex);
                return GetLocalFix(azmonId, hozeId);
            }
        }

        /// <summary>
        /// Get records with zero barcode (vazp=3, dav=0) for manual correction
        /// </summary>
        public static List<ZeroBarcodeRecord> GetZeroBarcodeRecords(int azmonId)
        {
            // Rows of the azmon_id with vazp 3 and no dav, in pic_id order, for manual entry. A
            // NULL dav arrives as DBNull, whose ToString is an empty string, so OriginalBarcode
            // becomes "". The "0" fallback applies only to a null reference.
            var records = new List<ZeroBarcodeRecord>();
            
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"
                    SELECT result_id, pic_id, pic_adr, dav, time_added
                    FROM result 
                    WHERE azmon_id = @azmonId
                      AND vazp = 3
                      AND (dav IS NULL OR dav = 0)
                    ORDER BY pic_id";
                
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        records.Add(new ZeroBarcodeRecord
                        {
                            Id = Convert.ToInt32(reader["result_id"]),
                            PicId = Convert.ToInt32(reader["pic_id"]),
                            FilePath = reader["pic_adr"]?.ToString(),
                            OriginalBarcode = reader["dav"]?.ToString() ?? "0",
                            CreatedAt = reader["time_added"]?.ToString(),
                            CorrectedBarcode = null
                        });
                    }
                }
            }
            
            _logger.Info($"Found {records.Count} zero-barcode records for azmon_id={azmonId}");
            return records;
        }

        /// <summary>
        /// Update barcode correction for a record. State=9 = confirmed manual correction (pending server send).
        /// </summary>
        public static bool UpdateBarcodeCorrection(int recordId, string correctedBarcode)
        {
            // Writes the typed number as dav, moves the row to state 9, and clears the sent flag
            // and time so the correction is sent again. Text that does not parse as an integer
            // stores dav 0, still in state 9. Example: "1005" stores 1005 and "10a5" stores 0.
            // Returns true when a row with that id exists; errors are logged and give false.
            const int barcodeCorrectedState = 9;
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = @"
                UPDATE result 
                SET dav = @barcode, 
                    state = @state,
                    is_sent_to_server = 0,
                    sent_to_server_at = NULL
                WHERE result_id = @recordId";

                    int parsedDav;
                    cmd.Parameters.AddWithValue("@barcode",
                        int.TryParse(correctedBarcode, out parsedDav) ? parsedDav : 0);
                    cmd.Parameters.AddWithValue("@recordId", recordId);
                    cmd.Parameters.AddWithValue("@state", barcodeCorrectedState);

                    int affected = cmd.ExecuteNonQuery();
                    _logger.Info($"Barcode corrected for record_id={recordId}: {correctedBarcode} (state={barcodeCorrectedState}, pending send)");
                    return affected > 0;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error updating barcode correction", ex);
                return false;
            }
        }

        /// <summary>
        /// Count records with zero barcode that need correction
        /// </summary>
        public static int GetZeroBarcodeCount(int azmonId)
        {
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"SELECT COUNT(*) FROM result
                    WHERE azmon_id = @azmonId AND vazp = 3 AND (dav IS NULL OR dav = 0)";
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                // COUNT(*) always returns one value, so the conversion never sees null.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Get records that were corrected but not sent to server
        /// </summary>
        public static List<PendingCorrectionRecord> GetPendingCorrectionsForUpload(int azmonId)
        {
            // Reads every state 9 row of the azmon_id in pic_id order, for
            // SendCorrectionsToServerAsync. dav, pic_id, vazp and user_id are converted directly,
            // so a NULL in any of them throws to the caller; only verified has a default of 0. A
            // NULL time_added arrives as DBNull and becomes an empty string, not the current time.
            var records = new List<PendingCorrectionRecord>();
            
            using (var conn = GetNewConnection())
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"
            SELECT result_id, azmon_id, dav, pas, pic_id, vazp, user_id, pic_adr, verified, time_added
            FROM result 
            WHERE azmon_id = @azmonId AND state = 9
            ORDER BY pic_id";
                
                cmd.Parameters.AddWithValue("@azmonId", azmonId);
                
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        records.Add(new PendingCorrectionRecord
                        {
                            ResultId = Convert.ToInt32(reader["result_id"]),
                            AzmonId = Convert.ToInt32(reader["azmon_id"]),
                            Dav = Convert.ToInt32(reader["dav"]),
                            Pas = reader["pas"]?.ToString() ?? "",
                            PicId = Convert.ToInt32(reader["pic_id"]),
                            Vazp = Convert.ToInt32(reader["vazp"]),
                            UserId = Convert.ToInt32(reader["user_id"]),
                            PicAdr = reader["pic_adr"]?.ToString() ?? "",
                            Verified = reader["verified"] != DBNull.Value ? Convert.ToInt32(reader["verified"]) : 0,
                            TimeAdded = reader["time_added"]?.ToString() ?? DateTime.Now.ToString("o")
                        });
                    }
                }
            }
            
            return records;
        }

        /// <summary>
        /// Mark records as sent to server (state=2)
        /// </summary>
        public static bool MarkAsSentToServer(List<int> recordIds)
        {
            // Sets state 2 on every listed row, whatever its current state; the list overload of
            // MarkAsSentToServerAsync moves only state 9 rows. An empty list returns true without
            // opening the database, and a null list throws inside the try and returns false.
            // Example: ids [5, 9] build IN (@id0,@id1) bound to 5 and 9.
            try
            {
                if (recordIds.Count == 0)
                    return true;
                    
                using (var conn = GetNewConnection())
                {
                    string ids = string.Join(",", recordIds.Select((_, i) => $"@id{i}"));
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = $"UPDATE result SET state = 2 WHERE result_id IN ({ids})";
                        for (int i = 0; i < recordIds.Count; i++)
                        {
                            cmd.Parameters.AddWithValue($"@id{i}", recordIds[i]);
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Error marking records as sent", ex);
                return false;
            }
        }

        public static bool ClearOldData(List<int> azmonIds)
        {
            if (azmonIds == null || azmonIds.Count == 0) return true;

            try
            {
                using (var conn = GetNewConnection())
                {
                    string ids = string.Join(",", azmonIds.Select((_, i) => $"@id{i}"));
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = $"DELETE FROM tbl_dav WHERE azmon_id NOT IN ({ids})";
                        for (int i = 0; i < azmonIds.Count; i++)
                        {
                            cmd.Parameters.AddWithValue($"@id{i}", azmonIds[i]);
                        }
                        cmd.ExecuteNonQuery();
                    }
                    
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = $"DELETE FROM result WHERE azmon_id NOT IN ({ids})";
                        for (int i = 0; i < azmonIds.Count; i++)
                        {
                            cmd.Parameters.AddWithValue($"@id{i}", azmonIds[i]);
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                
                _logger.Info("داده‌های آزمون‌های قدیمی پاک شد");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in ClearOldData: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// فشرده‌سازی فایل دیتابیس پس از پاکسازی‌های بزرگ (VACUUM)
        /// </summary>
        public static bool CompactDatabase()
        {
            // VACUUM rebuilds the database file to release free pages. It cannot run inside a
            // transaction, and this connection opens none. The 120-second command timeout allows
            // for a large file.
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand("VACUUM;", conn))
                {
                    cmd.CommandTimeout = 120;
                    cmd.ExecuteNonQuery();
                }
                _logger.Info("دیتابیس محلی فشرده شد (VACUUM)");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Error compacting database", ex);
                return false;
            }
        }

        /// <summary>
        /// Empties tbl_dav and result but keeps scan_batch rows and image files. Errors are logged
        /// and give false.
        /// </summary>
        public static bool ClearDb()
        {
            try
            {
                using (var conn = GetNewConnection())
                {
                    using (var cmd = new SQLiteCommand("DELETE FROM tbl_dav", conn))
                        cmd.ExecuteNonQuery();
                    
                    using (var cmd = new SQLiteCommand("DELETE FROM result", conn))
                        cmd.ExecuteNonQuery();
                }
                
                _logger.Info("تمام داده‌های دیتابیس محلی پاک شد");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in ClearDb: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Logs in with the SHA-256 of the password: the UTF-8 bytes hash to 32 bytes, written as
        /// 64 lowercase hex characters. That text, not the password, is sent and is also returned
        /// in the user list. On success the version information from the reply is stored through
        /// AppVersion.Remember, with a download-site probe when the reply names no latest version.
        /// A non-success status, an empty reply, a connection error or any other exception yields
        /// (false, null).
        /// </summary>
        public static async Task<(bool success, List<object>? user)> LoginUserAsync(string username, string password)
        {
            string url = _baseUrl + "/api/auth/login";
            
            try
            {
                // Hash password with SHA256
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password));
                    // BitConverter writes bytes as "AB-CD-…"; removing the dashes and lowering the
                    // case gives "abcd…".
                    string hashedPass = BitConverter.ToString(bytes).Replace("-", "").ToLower();

                    var content = new StringContent(
                        JsonSerializer.Serialize(new
                        {
                            username = username,
                            password = hashedPass,
                            scannerModel = AppVersion.Current,
                            clientVersion = AppVersion.Current
                        }),
                        Encoding.UTF8,
                        "application/json"
                    );

                    HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                    
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        // Case-insensitive matching lets JSON property names differ in case from
                        // the members of LoginResponse.
                        var loginResponse = JsonSerializer.Deserialize<LoginResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        if (loginResponse != null)
                        {
                            var versionInfo = AppVersion.FromLogin(loginResponse, json);
                            // CheckLatestVersionAsync is awaited only when the login reply names
                            // no latest version. Its result replaces versionInfo only if it found
                            // a version.
                            if (string.IsNullOrWhiteSpace(versionInfo.LatestVersion))
                            {
                                // دریافت آخرین نسخه از سمت سایت (فایل setup با بالاترین نسخه در دانلودها)
                                var sitePing = await CheckLatestVersionAsync();
                                if (sitePing != null && !string.IsNullOrWhiteSpace(sitePing.LatestVersion))
                                    versionInfo = sitePing;
                            }
                            AppVersion.Remember(versionInfo);
                            // Callers read this list by position, so the order is fixed: user id,
                            // user name, hashed password, hoze id, hoze name, scanner model (empty
                            // when null), active flag.
                            var user = new List<object> 
                            { 
                                loginResponse.userId, 
                                loginResponse.userName, 
                                hashedPass, 
                                loginResponse.hozeId, 
                                loginResponse.hozename,
                                loginResponse.scannerModel ?? "",
                                loginResponse.isActive
                            };
                            _logger.Info($"User {username} logged in successfully, client={AppVersion.Current}, site={versionInfo?.LatestVersion ?? "-"}");
                            return (true, user);
                        }
                    }
                    
                    return (false, null);
                }
            }
            catch (HttpRequestException)
            {
                _logger.Error("Cannot connect to server");
                return (false, null);
            }
            catch (Exception ex)
            {
                _logger.Error("Login error", ex);
                return (false, null);
            }
        }

        /// <summary>
        /// Fetches the azmon list and turns each array item into [int id, string tarikh, string
        /// name, bool active]. A non-success status returns an empty list. Any exception is logged
        /// and the items parsed so far are returned. So a bad item, such as an azmonId string that
        /// int.Parse rejects or a non-string tarikh, drops that item and every item after it.
        /// </summary>
        public static async Task<List<List<object>>> LoadAzmonAsync(int hozeId = 0, int azmonId = 0)
        {
            var results = new List<List<object>>();
            
            // Build URL with optional competition/exam filter
            string url = _baseUrl + "/api/getAzmon";
            // The query string carries only the filters that are positive: both, hoze only, azmon
            // only, or none. The values are integers and need no escaping.
            if (hozeId > 0 && azmonId > 0)
            {
                url = $"{_baseUrl}/api/getAzmon?hozeId={hozeId}&azmonId={azmonId}";
            }
            else if (hozeId > 0)
            {
                url = $"{_baseUrl}/api/getAzmon?hozeId={hozeId}";
            }
            else if (azmonId > 0)
            {
                url = $"{_baseUrl}/api/getAzmon?azmonId={azmonId}";
            }

            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    
                    var root = doc.RootElement;
                    
                    // The root must be a JSON array; any other shape makes EnumerateArray throw
                    // into the catch, and an empty list is returned.
                    foreach (var item in root.EnumerateArray())
                    {
                        // Parse azmonId
                        int azmonIdRes = 0;
                        if (item.TryGetProperty("azmonId", out var azmonIdProp))
                        {
                            azmonIdRes = azmonIdProp.ValueKind == JsonValueKind.Number 
                                ? azmonIdProp.GetInt32() 
                                : int.Parse(azmonIdProp.GetString() ?? "0");
                        }
                        
                        // Parse tarikh
                        string tarikh = "";
                        if (item.TryGetProperty("tarikh", out var tarikhProp))
                        {
                            tarikh = tarikhProp.GetString() ?? "";
                        }
                        
                        // Parse azmonName
                        string azmonName = "";
                        if (item.TryGetProperty("azmonName", out var azmonNameProp))
                        {
                            azmonName = azmonNameProp.GetString() ?? "";
                        }
                        
                        // Parse isActive
                        bool isActive = false;
                        if (item.TryGetProperty("isActive", out var isActiveProp))
                        {
                            // isActive accepts a number equal to 1, a JSON boolean, or the strings
                            // "1", "true" and "True". Anything else, including "TRUE", leaves it
                            // false.
                            if (isActiveProp.ValueKind == JsonValueKind.Number)
                                isActive = isActiveProp.GetInt32() == 1;
                            else if (isActiveProp.ValueKind == JsonValueKind.True || isActiveProp.ValueKind == JsonValueKind.False)
                                isActive = isActiveProp.GetBoolean();
                            else if (isActiveProp.ValueKind == JsonValueKind.String)
                            {
                                string val = isActiveProp.GetString();
                                isActive = val == "1" || val == "true" || val == "True";
                            }
                        }

                        results.Add(new List<object>
                        {
                            azmonIdRes,
                            tarikh,
                            azmonName,
                            isActive
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in LoadAzmonAsync: " + ex.Message, ex);
            }
            
            return results;
        }
        /// <summary>
        /// Downloads the official list for the hoze and the first azmon_id in azmonIds (0 when that
        /// list is null or empty) and replaces tbl_dav with it. The table is emptied completely,
        /// for every azmon_id and hoze, but only after a success status. Inserts run one by one
        /// without a transaction, so an exception partway leaves a partly filled table and returns
        /// false. A success response returns true even if no row was saved.
        /// </summary>
        public static async Task<bool> LoadDavAsync(List<int> azmonIds, int hozeId)
        {
            string url = _baseUrl + "/api/getDavs";
            
            try
            {
                int primaryAzmon = (azmonIds != null && azmonIds.Count > 0) ? azmonIds[0] : 0;
                var content = new StringContent(
                    JsonSerializer.Serialize(new { hozeId = hozeId, azmonId = primaryAzmon }),
                    Encoding.UTF8,
                    "application/json"
                );
                
                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    int saved = 0;
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    
                    // اول جدول محلی فهرست داوطلبان را پاک می‌کنیم تا داده کهنه/دابل
                    // (مثلاً پس از تغییر حوزه) در گزارش و پاکسازی کمبود دیده نشود.
                    using (var conn = GetNewConnection())
                    using (var cmd = new SQLiteCommand("DELETE FROM tbl_dav", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // بعد داده‌های جدید را در دیتابیس محلی ذخیره می‌کنیم
                    using (var conn = GetNewConnection())
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        // A root that is not an array throws here, after tbl_dav has already been
                        // emptied by the previous step, and the method returns false.
                        foreach (var item in root.EnumerateArray())
                        {
                            int azmonId = ReadInt(item, "azmonId");
                            int dav = ReadInt(item, "dav");
                            int itemHozeId = ReadInt(item, "hozeId");
                            string firstName = ReadString(item, "firstName");
                            string lastName = ReadString(item, "lastName");

                            // Items without azmonId get the requested one, and items without
                            // hozeId get the hozeId argument. Example: {dav: 1005}, requested for
                            // hoze 3 and azmon 12, is stored as (12, 1005, 3). Items with dav 0 or
                            // below are skipped.
                            if (azmonId == 0 && primaryAzmon > 0)
                                azmonId = primaryAzmon;
                            if (dav <= 0)
                                continue;
                            
                            // The command text is reassigned and the parameters cleared on each
                            // pass, so one command object serves every row.
                            cmd.CommandText = @"INSERT INTO tbl_dav(azmon_id, dav, hoze_id, first_name, last_name)
                                                        VALUES (@azmonId, @dav, @hozeId, @firstName, @lastName)";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@azmonId", azmonId);
                            cmd.Parameters.AddWithValue("@dav", dav);
                            cmd.Parameters.AddWithValue("@hozeId", itemHozeId > 0 ? itemHozeId : hozeId);
                            cmd.Parameters.AddWithValue("@firstName", firstName ?? "");
                            cmd.Parameters.AddWithValue("@lastName", lastName ?? "");
                            
                            cmd.ExecuteNonQuery();
                            saved++;
                        }
                    }
                    
                    _logger.Info($"DAV records saved successfully: {saved}");
                    return true;
                }
                
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Error in LoadDavAsync: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Asks the server for one candidate's pas and image address. The first tuple element,
        /// named picName, holds the picAdr field. Values deserialize to JsonElement objects whose
        /// ToString gives their text, and a JSON null or absent key leaves the empty string.
        /// Non-success statuses and exceptions both return two empty strings.
        /// </summary>
        public static async Task<(string picName, string pas)> GetPasAsync(int dav, int azmonId)
        {
            string url = _baseUrl + "/api/getPas";
            
            try
            {
                var content = new StringContent(
                    JsonSerializer.Serialize(new { azmonId = azmonId, dav = dav }),
                    Encoding.UTF8,
                    "application/json"
                );
                
                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                    
                    string pas = "";
                    string picAdr = "";
                    
                    if (result != null)
                    {
                        if (result.ContainsKey("pas") && result["pas"] != null)
                            pas = result["pas"].ToString();
                        if (result.ContainsKey("picAdr") && result["picAdr"] != null)
                            picAdr = result["picAdr"].ToString();
                    }
                    
                    return (picAdr, pas);
                }
                
                return ("", "");
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetPasAsync: " + ex.Message, ex);
                return ("", "");
            }
        }

        /// <summary>
        /// Posts a confirmation for one dav. Success depends only on the HTTP status; a failure
        /// logs the response body.
        /// </summary>
        public static async Task<bool> TaeedPasAsync(int azmonId, int dav, int userId, int vaz)
        {
            string url = _baseUrl + "/api/taeedPas";
            
            try
            {
                var content = new StringContent(
                    JsonSerializer.Serialize(new { azmonId = azmonId, dav = dav, userId = userId, vaz = vaz }),
                    Encoding.UTF8,
                    "application/json"
                );
                
                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                
                if (response.IsSuccessStatusCode)
                {
                    _logger.Info($"TaeedPas successful for dav={dav}, userId={userId}");
                    return true;
                }
                else
                {
                    string error = await response.Content.ReadAsStringAsync();
                    _logger.Error($"TaeedPas failed: {response.StatusCode} - {error}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in TaeedPasAsync: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// افزایش شمارنده تلاش (backoff) برای رکوردهایی که ارسال ناموفق شدند
        /// </summary>
        private static async Task IncrementRetryCountAsync(List<Dictionary<string, object>>? records)
        {
            // Raises retry_count by one for each record that has a result_id, all in one
            // transaction through SqliteGate.WriteAsync. Errors are logged and not rethrown, so
            // callers carry on with their own failure handling.
            if (records == null || records.Count == 0) return;

            try
            {
                await SqliteGate.WriteAsync(async () =>
                {
                    using (var conn = GetNewConnection())
                    using (var tx = conn.BeginTransaction())
                    {
                        foreach (var record in records)
                        {
                            if (!record.ContainsKey("result_id")) continue;
                            int id = Convert.ToInt32(record["result_id"]);

                            using (var cmd = new SQLiteCommand(conn))
                            {
                                cmd.Transaction = tx;
                                // SET expressions read the row's old values, so the CASE tests
                                // retry_count before the increment. Trace: old counts 0 to 4 keep
                                // state 1. The sixth failure sees 5, stores 6 and sets state 4,
                                // which GetPendingRecords no longer selects.
                                cmd.CommandText = @"
                                    UPDATE result
                                    SET retry_count = COALESCE(retry_count, 0) + 1,
                                        state = CASE WHEN COALESCE(retry_count, 0) >= 5 THEN 4 ELSE 1 END
                                    WHERE result_id = @Id";
                                cmd.Parameters.AddWithValue("@Id", id);
                                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                            }
                        }
                        tx.Commit();
                    }
                }).ConfigureAwait(false);
                _logger.Info($"Incremented retry count for {records.Count} records");
            }
            catch (Exception ex)
            {
                _logger.Error("Error incrementing retry count", ex);
            }
        }

        /// <summary>
        /// Sends one batch and returns true whatever the outcome. Only cancellation escapes, as an
        /// OperationCanceledException.
        /// </summary>
        public static async Task<bool> SendDataToServerAsync(int azmonId, CancellationToken cancellationToken = default)
        {
            await SendPendingBatchOnceAsync(azmonId, cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Result of one upload round. HadWork is false when nothing was pending, so Attempted 0
        /// means an empty queue rather than a failure.
        /// </summary>
        public sealed class UploadBatchOutcome
        {
            public int Attempted { get; set; }
            public int Sent { get; set; }
            public int Failed { get; set; }
            public bool HadWork => Attempted > 0;
            public string? Message { get; set; }
        }

        /// <summary>
        /// ارسال فقط یک بچ (۲۰ رکورد) از رکوردهای محلی در انتظار — یک نوبت.
        /// </summary>
        public static async Task<UploadBatchOutcome> SendPendingBatchOnceAsync(int azmonId, CancellationToken cancellationToken = default)
        {
            // One upload round: take up to 20 pending rows, mark them as sending, post them, and
            // apply the server's per-record answer. A non-success status or an unreadable reply
            // raises every record's retry count and marks each as failed. Cancellation, from the
            // caller or the 45-second limit, is rethrown with the rows left in state 1 and their
            // retry counts unchanged, so the next round picks them again.
            var outcome = new UploadBatchOutcome();
            List<Dictionary<string, object>>? records = null;
            try
            {
                // GetPendingRecords swallows its own errors, so a database failure may also end
                // here as an empty queue.
                records = GetPendingRecords(azmonId, 20);
                if (records == null || records.Count == 0)
                {
                    outcome.Message = "صف خالی";
                    return outcome;
                }

                outcome.Attempted = records.Count;
                var ids = records.Select(r => Convert.ToInt32(r["result_id"])).ToList();
                UploadStatusHub.MarkSending(ids);
                _logger.Info($"Sending batch {records.Count} records for exam {azmonId}...");

                // The payload mirrors the row. user_id is sent under the key userid, and a missing
                // time_added is replaced by the current time.
                var content = new StringContent(
                    JsonSerializer.Serialize(records.Select(record => new
                    {
                        azmon_id = Convert.ToInt64(record["azmon_id"]),
                        dav = Convert.ToInt32(record["dav"]),
                        pas = record["pas"]?.ToString() ?? "",
                        vazp = Convert.ToInt32(record["vazp"]),
                        pic_id = Convert.ToInt64(record["pic_id"]),
                        userid = Convert.ToInt32(record["userid"]),
                        verified = Convert.ToInt32(record["verified"]),
                        time_added = record["time_added"]?.ToString() ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        pic_adr = record["pic_adr"]?.ToString() ?? ""
                    }).ToList()),
                    Encoding.UTF8,
                    "application/json"
                );

                string url = _baseUrl + "/api/insertResultBatch";
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source cancels on either the caller's token or the 45-second limit.
                // The client's own 10-minute timeout is longer and never fires first.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(45));
                var response = await _httpClient.PostAsync(url, content, timeoutCts.Token).ConfigureAwait(false);
                var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Only the first 400 characters of the reply are logged; Math.Min keeps Substring
                // in range for shorter replies.
                _logger.Info($"Server response ({response.StatusCode}): {responseString.Substring(0, Math.Min(400, responseString.Length))}");

                if (response.IsSuccessStatusCode)
                {
                    var serverResult = JsonSerializer.Deserialize<BatchSubmitResponse>(responseString,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A success status with a body that deserializes to null is treated as a
                    // failed send. A body that is not valid JSON throws and is handled by the
                    // general catch below, which also raises the retry counts.
                    if (response.IsSuccessStatusCode && serverResult != null)
                    {
                        var (sent, failed) = await UpdateRecordsFromServerResponse(records, serverResult).ConfigureAwait(false);
                        outcome.Sent = sent;
                        outcome.Failed = failed;
                        outcome.Message = $"ارسال {outcome.Sent} از {outcome.Attempted}";
                        // Passes the database's count of sent rows to
                        // SessionScanStats.SyncSentAtLeast; any error there is ignored.
                        try { Services.SessionScanStats.SyncSentAtLeast(CountSentToServer(azmonId)); } catch { }
                    }
                    else if (serverResult == null)
                    {
                        await IncrementRetryCountAsync(records).ConfigureAwait(false);
                        outcome.Failed = records.Count;
                        foreach (var id in ids)
                            UploadStatusHub.MarkFailed(id, "پاسخ سرور نامعتبر");
                        outcome.Message = "پاسخ سرور نامعتبر";
                    }
                }
                else
                {
                    await IncrementRetryCountAsync(records).ConfigureAwait(false);
                    outcome.Failed = records.Count;
                    string err = "HTTP " + (int)response.StatusCode;
                    foreach (var id in ids)
                        UploadStatusHub.MarkFailed(id, err);
                    outcome.Message = err;
                }
            }
            catch (OperationCanceledException)
            {
                // لغو کاربر یا توقف اجباری؛ بقیه صف در uploadLoop لغو می‌شود
                outcome.Message = "لغو شد";
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error("SendPendingBatchOnceAsync: " + ex.Message, ex);
                // Any other error, such as a JSON parse failure or a database error, counts as a
                // failed send for every record that was fetched, if any were.
                if (records != null && records.Count > 0)
                {
                    await IncrementRetryCountAsync(records).ConfigureAwait(false);
                    foreach (var r in records)
                    {
                        if (r.ContainsKey("result_id"))
                            UploadStatusHub.MarkFailed(Convert.ToInt32(r["result_id"]), ex.Message);
                    }
                    outcome.Failed = records.Count;
                }
                outcome.Message = ex.Message;
            }
            return outcome;
        }
        /// <summary>
        /// بروزرسانی وضعیت رکوردها پس از پاسخ دسته‌ای، در یک تراکنش.
        /// </summary>
        private static async Task<(int sent, int failed)> UpdateRecordsFromServerResponse(List<Dictionary<string, object>> records, BatchSubmitResponse? serverResult)
        {
            // Applies the server's answer row by row inside one transaction. Each record looks for
            // its result item by pic_id and azmon_id, then by pic_id alone, then by position. A
            // matched item's success flag decides the row, and a record with no item falls back to
            // batchAllOk. Successful rows go to state 2 with the sent flag and time; failed rows
            // get the same retry step as IncrementRetryCountAsync. UploadStatusHub is told about
            // each row before the commit.
            int sent = 0, failed = 0;
            var results = serverResult?.results;
            // batchAllOk is true when failedCount is 0, when every result item succeeded, when
            // insertedCount reaches the number of records sent, or when the results list is null
            // or empty. Example: 20 records, failedCount 2, insertedCount 18 and two failed items
            // give false. Only records without an item of their own use that false.
            bool batchAllOk = serverResult != null
                && (serverResult.failedCount == 0
                    || (results != null && results.Count > 0 && results.All(r => r.success))
                    || serverResult.insertedCount >= records.Count
                    || results == null
                    || results.Count == 0);

            await SqliteGate.WriteAsync(async () =>
            {
                using (var conn = GetNewConnection())
                using (var tx = conn.BeginTransaction())
                {
                for (int i = 0; i < records.Count; i++)
                {
                    var record = records[i];
                    if (!record.ContainsKey("result_id")) continue;
                    int resultId = Convert.ToInt32(record["result_id"]);
                    int originalDav = record.ContainsKey("dav") ? Convert.ToInt32(record["dav"]) : 0;
                    long picId = record.ContainsKey("pic_id") ? Convert.ToInt64(record["pic_id"]) : 0;
                    long azmon = record.ContainsKey("azmon_id") ? Convert.ToInt64(record["azmon_id"]) : 0;

                    // BatchResultItem همین رکورد، تا barcode و رد شدن تشخیص داده شود
                    BatchResultItem? result = null;
                    if (results != null && results.Count > 0)
                    {
                        // Position fallback: with 20 records and 15 unmatched items, records 0 to
                        // 14 take items 0 to 14. Records 15 to 19 get null and use batchAllOk.
                        result = results.FirstOrDefault(r => r.pic_id == picId && r.azmon_id == azmon)
                            ?? results.FirstOrDefault(r => r.pic_id == picId)
                            ?? (i < results.Count ? results[i] : null);
                    }

                    bool ok = result != null ? result.success : batchAllOk;

                    using (var cmd = new SQLiteCommand(conn))
                    {
                        cmd.Transaction = tx;
                        if (ok)
                        {
                            // چون سرور barcode را در JSON reader برگرداند
                            int newDav = 0;
                            if (result != null)
                            {
                                // barcode may arrive as a number or a string. Any other kind,
                                // including an absent field, leaves newDav at 0.
                                if (result.barcode.ValueKind == System.Text.Json.JsonValueKind.Number)
                                    newDav = result.barcode.GetInt32();
                                else if (result.barcode.ValueKind == System.Text.Json.JsonValueKind.String)
                                    int.TryParse(result.barcode.GetString(), out newDav);
                            }

                            // dav is replaced only by a positive number that differs from the one
                            // sent. Example: a row sent with 1005 and barcode "1050" stores and
                            // reports 1050; barcode 0 or 1005 keeps 1005.
                            if (newDav > 0 && newDav != originalDav)
                            {
                                cmd.CommandText = "UPDATE result SET state = 2, is_sent_to_server = 1, sent_to_server_at = @t, dav = @NewDav WHERE result_id = @Id";
                                cmd.Parameters.AddWithValue("@NewDav", newDav);
                            }
                            else
                            {
                                cmd.CommandText = "UPDATE result SET state = 2, is_sent_to_server = 1, sent_to_server_at = @t WHERE result_id = @Id";
                            }

                            cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("o"));
                            cmd.Parameters.AddWithValue("@Id", resultId);
                            // A row deleted since it was fetched updates nothing, and is neither
                            // counted as sent nor reported.
                            if (await cmd.ExecuteNonQueryAsync().ConfigureAwait(false) > 0)
                            {
                                sent++;
                                UploadStatusHub.MarkSent(resultId, newDav > 0 ? newDav : originalDav);
                            }
                        }
                        else
                        {
                            // Same retry step as IncrementRetryCountAsync: the sixth failure moves
                            // the row to state 4.
                            cmd.CommandText = @"
                                    UPDATE result 
                                    SET retry_count = COALESCE(retry_count, 0) + 1,
                                        state = CASE WHEN COALESCE(retry_count, 0) >= 5 THEN 4 ELSE 1 END
                                    WHERE result_id = @Id";
                            cmd.Parameters.AddWithValue("@Id", resultId);
                            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                            failed++;
                            UploadStatusHub.MarkFailed(resultId, "رد شد توسط سرور");
                        }
                    }
                }
                    tx.Commit();
                }
            }).ConfigureAwait(false);
            // AddSent runs after the transaction, and only with a positive count.
            if (sent > 0)
                SessionScanStats.AddSent(sent);

            _logger.Info($"Updated batch: sent={sent}, failed={failed}, batchAllOk={batchAllOk}");
            return (sent, failed);
        }

        public static int CountSentToServer(int azmonId)
        {
            try
            {
                // A row counts as sent when its state is 2 or 3, or its sent flag is 1, and only
                // if its dav is positive. Errors give 0.
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM result WHERE azmon_id=@a AND (state IN (2, 3) OR IFNULL(is_sent_to_server,0)=1) AND dav > 0", conn))
                {
                    cmd.Parameters.AddWithValue("@a", azmonId);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch { return 0; }
        }

        public static int CountSuccessfulReads(int azmonId)
        {
            try
            {
                // Same test as the correct-scan count in GetReport, minus rows with vazp 3. A NULL
                // vazp counts as 0 and is included.
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM result WHERE azmon_id=@a AND dav > 0 AND state NOT IN (4,10,12) AND IFNULL(vazp,0) <> 3", conn))
                {
                    cmd.Parameters.AddWithValue("@a", azmonId);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch { return 0; }
        }

        public static int CountPendingUpload(int azmonId)
        {
            try
            {
                // Counts state 1 rows with a positive dav regardless of retry_count.
                // GetPendingRecords also requires retry_count below 8.
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM result WHERE azmon_id=@a AND state = 1 AND dav > 0", conn))
                {
                    cmd.Parameters.AddWithValue("@a", azmonId);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Send corrected barcode records to server
        /// </summary>
        public static async Task<bool> SendCorrectionsToServerAsync(List<PendingCorrectionRecord> records)
        {
            // Posts state 9 corrections. When at least one result item succeeded, it finds each
            // successful item's record by azmon_id and pic_id and sets those rows to state 2
            // through MarkAsSentToServer. It returns true as soon as any item succeeded, even if
            // none matched a local record. A null or empty input, a failure status, or a reply
            // without results or without a successful item returns false.
            try
            {
                if (records == null || records.Count == 0)
                    return false;

                var batch = new List<object>();
                
                foreach (var record in records)
                {
                    batch.Add(new
                    {
                        azmon_id = record.AzmonId,
                        dav = record.Dav,
                        pic_id = record.PicId,
                        vazp = record.Vazp,
                        pas = record.Pas ?? "",
                        userid = record.UserId,
                        pic_adr = record.PicAdr ?? "",
                        verified = record.Verified,
                        time_added = record.TimeAdded ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }

                string url = _baseUrl + "/api/insertNewResult";
                var content = new StringContent(
                    JsonSerializer.Serialize(batch), 
                    Encoding.UTF8, 
                    "application/json"
                );
                
                var response = await _httpClient.PostAsync(url, content);
                string responseString = await response.Content.ReadAsStringAsync();
                
                _logger.Info($"SendCorrectionsToServerAsync response: {response.StatusCode} - {responseString}");
                
                if (response.IsSuccessStatusCode)
                {
                    var serverResult = JsonSerializer.Deserialize<BatchSubmitResponse>(responseString, 
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    
                    if (serverResult != null && serverResult.results != null)
                    {
                        if (serverResult.results.Any(r => r.success))
                        {
                            var sentIds = new List<int>();
                            foreach (var item in serverResult.results.Where(r => r.success))
                            {
                                // When several records share azmon_id and pic_id, only the first
                                // is matched.
                                var record = records.FirstOrDefault(r => r.AzmonId == item.azmon_id && r.PicId == item.pic_id);
                                if (record != null)
                                    sentIds.Add(record.ResultId);
                            }
                            
                            if (sentIds.Count > 0)
                                MarkAsSentToServer(sentIds);
                            
                            _logger.Info($"Sent {sentIds.Count} corrections to server");
                            return true;
                        }
                    }
                }
                
                _logger.Error($"Failed to send corrections: {response.StatusCode} - {responseString}");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Error sending corrections to server", ex);
                return false;
            }
        }

        public static async Task<bool> MarkPhotoSentToServerAsync(int correctionId)
        {
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                using (var command = new SQLiteCommand(@"
                    UPDATE result 
                    SET is_sent_to_server = 1, 
                        sent_to_server_at = @SentAt
                    WHERE result_id = @Id AND state = 9", connection))
                {
                    command.Parameters.AddWithValue("@Id", correctionId);
                    command.Parameters.AddWithValue("@SentAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await connection.OpenAsync();
                    return await command.ExecuteNonQueryAsync() > 0;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("Error in MarkPhotoSentToServerAsync", ex);
                return false;
            }
        }

        /// <summary>
        /// Send corrections and get server response with batch results
        /// </summary>
        public static async Task<(bool success, BatchSubmitResponse? serverResult)> SendCorrectionsToServerWithResultAsync(List<PendingCorrectionRecord> records)
        {
            // Sends the same request as SendCorrectionsToServerAsync but does not touch local
            // rows; the caller gets the parsed reply and decides what to mark. A success status
            // returns true even if the body deserializes to null.
            try
            {
                if (records == null || records.Count == 0)
                    return (false, null);

                var batch = new List<object>();
                foreach (var record in records)
                {
                    batch.Add(new
                    {
                        azmon_id = record.AzmonId,
                        dav = record.Dav,
                        pic_id = record.PicId,
                        vazp = record.Vazp,
                        pas = record.Pas ?? "",
                        userid = record.UserId,
                        pic_adr = record.PicAdr ?? "",
                        verified = record.Verified,
                        time_added = record.TimeAdded ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }

                string url = _baseUrl + "/api/insertNewResult";
                var content = new StringContent(JsonSerializer.Serialize(batch), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content);
                var responseString = await response.Content.ReadAsStringAsync();

                _logger.Info($"SendCorrections response: {response.StatusCode} - {responseString}");

                if (response.IsSuccessStatusCode)
                {
                    var serverResult = JsonSerializer.Deserialize<BatchSubmitResponse>(responseString, 
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    return (true, serverResult);
                }

                return (false, null);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in SendCorrectionsToServerWithResultAsync", ex);
                return (false, null);
            }
        }

        public static async Task<bool> MarkAsSentToServerAsync(List<int> recordIds)
        {
            try
            {
                // Only rows still in state 9 move to state 2, and the result is true only when at
                // least one row changed, so a list of state 1 ids returns false. An empty list
                // returns true.
                if (recordIds.Count == 0)
                    return true;
                    
                using (var conn = GetNewConnection())
                {
                    string ids = string.Join(",", recordIds.Select((_, i) => $"@id{i}"));
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        // only set state=2 for corrections (9). Standard records (1) are handled by the batch sender.
                        cmd.CommandText = $"UPDATE result SET state = 2 WHERE result_id IN ({ids}) AND state = 9";
                        for (int i = 0; i < recordIds.Count; i++)
                        {
                            cmd.Parameters.AddWithValue($"@id{i}", recordIds[i]);
                        }
                        int n = await cmd.ExecuteNonQueryAsync();
                        _logger.Info($"Marked {n} records as sent to server (state=2)");
                        return n > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error marking records as sent", ex);
                return false;
            }
        }

        // Helper method to get pending records synchronously (for batch sending)
        private static List<Dictionary<string, object>> GetPendingRecords(int azmonId, int limit = 20)
        {
            // Fetches upload candidates: state 1, this azmon_id, a positive dav and fewer than 8
            // retries, oldest result_id first. Each row becomes a dictionary keyed as the upload
            // payload expects and is registered with UploadStatusHub without notification. Errors
            // are logged and the rows read so far are returned, so a NULL vazp, pic_id or
            // verified, which the conversions reject, cuts the list at that row.
            var records = new List<Dictionary<string, object>>();
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(conn))
                {
                    // مهم: فقط رکوردهای این آزمون — بدون این فیلتر رکوردهای آزمون دیگر هم ارسال می‌شدند
                    cmd.CommandText = @"
                        SELECT result_id, azmon_id, dav, pas, vazp, pic_id, user_id, verified, time_added, pic_adr
                        FROM result 
                        WHERE state = 1 AND azmon_id = @azmonId AND dav > 0
                          AND COALESCE(retry_count, 0) < 8
                        ORDER BY result_id ASC
                        LIMIT @lim";
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    // The limit is clamped to the range 1..50: 0 gives 1, 20 stays 20, and 100
                    // gives 50.
                    cmd.Parameters.AddWithValue("@lim", Math.Max(1, Math.Min(limit, 50)));
                    
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var record = new Dictionary<string, object>();
                            record["result_id"] = Convert.ToInt32(reader["result_id"]);
                            record["azmon_id"] = Convert.ToInt64(reader["azmon_id"]);
                            record["dav"] = Convert.ToInt32(reader["dav"]);
                            record["pas"] = reader["pas"]?.ToString() ?? "";
                            record["vazp"] = Convert.ToInt32(reader["vazp"]);
                            record["pic_id"] = Convert.ToInt64(reader["pic_id"]);
                            // The key is userid, not user_id, and both senders read
                            // record["userid"].
                            record["userid"] = Convert.ToInt32(reader["user_id"]);
                            record["verified"] = Convert.ToInt32(reader["verified"]);
                            record["time_added"] = reader["time_added"]?.ToString() ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            record["pic_adr"] = reader["pic_adr"]?.ToString() ?? "";
                            records.Add(record);
                            UploadStatusHub.Enqueue(Convert.ToInt32(record["result_id"]), Convert.ToInt32(record["dav"]), Convert.ToInt64(record["pic_id"]), false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetPendingRecords: " + ex.Message, ex);
            }
            return records;
        }

        public static async Task<List<ZeroBarcodeRecord>> GetZeroBarcodeRecordsAsync(int azmonId)
        {
            // This wrapper and the ones below run the synchronous method on a thread-pool thread,
            // so the awaiting thread is not blocked by the database work. Exceptions are rethrown
            // through the await.
            return await Task.Run(() => GetZeroBarcodeRecords(azmonId));
        }

        public static async Task<bool> UpdateBarcodeCorrectionAsync(int recordId, string correctedBarcode)
        {
            return await Task.Run(() => UpdateBarcodeCorrection(recordId, correctedBarcode));
        }

        public static async Task<List<PendingCorrectionRecord>> GetPendingCorrectionsForUploadAsync(int azmonId)
        {
            return await Task.Run(() => GetPendingCorrectionsForUpload(azmonId));
        }

        public static async Task<bool> ClearOldDataAsync(List<int> azmonIds)
        {
            return await Task.Run(() => ClearOldData(azmonIds));
        }

        public static async Task<bool> ClearDbAsync()
        {
            return await Task.Run(() => ClearDb());
        }

        /// <summary>
        /// Overload for one id: moves a state 9 row to state 2 and sets the sent flag and time in
        /// one statement, on a plain connection without the health check. Returns false and logs a
        /// warning when the row is absent or no longer in state 9.
        /// </summary>
        public static async Task<bool> MarkAsSentToServerAsync(int correctionId)
        {
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                using (var command = new SQLiteCommand(@"
                    UPDATE result 
                    SET state = 2,
                        is_sent_to_server = 1, 
                        sent_to_server_at = @SentAt
                    WHERE result_id = @Id AND state = 9", connection))
                {
                    command.Parameters.AddWithValue("@Id", correctionId);
                    command.Parameters.AddWithValue("@SentAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    await connection.OpenAsync();
                    int n = await command.ExecuteNonQueryAsync();
                    if (n > 0)
                        _logger.Info($"Record {correctionId} marked as sent to server (state=2)");
                    else
                        _logger.Warning($"Record {correctionId} not updated (maybe already sent or not in state=9)");
                    return n > 0;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error("Error in MarkAsSentToServerAsync", ex);
                return false;
            }
        }

        /// <summary>
        /// Send a fixed photo to server via API
        /// </summary>
        public static async Task<ApiResponse<InsertPicResponse>> SendFixedPhotoAsync(long azmonId, int dav, string ext, byte[] photoData, int userId)
        {
            // Uploads one image as multipart form data, with azmon_id, dav, ext and user_id as
            // fields and the bytes under photo. Example: azmonId 12, dav 1005 and ext "jpg" give
            // the file name photo_12_1005.jpg. Replies deserialize without case-insensitive
            // options, so property names must match exactly. A reply body that is not JSON makes
            // Deserialize throw, and the catch returns the network-error message.
            try
            {
                using var formData = new MultipartFormDataContent();
                formData.Add(new StringContent(azmonId.ToString()), "azmon_id");
                formData.Add(new StringContent(dav.ToString()), "dav");
                formData.Add(new StringContent(ext), "ext");
                formData.Add(new ByteArrayContent(photoData), "photo", $"photo_{azmonId}_{dav}.{ext}");
                formData.Add(new StringContent(userId.ToString()), "user_id");
                
                string url = _baseUrl + "/api/insertPic";
                var response = await _httpClient.PostAsync(url, formData);
                var json = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                {
                    var result = JsonSerializer.Deserialize<InsertPicResponse>(json);
                    return ApiResponse<InsertPicResponse>.Success(result);
                }
                else
                {
                    var error = JsonSerializer.Deserialize<ErrorResponse>(json);
                    return ApiResponse<InsertPicResponse>.Error(error?.error ?? "خطا در ارسال عکس");
                }
            }
            catch (Exception ex)
            {
                return ApiResponse<InsertPicResponse>.Error($"خطای شبکه: {ex.Message}");
            }
        }

        /// <summary>
        /// آمار ساده برای تب اسکن مداوم: سبز=موفق، نارنجی=واژگون، قرمز=سفید
        /// هر برگه فقط یک رنگ — شماره‌دهنده چند قلم دارد ولی یک برگه یک خانه است.
        /// </summary>
        public static Dictionary<string, int> GetLiveDashboardStats(int azmonId)
        {
            // One aggregate pass over the azmon_id's rows, in categories that overlap: failed rows
            // are also unread, and sent rows with a positive dav are also successful. SUM over no
            // rows is NULL, which maps to 0. Example: rows (state 1, dav 5), (state 12, vazp 1),
            // (state 4, vazp 0) and (state 2, dav 7) give total 4, successful 2, upside_down 1,
            // unread 2, sent 1, failed 1 and white_image 0. Errors are logged and leave zeros.
            var stats = new Dictionary<string, int>
            {
                { "total", 0 }, { "successful", 0 }, { "upside_down", 0 },
                { "white_image", 0 }, { "unread", 0 }, { "sent", 0 }, { "failed", 0 }
            };
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(@"
                    SELECT 
                        COUNT(*) as total,
                        SUM(CASE WHEN state >= 1 AND state NOT IN (4, 10, 12) AND dav > 0 THEN 1 ELSE 0 END) as successful,
                        SUM(CASE WHEN state = 12 AND IFNULL(vazp, 0) <> 3 THEN 1 ELSE 0 END) as upside_down,
                        SUM(CASE WHEN vazp = 3 AND (dav IS NULL OR dav = 0) THEN 1 ELSE 0 END) as white_image,
                        SUM(CASE WHEN IFNULL(vazp, 0) <> 3 AND state IN (4, 10, 12) THEN 1 ELSE 0 END) as unread,
                        SUM(CASE WHEN state IN (2, 3) THEN 1 ELSE 0 END) as sent,
                        SUM(CASE WHEN state = 4 AND IFNULL(vazp, 0) <> 3 THEN 1 ELSE 0 END) as failed
                    FROM result 
                    WHERE azmon_id = @azmonId", conn))
                {
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            stats["total"] = reader["total"] != DBNull.Value ? Convert.ToInt32(reader["total"]) : 0;
                            stats["successful"] = reader["successful"] != DBNull.Value ? Convert.ToInt32(reader["successful"]) : 0;
                            stats["upside_down"] = reader["upside_down"] != DBNull.Value ? Convert.ToInt32(reader["upside_down"]) : 0;
                            stats["white_image"] = reader["white_image"] != DBNull.Value ? Convert.ToInt32(reader["white_image"]) : 0;
                            stats["unread"] = reader["unread"] != DBNull.Value ? Convert.ToInt32(reader["unread"]) : 0;
                            stats["sent"] = reader["sent"] != DBNull.Value ? Convert.ToInt32(reader["sent"]) : 0;
                            stats["failed"] = reader["failed"] != DBNull.Value ? Convert.ToInt32(reader["failed"]) : 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetLiveDashboardStats", ex);
            }
            return stats;
        }

        /// <summary>
        /// Get unread records list
        /// </summary>
        public static List<ZeroBarcodeRecord> GetUnreadRecordsList(int azmonId)
        {
            // Returns up to 100 unread rows, highest pic_id first: state 4, 10 or 12 with a vazp
            // other than 3, where a NULL vazp counts as 0.
            var records = new List<ZeroBarcodeRecord>();
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(@"
                SELECT result_id, pic_id, pic_adr, dav, time_added, state
                FROM result 
                WHERE azmon_id = @azmonId
                  AND IFNULL(vazp, 0) <> 3
                  AND state IN (4, 10, 12)
                ORDER BY pic_id DESC
                LIMIT 100", conn))
                {
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            records.Add(new ZeroBarcodeRecord
                            {
                                Id = Convert.ToInt32(reader["result_id"]),
                                PicId = Convert.ToInt32(reader["pic_id"]),
                                FilePath = reader["pic_adr"]?.ToString(),
                                OriginalBarcode = reader["dav"]?.ToString() ?? "0",
                                CreatedAt = reader["time_added"]?.ToString()
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetUnreadRecordsList", ex);
            }
            return records;
        }

        /// <summary>
        /// بررسی وجود نتیجه موفق برای یک داوطلب در این آزمون.
        /// اگر وجود داشته باشد برای جلوگیری از تکرار اسکن استفاده می‌شود.
        /// </summary>
        public static bool TryGetExistingSuccessfulResult(int azmonId, int dav, out ExistingResultInfo info)
        {
            // Finds the newest row for this azmon_id and dav that passes the same success test as
            // the correct-scan count, so a duplicate can be detected before saving. info is null
            // whenever the result is false: for a non-positive id, for no match, or after a logged
            // error.
            info = null;
            if (dav <= 0 || azmonId <= 0)
                return false;

            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(@"
                SELECT result_id, pic_id, pic_adr, state
                FROM result
                WHERE azmon_id = @azmonId AND dav = @dav
                  AND state >= 1 AND state NOT IN (4, 10, 12)
                ORDER BY result_id DESC
                LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    cmd.Parameters.AddWithValue("@dav", dav);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            info = new ExistingResultInfo
                            {
                                ResultId = Convert.ToInt32(reader["result_id"]),
                                PicId = reader["pic_id"] != DBNull.Value ? Convert.ToInt32(reader["pic_id"]) : 0,
                                State = reader["state"] != DBNull.Value ? Convert.ToInt32(reader["state"]) : 0,
                                FilePath = reader["pic_adr"]?.ToString()
                            };
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in TryGetExistingSuccessfulResult dav={dav}", ex);
            }
            return false;
        }

        /// <summary>
        /// حذف نتیجه محلی قبل از ارسال مجدد (مثلاً پس از حذف از سرور)
        /// </summary>
        public static bool RemoveLocalResult(long azmonId, int dav, long? picId = null)
            => DeleteLocalResult(azmonId, dav, picId);

        /// <summary>
        /// Delete an unread sheet row (only for this azmon) and its image file
        /// </summary>
        public static bool DeleteUnreadSheet(int azmonId, int resultId, string filePath)
        {
            // The row is deleted only for a positive resultId and only within the given azmon_id.
            // The file is deleted whether or not a row matched, so a folder-only item with
            // resultId 0 just loses its file. A failed file delete is only a warning, and the
            // method still returns true.
            try
            {
                if (resultId > 0)
                {
                    using (var conn = GetNewConnection())
                    using (var cmd = new SQLiteCommand(
                        "DELETE FROM result WHERE azmon_id = @azmonId AND result_id = @resultId", conn))
                    {
                        cmd.Parameters.AddWithValue("@azmonId", azmonId);
                        cmd.Parameters.AddWithValue("@resultId", resultId);
                        cmd.ExecuteNonQuery();
                    }
                }

                if (!string.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
                {
                    try { System.IO.File.Delete(filePath); } catch (Exception ex) { _logger.Warning("Delete unread file failed: " + ex.Message); }
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Error in DeleteUnreadSheet", ex);
                return false;
            }
        }

        /// <summary>
        /// فهرست برگه‌های نخوانده/ناقص — کاملاً جدا از «شماره جدید»
        /// </summary>
        public static List<UnreadSheetItem> GetUnreadSheetItems(int azmonId)
        {
            // Combines two sources: up to 300 unread database rows, newest pic_id first, then
            // image files in four subfolders that no row points to. Paths are compared as exact
            // strings, ignoring case, so a file reached through a different path spelling is
            // listed twice. Any error is logged and the items gathered so far are returned.
            var results = new List<UnreadSheetItem>();
            var knownPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(@"
                SELECT result_id, pic_id, pic_adr, dav, pas, state, vazp, user_id, time_added
                FROM result
                WHERE azmon_id = @azmonId
                  AND IFNULL(vazp, 0) <> 3
                  AND state IN (4, 10, 12)
                ORDER BY pic_id DESC
                LIMIT 300", conn))
                {
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var item = new UnreadSheetItem
                            {
                                ResultId = Convert.ToInt32(reader["result_id"]),
                                PicId = reader["pic_id"] != DBNull.Value ? Convert.ToInt32(reader["pic_id"]) : 0,
                                FilePath = reader["pic_adr"]?.ToString(),
                                Dav = reader["dav"] != DBNull.Value ? Convert.ToInt32(reader["dav"]) : 0,
                                Pas = reader["pas"]?.ToString() ?? "",
                                State = reader["state"] != DBNull.Value ? Convert.ToInt32(reader["state"]) : 0,
                                Vazp = reader["vazp"] != DBNull.Value ? Convert.ToInt32(reader["vazp"]) : 0,
                                UserId = reader["user_id"] != DBNull.Value ? Convert.ToInt32(reader["user_id"]) : 0,
                                CreatedAt = reader["time_added"]?.ToString()
                            };
                            // Kind and label come from ClassifyUnread, which checks the path
                            // before the state.
                            ClassifyUnread(item);
                            results.Add(item);
                            if (!string.IsNullOrEmpty(item.FilePath))
                                knownPaths.Add(item.FilePath);
                        }
                    }
                }

                // فولدرهای نخوانده/کج/خط هد/وضوح پایین + فایل‌های بدون ردیف DB
                AppendFolderUnreadItems(results, knownPaths, azmonId, "NotRead", UnreadKind.FailedRead, "نخوانده");
                // Folder items are appended in this folder order, after all database rows.
                AppendFolderUnreadItems(results, knownPaths, azmonId, "Skewed", UnreadKind.Skewed, "برگه کج");
                AppendFolderUnreadItems(results, knownPaths, azmonId, "ScannerLine", UnreadKind.ScannerLine, "خط هد اسکنر");
                AppendFolderUnreadItems(results, knownPaths, azmonId, "LowResolution", UnreadKind.LowResolution, "وضوح پایین");
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetUnreadSheetItems", ex);
            }
            return results;
        }

        /// <summary>
        /// Adds image files found in Azmon/&lt;azmonId&gt;/&lt;folderName&gt; under the current
        /// directory that are not yet in knownPaths. The extension check ignores case, so "a.JPG"
        /// is kept and "a.gif" skipped. Each added path joins knownPaths, so the same file is never
        /// added twice.
        /// </summary>
        private static void AppendFolderUnreadItems(List<UnreadSheetItem> results, HashSet<string> knownPaths,
            int azmonId, string folderName, UnreadKind kind, string kindLabel)
        {
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "Azmon", azmonId.ToString(), folderName);
            if (!Directory.Exists(folder)) return;
            foreach (string path in Directory.GetFiles(folder))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp" && ext != ".tif" && ext != ".tiff")
                    continue;
                if (knownPaths.Contains(path)) continue;
                var item = new UnreadSheetItem
                {
                    ResultId = 0,
                    PicId = 0,
                    FilePath = path,
                    Dav = 0,
                    Pas = "",
                    State = 0,
                    FromFolderOnly = true,
                    Kind = kind,
                    KindLabel = kindLabel,
                    CreatedAt = File.GetCreationTime(path).ToString("yyyy-MM-dd HH:mm")
                };
                // ClassifyUnread runs first. For a folder-only item with state 0, vazp 0 and empty
                // pas it ends at FailedRead unless a keyword appears somewhere in the path. For
                // the three named folders the folder's own kind then takes over, so a file under
                // Skewed stays Skewed even if its path also contains ScannerLine.
                ClassifyUnread(item);
                if (kind == UnreadKind.Skewed || kind == UnreadKind.ScannerLine || kind == UnreadKind.LowResolution)
                {
                    item.Kind = kind;
                    item.KindLabel = kindLabel;
                }
                results.Add(item);
                knownPaths.Add(path);
            }
        }

        public static async Task<List<UnreadSheetItem>> GetUnreadSheetItemsAsync(int azmonId)
            => await Task.Run(() => GetUnreadSheetItems(azmonId));

        /// <summary>
        /// Picks one kind per item in a fixed order, and the first match wins. The order is: the
        /// path keywords ScannerLine, Skewed and LowResolution, found anywhere in the path and
        /// ignoring case; vazp 3 without a dav; state 12; state 10 or a pas that OmPayloadParser
        /// recognises; and everything else as FailedRead. Example: a state 12 row whose path
        /// contains "skewed" becomes Skewed, and a pas starting with "FAIL:" becomes FailedRead.
        /// Null items are ignored.
        /// </summary>
        private static void ClassifyUnread(UnreadSheetItem item)
        {
            if (item == null) return;
            string path = item.FilePath ?? "";
            if (path.IndexOf("ScannerLine", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                item.Kind = UnreadKind.ScannerLine;
                item.KindLabel = "خط هد اسکنر";
                return;
            }
            if (path.IndexOf("Skewed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                item.Kind = UnreadKind.Skewed;
                item.KindLabel = "برگه کج";
                return;
            }
            if (path.IndexOf("LowResolution", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                item.Kind = UnreadKind.LowResolution;
                item.KindLabel = "وضوح پایین";
                return;
            }
            if (item.Vazp == 3 && item.Dav <= 0)
            {
                item.Kind = UnreadKind.NewNumber;
                item.KindLabel = "شماره جدید";
                return;
            }
            if (item.State == 12)
            {
                item.Kind = UnreadKind.TimeMark;
                item.KindLabel = "تایم‌مارک";
                return;
            }
            if (item.State == 10 || OmPayloadParser.LooksLikeOmPayload(item.Pas))
            {
                item.Kind = UnreadKind.BarcodeOnly;
                item.KindLabel = "بارکد مخدوش";
                return;
            }
            string pas = item.Pas ?? "";
            if (pas.StartsWith("QUALITY:", StringComparison.OrdinalIgnoreCase) ||
                pas.StartsWith("FAIL:", StringComparison.OrdinalIgnoreCase) ||
                pas.StartsWith("ERR:", StringComparison.OrdinalIgnoreCase) ||
                item.State == 4)
            {
                item.Kind = UnreadKind.FailedRead;
                item.KindLabel = "نخوانده";
                return;
            }
            item.Kind = UnreadKind.FailedRead;
            item.KindLabel = "نخوانده";
        }

        /// <summary>
        /// بازیابی برگه نخوانده: شماره داوطلب + نمودار + آماده ارسال (state=1)
        /// </summary>
        public static bool PromoteUnreadToReady(int resultId, int azmonId, int dav, string pas, int vazp,
            int picId, string picAdr, int userId)
        {
            // Makes an unread sheet ready for upload. With no row (resultId 0 or below) it inserts
            // a new one through SaveResultInLocal in state 1 with batch 0, which also queues it
            // when dav is positive. Otherwise it rewrites the row's dav, pas, image and user, sets
            // state 1 and verified 0, and refreshes time_added; that row is queued later, when
            // GetPendingRecords picks it up. Returns whether a row was written; errors are logged
            // and give false.
            try
            {
                string timeAdded = DateTime.Now.ToString("o");
                if (resultId <= 0)
                    return SaveResultInLocal(azmonId, dav, pas, vazp, picId, 0, picAdr, userId, 1, 0);

                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(@"
                UPDATE result
                SET dav = @dav, pas = @pas, pic_adr = @picAdr, pic_id = @picId,
                    state = 1, verified = 0, time_added = @timeAdded, user_id = @userId
                WHERE result_id = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@dav", dav);
                    cmd.Parameters.AddWithValue("@pas", pas ?? "");
                    cmd.Parameters.AddWithValue("@picAdr", picAdr ?? "");
                    cmd.Parameters.AddWithValue("@picId", picId);
                    cmd.Parameters.AddWithValue("@timeAdded", timeAdded);
                    cmd.Parameters.AddWithValue("@userId", userId);
                    cmd.Parameters.AddWithValue("@id", resultId);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in PromoteUnreadToReady", ex);
                return false;
            }
        }

        /// <summary>
        /// Sets dav and returns the row to state 1 with verified 0, leaving retry_count as it was.
        /// True when the id matched.
        /// </summary>
        public static bool UpdateUnreadBarcode(int resultId, int dav)
        {
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(@"
                UPDATE result
                SET dav = @dav, state = 1, verified = 0
                WHERE result_id = @id", conn))
                {
                    cmd.Parameters.AddWithValue("@dav", dav);
                    cmd.Parameters.AddWithValue("@id", resultId);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in UpdateUnreadBarcode", ex);
                return false;
            }
        }

        /// <summary>
        /// One upload round with the same payload as SendPendingBatchOnceAsync, but with no sending
        /// mark and only the client's 10-minute timeout. No retry count is raised when the status
        /// fails or the reply has no results list, so those rows stay as they were. It returns true
        /// for an empty queue or when at least one result item succeeded.
        /// </summary>
        public static async Task<bool> SendPendingResultsOnceAsync(int azmonId)
        {
            try
            {
                var records = GetPendingRecords(azmonId, 20);
                if (records == null || records.Count == 0) return true;
                
                var content = new StringContent(
                    JsonSerializer.Serialize(records.Select(record => new
                    {
                        azmon_id = Convert.ToInt64(record["azmon_id"]),
                        dav = Convert.ToInt32(record["dav"]),
                        pas = record["pas"]?.ToString() ?? "",
                        vazp = Convert.ToInt32(record["vazp"]),
                        pic_id = Convert.ToInt64(record["pic_id"]),
                        userid = Convert.ToInt32(record["userid"]),
                        verified = Convert.ToInt32(record["verified"]),
                        time_added = record["time_added"]?.ToString() ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        pic_adr = record["pic_adr"]?.ToString() ?? ""
                    }).ToList()),
                    Encoding.UTF8,
                    "application/json"
                );
                
                string url = _baseUrl + "/api/insertResultBatch";
                var response = await _httpClient.PostAsync(url, content);
                var responseString = await response.Content.ReadAsStringAsync();
                
                _logger.Info($"SendPendingResultsOnceAsync: {response.StatusCode} - {responseString}");
                
                if (response.IsSuccessStatusCode)
                {
                    var serverResult = JsonSerializer.Deserialize<BatchSubmitResponse>(responseString,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (serverResult != null && serverResult.results != null)
                    {
                        await UpdateRecordsFromServerResponse(records, serverResult);
                        return serverResult.results.Any(r => r.success);
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Error in SendPendingResultsOnceAsync", ex);
                return false;
            }
        }
        /// <summary>
        /// Get detailed stats for dashboard
        /// </summary>
        public static Dictionary<string, int> GetDetailedScanStats(int azmonId)
        {
            // Like GetLiveDashboardStats but with a smaller key set: here upside_down counts state
            // 8 rows, and saved counts state 2 or 3. SUM over no rows gives NULL, which maps to 0,
            // and errors leave zeros.
            var stats = new Dictionary<string, int>
            {
                { "total", 0 }, { "successful", 0 }, { "upside_down", 0 }, 
                { "white_image", 0 }, { "saved", 0 }
            };
            
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(@"
                SELECT 
                    COUNT(*) as total,
                    SUM(CASE WHEN state >= 1 AND state NOT IN (4, 10, 12) AND dav > 0 THEN 1 ELSE 0 END) as successful,
                    SUM(CASE WHEN state = 8 THEN 1 ELSE 0 END) as upside_down,
                    SUM(CASE WHEN vazp = 3 AND (dav IS NULL OR dav = 0) THEN 1 ELSE 0 END) as white_image,
                    SUM(CASE WHEN state IN (2, 3) THEN 1 ELSE 0 END) as saved
                FROM result 
                WHERE azmon_id = @azmonId", conn))
                {
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            stats["total"] = reader["total"] != DBNull.Value ? Convert.ToInt32(reader["total"]) : 0;
                            stats["successful"] = reader["successful"] != DBNull.Value ? Convert.ToInt32(reader["successful"]) : 0;
                            stats["upside_down"] = reader["upside_down"] != DBNull.Value ? Convert.ToInt32(reader["upside_down"]) : 0;
                            stats["white_image"] = reader["white_image"] != DBNull.Value ? Convert.ToInt32(reader["white_image"]) : 0;
                            stats["saved"] = reader["saved"] != DBNull.Value ? Convert.ToInt32(reader["saved"]) : 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetDetailedScanStats", ex);
            }
            
            return stats;
        }

        /// <summary>
        /// Get DAV data (async version)
        /// </summary>
        public static async Task<Dictionary<string, object>?> GetDavDataAsync(int azmonId, string davText)
        {
            // Looks up one row for the azmon_id and dav on a plain connection, on a thread-pool
            // thread. Returns null for text that is not an integer, when no row matches, and after
            // a logged error. There is no ORDER BY, so which of several matching rows comes back
            // is not defined. pic_path is filled only when pic_id is not NULL.
            return await Task.Run(() => {
                var result = new Dictionary<string, object>();
                try
                {
                    if(!int.TryParse(davText, out int dav))
                        return null;
                        
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand(
                            "SELECT pic_id, pas, vazp, pic_adr FROM result WHERE azmon_id = @azmonId AND dav = @dav LIMIT 1", 
                            conn))
                        {
                            cmd.Parameters.AddWithValue("@azmonId", azmonId);
                            cmd.Parameters.AddWithValue("@dav", dav);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    result["pas"] = reader["pas"] != DBNull.Value ? reader["pas"].ToString() : "";
                                    result["vaz"] = reader["vazp"] != DBNull.Value ? reader["vazp"].ToString() : "0";
                                    string picIdStr = reader["pic_id"] != DBNull.Value ? reader["pic_id"].ToString() : "";
                                    if (!string.IsNullOrEmpty(picIdStr))
                                    {
                                        result["pic_path"] = reader["pic_adr"]?.ToString() ?? "";
                                    }
                                    else
                                    {
                                        result["pic_path"] = "";
                                    }
                                    return result;
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    _logger.Error("خطا در GetDavDataAsync برای داوطلب " + davText, ex);
                }
                return null;
            });
        }

        /// <summary>
        /// Verify a candidate (async version)
        /// </summary>
        public static async Task<bool> VerifyCandidateAsync(int azmonId, string davText, int vaz, int userId)
        {
            // Sets vazp and user_id on every row of the azmon_id with that dav, returning true
            // when at least one row changed. Text that is not an integer returns false without
            // touching the database.
            return await Task.Run(() => {
                try
                {
                    if(!int.TryParse(davText, out int dav))
                        return false;
                        
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand(
                            "UPDATE result SET vazp = @vaz, user_id = @userId WHERE azmon_id = @azmonId AND dav = @dav", 
                            conn))
                        {
                            cmd.Parameters.AddWithValue("@vaz", vaz);
                            cmd.Parameters.AddWithValue("@userId", userId);
                            cmd.Parameters.AddWithValue("@azmonId", azmonId);
                            cmd.Parameters.AddWithValue("@dav", dav);
                            return cmd.ExecuteNonQuery() > 0;
                        }
                    }
                }
                catch(Exception ex)
                {
                    _logger.Error("خطا در VerifyCandidateAsync برای داوطلب " + davText, ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Delete a result from server AND local DB using both azmon_id and dav
        /// </summary>
        public static async Task<DeleteResultResponse?> DeleteResultAsync(long azmonId, int dav, long? picId = null, int? userId = null, CancellationToken cancellationToken = default)
        {
            // Deletes on the server first, and deletes the matching local rows only after a
            // success reply; a failed or refused server delete leaves local data alone. Invalid
            // ids are rejected before any request, and the cancellation token reaches only the
            // POST. Every path returns a response object: cancellation, network errors and other
            // exceptions all become success = false with a message.
            string url = _baseUrl + "/api/deleteResult";
            
            try
            {
                if (azmonId <= 0)
                {
                    _logger.Warning($"DeleteResultAsync: invalid azmon_id={azmonId}");
                    return new DeleteResultResponse { success = false, message = "azmon_id معتبر نیست", azmon_id = azmonId, dav = dav };
                }
                
                if (dav <= 0)
                {
                    _logger.Warning($"DeleteResultAsync: invalid dav={dav}");
                    return new DeleteResultResponse { success = false, message = "dav معتبر نیست", azmon_id = azmonId, dav = dav };
                }
                
                var request = new DeleteResultRequest
                {
                    azmon_id = azmonId,
                    dav = dav,
                    pic_id = picId,
                    userid = userId
                };
                
                string json = JsonSerializer.Serialize(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                _logger.Info($"DeleteResult request: azmon={azmonId}, dav={dav}, pic_id={picId}, userid={userId}");
                
                HttpResponseMessage response = await _httpClient.PostAsync(url, content, cancellationToken);
                string responseJson = await response.Content.ReadAsStringAsync();
                
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error($"DeleteResultAsync failed: {response.StatusCode} - {responseJson}");
                    return new DeleteResultResponse 
                    { 
                        success = false, 
                        message = $"خطای سرور: {response.StatusCode}",
                        azmon_id = azmonId,
                        dav = dav,
                        pic_id = picId
                    };
                }
                
                var result = JsonSerializer.Deserialize<DeleteResultResponse>(responseJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                
                if (result != null && result.success)
                {
                    _logger.Info($"DeleteResult successful: azmon={azmonId}, dav={dav}, deleted={result.deletedCount}");
                    // DeleteLocalResult logs its own failures, and its return value does not
                    // change the response returned here.
                    DeleteLocalResult(azmonId, dav, picId);
                }
                else
                {
                    _logger.Warning($"DeleteResult unsuccessful: {result?.message}");
                }
                
                return result ?? new DeleteResultResponse
                {
                    success = false,
                    message = "پاسخ نامعتبر از سرور",
                    azmon_id = azmonId,
                    dav = dav
                };
            }
            catch (OperationCanceledException)
            {
                _logger.Info("DeleteResultAsync cancelled");
                return new DeleteResultResponse { success = false, message = "عملیات لغو شد" };
            }
            catch (HttpRequestException ex)
            {
                _logger.Error($"Network error in DeleteResultAsync: {ex.Message}", ex);
                return new DeleteResultResponse 
                { 
                    success = false, 
                    message = "خطای ارتباط با سرور",
                    azmon_id = azmonId,
                    dav = dav
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in DeleteResultAsync: {ex.Message}", ex);
                return new DeleteResultResponse 
                { 
                    success = false, 
                    message = $"خطا: {ex.Message}",
                    azmon_id = azmonId,
                    dav = dav
                };
            }
        }

        /// <summary>
        /// With a positive picId only the row for that picture is deleted; otherwise every row of
        /// that dav in the azmon_id goes. Example: dav 1005 with rows for pictures 40 and 41 loses
        /// one row for picId 41 and both rows for null. Returns true when at least one row was
        /// deleted.
        /// </summary>
        private static bool DeleteLocalResult(long azmonId, int dav, long? picId = null)
        {
            try
            {
                using (var conn = GetNewConnection())
                using (var cmd = new SQLiteCommand(conn))
                {
                    if (picId.HasValue && picId.Value > 0)
                    {
                        cmd.CommandText = @"DELETE FROM result 
                                    WHERE azmon_id = @azmonId AND dav = @dav AND pic_id = @picId";
                        cmd.Parameters.AddWithValue("@picId", picId.Value);
                    }
                    else
                    {
                        cmd.CommandText = @"DELETE FROM result 
                                    WHERE azmon_id = @azmonId AND dav = @dav";
                    }
                    cmd.Parameters.AddWithValue("@azmonId", azmonId);
                    cmd.Parameters.AddWithValue("@dav", dav);
                    
                    int deleted = cmd.ExecuteNonQuery();
                    if (deleted > 0)
                    {
                        _logger.Info($"Local result deleted: azmon={azmonId}, dav={dav}, pic_id={picId} ({deleted} rows)");
                    }
                    return deleted > 0;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error in DeleteLocalResult for azmon={azmonId}, dav={dav}", ex);
                return false;
            }
        }

        /// <summary>
        /// Delete a result from server AND local DB (overload without pic_id for backward compatibility)
        /// </summary>
        public static async Task<bool> DeleteResultAsync(long azmonId, int dav)
        {
            // Convenience overload without picture or user; a null response counts as false.
            var result = await DeleteResultAsync(azmonId, dav, null, null);
            return result?.success ?? false;
        }

        public static async Task<MissingDavsResult> GetMissingDavsAsync(long azmonId, int hozeId)
        {
            // Asks the server for the hoze's missing davs; non-positive ids return an error
            // without a request. The ok flag is read from ok or Ok, and counts as set when it is
            // true, a non-zero number, or "true"/"1". The list is read from missingDavs,
            // MissingDavs or missing_davs, and a list on its own also means success. Example:
            // {"ok":false,"missingDavs":[1,"2",{"dav":3}]} gives Ok with [1, 2, 3], while {"ok":0}
            // gives an error. Exceptions set Error and leave Ok false.
            var result = new MissingDavsResult();
            string url = _baseUrl + "/api/client/get-missing-data";

            try
            {
                if (azmonId <= 0 || hozeId <= 0)
                {
                    result.Error = "پارامتر نامعتبر";
                    _logger.Warning($"GetMissingDavsAsync: invalid params azmon={azmonId}, hoze={hozeId}");
                    return result;
                }

                var content = new StringContent(
                    JsonSerializer.Serialize(new { azmonId = azmonId, hozeId = hozeId }),
                    Encoding.UTF8,
                    "application/json"
                );

                HttpResponseMessage response = await _httpClient.PostAsync(url, content).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("ok", out var okProp) || root.TryGetProperty("Ok", out okProp))
                    {
                        // A number with a fraction makes GetInt32 throw; the catch then records
                        // the message with Ok still false.
                        result.Ok = okProp.ValueKind == JsonValueKind.True ||
                                    (okProp.ValueKind == JsonValueKind.Number && okProp.GetInt32() != 0) ||
                                    (okProp.ValueKind == JsonValueKind.String && (string.Equals(okProp.GetString(), "true", StringComparison.OrdinalIgnoreCase) || okProp.GetString() == "1"));
                    }

                    bool hasDavList = root.TryGetProperty("missingDavs", out var missingProp) ||
                                      root.TryGetProperty("MissingDavs", out missingProp) ||
                                      root.TryGetProperty("missing_davs", out missingProp);

                    // اگر فقط فهرست داوطلبان ارسال شود، وضعیت موفقیت ضمنی است.
                    if (!result.Ok && hasDavList)
                        result.Ok = true;

                    if (!result.Ok)
                    {
                        result.Error = "سرور Ok=false برگرداند";
                        _logger.Warning("GetMissingDavsAsync: server returned Ok=false");
                        return result;
                    }

                    // A list that is not an array, or ok:true with no list at all, leaves Davs
                    // empty while Ok stays true. GetFixAsync returns that as nothing missing.
                    if (hasDavList && missingProp.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in missingProp.EnumerateArray())
                        {
                            // Items that cannot be read are skipped without failing the whole
                            // list.
                            if (TryReadDav(item, out int dav))
                                result.Davs.Add(dav);
                        }
                    }

                    result.Ok = true;
                    _logger.Info($"GetMissingDavsAsync: {result.Davs.Count} missing davs for azmon={azmonId}, hoze={hozeId}");
                    return result;
                }
                else
                {
                    string error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    result.Error = response.StatusCode.ToString();
                    _logger.Error($"GetMissingDavsAsync failed: {response.StatusCode} - {error}");
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                _logger.Error("Error in GetMissingDavsAsync: " + ex.Message, ex);
            }

            return result;
        }

        // Keep sync version for backward compatibility
        public static List<int> GetMissingDavs(long azmonId, int hozeId)
        {
            // Blocking wrapper. A server answer with Ok is returned as is; Ok false or an
            // exception falls back to GetLocalFix, with azmonId narrowed to int.
            try
            {
                var result = GetMissingDavsAsync(azmonId, hozeId).GetAwaiter().GetResult();
                if (result != null && result.Ok)
                    return result.Davs ?? new List<int>();
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetMissingDavs (sync): " + ex.Message, ex);
            }
            return GetLocalFix((int)azmonId, hozeId);
        }

        public static async Task<ClientVersionInfo> CheckLatestVersionAsync()
        {
            // Probes the download site. When a setup file is found, it builds and remembers fresh
            // version info, with UpdateRequired set from AppVersion.AreEqual comparing the running
            // and found versions. When the probe finds nothing or fails, the last remembered check
            // is returned marked FromCache; with none remembered, an empty ClientVersionInfo is
            // returned.
            try
            {
                string? discovered = await DiscoverLatestSetupVersionAsync();
                if (!string.IsNullOrWhiteSpace(discovered))
                {
                    var info = new ClientVersionInfo
                    {
                        LatestVersion = discovered,
                        DownloadUrl = AppVersion.SetupDownloadUrl(discovered),
                        UpdateRequired = !AppVersion.AreEqual(AppVersion.Current, discovered)
                    };
                    AppVersion.Remember(info);
                    _logger.Info($"CheckLatestVersion: site={discovered}, client={AppVersion.Current}");
                    return info;
                }
                _logger.Warning("CheckLatestVersion: setup file not found on downloads");
            }
            catch (Exception ex)
            {
                _logger.Error("CheckLatestVersion error: " + ex.Message, ex);
            }
            if (AppVersion.LastCheck != null && !string.IsNullOrWhiteSpace(AppVersion.LastCheck.LatestVersion))
                return new ClientVersionInfo
                {
                    LatestVersion = AppVersion.LastCheck.LatestVersion,
                    DownloadUrl = AppVersion.LastCheck.DownloadUrl,
                    Message = AppVersion.LastCheck.Message,
                    UpdateRequired = AppVersion.LastCheck.UpdateRequired,
                    FromCache = true
                };
            return new ClientVersionInfo();
        }

        /// <summary>
        /// با HEAD / Range چند نسخه را داوطلب می‌کند تا آخرین فایل دانلود پیدا شود.
        /// اول در شاخه فعلی پچ‌های بالاتر (مثلاً 1.0.10 بعد 1.0.9) و بعد شاخه‌های جدیدتر.
        /// </summary>
        private static async Task<string?> DiscoverLatestSetupVersionAsync()
        {
            // Search order: patches of the running major.minor from its own build upward, then, in
            // parallel, the x.0 of each of the next eight minors and x.0.0 of the next two majors.
            // Each one that exists is followed by a walk over its patches. Example: running 1.2.3
            // probes 1.2.3 onward, then 1.3.0 to 1.10.0, 2.0.0 and 3.0.0; if 1.4.0 exists it walks
            // 1.4.0, 1.4.1 and so on. A version string that does not parse falls back to a fixed
            // version.
            if (!Version.TryParse(AppVersion.PadVersion(AppVersion.Normalize(AppVersion.Current)), out var cur))
                cur = new Version(1, 0, 6, 0);
            // Version.Build is -1 when the parsed text had only major and minor, and the walk then
            // starts at patch 0.
            int maj = cur.Major, min = cur.Minor, startPatch = cur.Build < 0 ? 0 : cur.Build;
            Version? best = null;

            best = await WalkPatchesAsync(maj, min, startPatch, best);

            var tasks = new List<Task<(string seed, bool exists)>>();
            for (int mi = min + 1; mi <= min + 8; mi++)
            {
                string seed = $"{maj}.{mi}.0";
                // seed is declared inside the loop body, so each lambda captures its own value.
                tasks.Add(Task.Run(async () => (seed: seed, exists: await SetupFileExistsAsync(seed))));
            }
            for (int mj = maj + 1; mj <= maj + 2; mj++)
            {
                string seed = $"{mj}.0.0";
                tasks.Add(Task.Run(async () => (seed: seed, exists: await SetupFileExistsAsync(seed))));
            }

            // Task.WhenAll keeps the order in which the tasks were added, so seeds are handled
            // from lowest to highest, and each patch walk starts after best already holds its
            // seed.
            foreach (var t in await Task.WhenAll(tasks))
            {
                if (!t.exists) continue;
                best = MaxVersion(best, t.seed);
                var parts = t.seed.Split('.');
                int smaj = int.Parse(parts[0]), smin = int.Parse(parts[1]);
                best = await WalkPatchesAsync(smaj, smin, 0, best);
            }

            return best == null ? null : AppVersion.FormatSetup(best);
        }

        /// <summary>
        /// Probes maj.min.startBuild through startBuild+20 in order. Gaps are skipped until some
        /// version of this major.minor has been found; after that, the first absent one ends the
        /// walk. Example: maj 1, min 2, start 3 and best null, with 3 and 4 present and 5 absent,
        /// stops at 5 and returns 1.2.4. When best is already maj.min.0, found starts true, so with
        /// 0 present and 1 absent the walk stops at 1.
        /// </summary>
        private static async Task<Version?> WalkPatchesAsync(int maj, int min, int startBuild, Version? best)
        {
            bool found = best != null && best.Major == maj && best.Minor == min;
            for (int p = startBuild; p <= startBuild + 20; p++)
            {
                string v = $"{maj}.{min}.{p}";
                if (await SetupFileExistsAsync(v))
                {
                    found = true;
                    best = MaxVersion(best, v);
                }
                else if (found)
                    break;
            }
            return best;
        }

        /// <summary>
        /// Keeps the higher of current and candidate. A candidate that does not parse leaves
        /// current unchanged, and a null current takes the candidate.
        /// </summary>
        private static Version? MaxVersion(Version? current, string candidate)
        {
            if (!Version.TryParse(AppVersion.PadVersion(candidate), out var v))
                return current;
            if (current == null || v > current)
                return v;
            return current;
        }

        /// <summary>
        /// Checks that a setup URL exists. A successful HEAD is enough. 405 or 501 means the server
        /// refused HEAD, and a GET for byte 0 alone then decides, accepting 206 or any success
        /// status. Any other HEAD status means the file is absent, and exceptions log a warning and
        /// also mean absent. ResponseHeadersRead returns as soon as the headers arrive. Example:
        /// HEAD 404 gives false at once; HEAD 405 followed by GET 206 gives true.
        /// </summary>
        private static async Task<bool> SetupFileExistsAsync(string version)
        {
            string url = AppVersion.SetupDownloadUrl(version);
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Head, url))
                using (var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (resp.IsSuccessStatusCode) return true;
                    if (resp.StatusCode != HttpStatusCode.MethodNotAllowed
                        && resp.StatusCode != HttpStatusCode.NotImplemented)
                        return false;
                }
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
                    using (var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                        return resp.StatusCode == HttpStatusCode.PartialContent || resp.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Setup HEAD failed for {version}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Accepts a number that fits Int32, a numeric string, or an object with a dav or Dav
        /// field, which it reads by calling itself on that field. Example: 5, "5" and {"dav":"5"}
        /// give 5, while 1.5, "x", true and [5] give false with dav 0.
        /// </summary>
        private static bool TryReadDav(JsonElement item, out int dav)
        {
            dav = 0;
            if (item.ValueKind == JsonValueKind.Number)
                return item.TryGetInt32(out dav);
            if (item.ValueKind == JsonValueKind.String)
                return int.TryParse(item.GetString(), out dav);
            if (item.ValueKind == JsonValueKind.Object
                && (item.TryGetProperty("dav", out var p) || item.TryGetProperty("Dav", out p)))
            {
                return TryReadDav(p, out dav);
            }
            return false;
        }
    }
}
