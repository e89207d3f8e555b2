using System.IO;

namespace MivoBex.Classes
{
    /// <summary>
    /// ورود ذخیره‌شده برای ورود خودکار. رمز خام نگه داشته می‌شود چون LoginUserAsync خودش آن را هش می‌کند.
    /// </summary>
    public static class SessionStore
    {
        private static string FilePath => Path.Combine(Services.PathManager.GetAppDir(), "DB", "session.dat");

        public static void Save(string username, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, new[] { username, password });
        }

        public static bool TryGet(out string username, out string password)
        {
            username = password = null;
            if (!File.Exists(FilePath)) return false;
            string[] lines = File.ReadAllLines(FilePath);
            if (lines.Length < 2 || string.IsNullOrEmpty(lines[0])) return false;
            username = lines[0];
            password = lines[1];
            return true;
        }

        public static void Clear()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }
}
