/*
 * Loads and saves ScanConfig as indented JSON in scanconfig.json beside the executable. One static
 * lock covers both calls, so a read never interleaves with a write from another thread.
 */
using System.Text.Json;

namespace Config
{
    /// <summary>خواندن و ذخیره ScanConfig در scanconfig.json (از رشته پس‌زمینه بررسی اسکنر هم صدا زده می‌شود).</summary>
    public static class ConfigService
    {
        private static readonly object _lock = new object();
        private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scanconfig.json");

        public static ScanConfig Load()
        {
            lock (_lock)
            {
                try
                {
                    // A missing file, a JSON literal null, or any read or parse error all end in a
                    // fresh default ScanConfig; errors are logged first.
                    if (File.Exists(FilePath))
                        return JsonSerializer.Deserialize<ScanConfig>(File.ReadAllText(FilePath)) ?? new ScanConfig();
                }
                catch (Exception ex)
                {
                    MivoBex.Classes.LoggerHelper.GetLogger("Config").Error("scanconfig.json خوانده نشد", ex);
                }
                return new ScanConfig();
            }
        }

        public static void Save(ScanConfig config)
        {
            lock (_lock)
            {
                // Save has no catch, so write and serialization exceptions reach the caller.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}
