using System.IO;

namespace MivoBex.Classes
{
    /// <summary>وضعیت رابط کاربری که بین اجراها می‌ماند (آخرین نسخه‌ای که «تازه‌ها»ی آن نمایش داده شد).</summary>
    public static class UiStateStore
    {
        private static string FilePath => Path.Combine(Services.PathManager.GetAppDir(), "DB", "whatsnew.txt");

        /// <summary>
        /// Null when the file is missing. Otherwise the text is trimmed on read.
        /// </summary>
        public static string LastShownWhatsNewVersion => File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null;

        public static void RememberWhatsNew(string version)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // A null version is written as empty text, so the file exists afterwards.
            File.WriteAllText(FilePath, version ?? "");
        }
    }
}
