namespace Config
{
    /// <summary>شناخت خانواده اسکنرها و جدا کردن منابع فیزیکی از منابع مجازی TWAIN.</summary>
    public static class ScannerCatalog
    {
        /// <summary>
        /// These are case-insensitive substring matches. Any name that merely contains one of them,
        /// such as "PDF", is treated as virtual and dropped.
        /// </summary>
        private static readonly string[] VirtualMarkers = { "WIA", "Software Scanner", "Virtual", "PDF", "FreeImage", "Sample" };

        public static List<string> PhysicalOnly(List<string> names) =>
            names.Where(n => !string.IsNullOrWhiteSpace(n)
                             && !VirtualMarkers.Any(m => n.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))
                 .ToList();

        /// <summary>اول اسکنر ترجیحی، بعد بقیه؛ اولین منبعی که probe آن را در دسترس بداند.</summary>
        public static string FindConnected(List<string> physicalNames, string preferredName, Func<string, bool> probe)
        {
            // Ordering by a bool puts the preferred name first. The stable sort keeps the other
            // names in their given order. A null preferred name matches nothing.
            var ordered = physicalNames.OrderByDescending(n => string.Equals(n, preferredName, StringComparison.OrdinalIgnoreCase));
            // probe runs lazily in that order and stops at the first true. The result is null for
            // an empty list or when no source passes.
            return ordered.FirstOrDefault(probe);
        }

        public static bool IsKodak(string scannerName) => Has(scannerName, "Kodak") || Has(scannerName, "Alaris");

        private static bool IsAvision(string scannerName) => Has(scannerName, "Avision");

        /// <summary>پروفایل خانواده اسکنر را روی همان config اعمال می‌کند.</summary>
        public static ScanConfig ApplyProfile(ScanConfig config, string scannerName)
        {
            // This overwrites the flag both ways, so any non-Avision name clears a
            // DocumentScanMode set earlier.
            config.DocumentScanMode = IsAvision(scannerName);
            return config;
        }

        public static string DescribeFamily(string scannerName) =>
            IsKodak(scannerName) ? "Kodak" : IsAvision(scannerName) ? "Avision (Document)" : "عمومی";

        /// <summary>
        /// A null name never matches, so it falls into the generic family.
        /// </summary>
        private static bool Has(string name, string part) =>
            name != null && name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
