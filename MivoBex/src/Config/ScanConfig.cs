namespace Config
{
    /// <summary>تنظیمات اسکن TWAIN که در فایل JSON کنار برنامه نگه داشته می‌شود.</summary>
    public class ScanConfig
    {
        public string ScannerName { get; set; } = "";
        public int Resolution { get; set; } = 200;
        /// <summary>
        /// Matched trimmed and case-insensitive in ConfigureColorMode. Any value it does not
        /// recognise scans as RGB color.
        /// </summary>
        public string ColorMode { get; set; } = "Gray";
        public string OutputPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SCAN");
        public bool UseADF { get; set; } = true;
        public bool Duplex { get; set; }
        public bool DocumentScanMode { get; set; }
        /// <summary>1 = فقط یک برگ؛ 0 = تا خالی شدن سینی</summary>
        public int PageCount { get; set; }
        /// <summary>
        /// MaxPages becomes the transfer count only when PageCount is 0 or negative.
        /// </summary>
        public int MaxPages { get; set; }
        /// <summary>الگوی نام فایل: {Date} {Time} {Counter} {Page} {Scanner} {Resolution}</summary>
        public string FileNameRule { get; set; } = "{Date}_{Time}_{Counter}";
        /// <summary>
        /// Values below 1 are treated as 1.
        /// </summary>
        public int CounterPadding { get; set; } = 4;
        public int BrightnessBoost { get; set; }
        public float ContrastBoost { get; set; } = 1f;
        /// <summary>
        /// Zero or negative saves at quality 95.
        /// </summary>
        public int JpegQuality { get; set; } = 95;
        public float SharpenAmount { get; set; } = 0.2f;
    }
}
