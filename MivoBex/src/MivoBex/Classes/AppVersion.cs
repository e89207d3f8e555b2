/*
 * Takes the running version from the first ReleaseNotes entry and compares versions, tolerating a
 * leading "v" and fewer than four parts. It builds setup download URLs from the
 * SetupDownloadBaseUrl app setting and decides from a login response whether an update is needed.
 * Remember keeps the latest result in LastCheck.
 */
using System.Configuration;

namespace MivoBex.Classes
{
    /// <summary>نسخه برنامه، مقایسه نسخه‌ها و آدرس فایل نصب روی سایت.</summary>
    public static class AppVersion
    {
        public static string Current => ReleaseNotes.All[0].Version;

        public static string UserAgent => "MivoBex/" + Current;

        /// <summary>محل فایل‌های نصب روی سایت (App.config: SetupDownloadBaseUrl).</summary>
        private static string _setupBaseUrl = (ConfigurationManager.AppSettings["SetupDownloadBaseUrl"] ?? "").TrimEnd('/');

        /// <summary>آخرین نسخه سایت که از ورود یا بررسی نسخه به دست آمد.</summary>
        public static ClientVersionInfo? LastCheck { get; private set; }

        public static string Normalize(string version) => (version ?? "").Trim().TrimStart('v', 'V');

        /// <summary>نسخه را چهار بخشی می‌کند تا Version.TryParse آن را بپذیرد (1.0.15 → 1.0.15.0).</summary>
        public static string PadVersion(string version)
        {
            var parts = Normalize(version).Split('.').ToList();
            while (parts.Count < 4) parts.Add("0");
            return string.Join(".", parts);
        }

        public static bool AreEqual(string a, string b)
        {
            if (Version.TryParse(PadVersion(a), out var va) && Version.TryParse(PadVersion(b), out var vb))
                return va == vb;
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        public static string FormatSetup(Version version) => $"{version.Major}.{version.Minor}.{version.Build}";

        public static string SetupDownloadUrl(string version)
        {
            // A blank version yields an empty string rather than a URL.
            if (string.IsNullOrWhiteSpace(version)) return "";
            return $"{_setupBaseUrl}/MivoBexSetup-{Normalize(version)}.exe";
        }

        public static ClientVersionInfo FromLogin(LoginResponse login, string rawJson) => new ClientVersionInfo
        {
            LatestVersion = login.latestVersion ?? login.softwareVersion ?? login.appVersion ?? login.version,
            DownloadUrl = login.downloadUrl,
            Message = login.message,
            UpdateRequired = login.updateRequired
        };

        public static void Remember(ClientVersionInfo info) => LastCheck = info;

        public static bool IsUpdateNeeded(ClientVersionInfo info) =>
            info.UpdateRequired ?? !AreEqual(Current, info.LatestVersion);
    }
}
