/*
 * Keeps one saved login in DB/session.dat under the app folder. Line one holds the username; line
 * two holds the password, encrypted with DPAPI for the current Windows user and then
 * Base64-encoded. TryGet reverses these steps, and Clear deletes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MivoBex.Classes
{
    /// <summary>
    /// ورود ذخیره‌شده برای ورود خودکار. رمز خام (که LoginUserAsync خودش هش می‌کند) با DPAPI برای کاربر جاری رمز می‌شود.
    /// </summary>
    public static class SessionStore
    {
        private static string FilePath => Path.Combine(Services.PathManager.GetAppDir(), "DB", "session.dat");

        public static void Save(string username, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, new[] { username, Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)) });
        }

        public static bool TryGet(out string username, out string password)
        {
            username = password = null;
            if (!File.Exists(FilePath)) return false;
            string[] lines = File.ReadAllLines(FilePath);
            // A file with fewer than two lines or an empty first line counts as no saved session.
            if (lines.Length < 2 || string.IsNullOrEmpty(lines[0])) return false;
            username = lines[0];
            // Base64 or decryption errors, e.g. a file written by another Windows user, are not
            // caught here and reach the caller.
            password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(lines[1]), null, DataProtectionScope.CurrentUser));
            return true;
        }

        public static void Clear()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }
}
