/*
 * Holds the shared look of the interface: a design-time check, fixed colours and fonts, and icon
 * glyphs rendered into cached bitmaps. UiGlyphs picks an icon font on first use. It draws each
 * glyph, size and colour combination once and hands out the same Image afterwards. StyleNavButton
 * packs a button's earlier Tag, glyph and icon colour into an object array. GlyphOf, ColorOf and
 * PageTagOf unpack that array, with defaults for buttons that were never styled.
 */
using MivoBex.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MivoBex.Utilities
{
    /// <summary>
    /// Reports whether the code is running inside the designer.
    /// </summary>
    public static class DesignerGuard
    {
        /// <summary>
        /// LicenseManager reports Designtime only while a designer is creating components; at run
        /// time this is false.
        /// </summary>
        public static bool IsDesignTime =>
            LicenseManager.UsageMode == LicenseUsageMode.Designtime;
    }

    /// <summary>
    /// Theme Manager برای مدیریت رنگ‌ها و استایل‌های برنامه
    /// </summary>
    public static class ThemeManager
    {
        // ==================== رنگ‌های اصلی ====================
        public static Color BackgroundColor = Color.FromArgb(245, 247, 250);
        public static Color CardColor       = Color.White;
        public static Color SidebarColor    = Color.FromArgb(235, 240, 245);
        public static Color SidebarButtonColor = Color.FromArgb(247, 249, 252);
        public static Color SidebarHoverColor  = Color.FromArgb(220, 228, 238);
        public static Color PrimaryColor    = Color.FromArgb(41, 128, 185);
        public static Color AccentColor     = Color.FromArgb(52, 152, 219);
        public static Color SecondaryColor  = Color.FromArgb(127, 140, 141);
        public static Color SuccessColor    = Color.FromArgb(46, 204, 113);
        public static Color WarningColor    = Color.FromArgb(241, 196, 15);
        public static Color DangerColor     = Color.FromArgb(231, 76, 60);
        public static Color TextColor           = Color.FromArgb(44, 62, 80);
        public static Color SecondaryTextColor  = Color.FromArgb(108, 117, 125);

        // ==================== فونت‌ها ====================
        public static Font TitleFont    = new Font("Segoe UI", 13, FontStyle.Bold);
        /// <summary>
        /// These fonts are created once and shared through static fields, so disposing one affects
        /// every later reader.
        /// </summary>
        public static Font SubTitleFont = new Font("Segoe UI", 10, FontStyle.Bold);
        public static Font BodyFont     = new Font("Segoe UI", 8.5f);
        public static Font NavFont      = new Font("Segoe UI", 9.5f);
    }

    /// <summary>
    /// آیکون‌های رسماً یکدست ویندوز: Segoe MDL2 / Fluent Icons (مثل Explorer / Settings).
    /// هر آیکون با یک کد یونیکد به‌صورت تصویر کشیده و cache می‌شود.
    /// </summary>
    public static class UiGlyphs
    {
        // ── کاتالوگ کد آیکون‌ها (Segoe MDL2 Assets) ──
        public const string Scan       = "\uE8FE";
        public const string Document   = "\uE8A5";
        public const string Completed  = "\uEC61";
        public const string Contact    = "\uE77B";
        public const string Settings   = "\uE713";
        public const string Chart      = "\uE9D2";
        public const string Leave      = "\uE7E8";
        public const string Home       = "\uE80F";
        public const string Folder     = "\uE8B7";
        public const string Repair     = "\uE90F";
        public const string Unread     = "\uE7BA";
        public const string Play       = "\uE768";
        public const string Stop       = "\uE71A";
        public const string Refresh    = "\uE72C";
        public const string Download   = "\uE896";
        public const string Update     = "\uE777";

        /// <summary>
        /// Null until IconFont is first read, then reused for the rest of the process.
        /// </summary>
        private static Font _iconFont;
        /// <summary>فونت آیکون: Segoe MDL2 Assets روی Windows 10/11؛ Fluent Icons روی Windows 11 جدید.</summary>
        public static Font IconFont
        {
            get
            {
                if (_iconFont != null) return _iconFont;
                try
                {
                    _iconFont = new Font("Segoe MDL2 Assets", 13f);
                    // GDI+ substitutes another family when the requested one is missing, so a
                    // mismatched Name triggers the Segoe Fluent Icons attempt.
                    if (_iconFont.Name != "Segoe MDL2 Assets")
                    {
                        _iconFont.Dispose();
                        _iconFont = new Font("Segoe Fluent Icons", 13f);
                    }
                }
                catch
                {
                    // Reached only when constructing a font throws; this fallback's Name is not
                    // checked.
                    _iconFont = new Font("Segoe UI Symbol", 13f);
                }
                return _iconFont;
            }
        }

        /// <summary>
        /// Entries are never removed, and every caller receives the same Bitmap instance, so
        /// disposing one breaks later lookups of that key.
        /// </summary>
        private static readonly Dictionary<string, Image> Cache = new Dictionary<string, Image>();

        /// <summary>رندر یک آیکون رسمی به‌صورت تصویر (با cache). رنگ را می‌توان با پارامتر داد.</summary>
        public static Image Get(string glyph, int size, Color color)
        {
            // For example, size 24 in white (ARGB -1) gives the glyph followed by "|24|-1".
            string key = glyph + "|" + size + "|" + color.ToArgb();
            if (Cache.TryGetValue(key, out var cached)) return cached;
            // The font size is 72% of the side with a floor of 10: size 32 gives 23.04, while size
            // 12 gives 10 rather than 8.64.
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(IconFont.FontFamily, Math.Max(10, size * 0.72f)))
            {
                // New bitmaps are 32bpp ARGB, so clearing to Transparent keeps everything outside
                // the glyph see-through.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (var b = new SolidBrush(color))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(glyph, font, b, new RectangleF(0, 0, size, size), sf);
            }
            Cache[key] = bmp;
            return bmp;
        }

        /// <summary>
        /// یک دکمهٔ منو را تنظیم می‌کند: متن راست‌چین، فونت درشت و ذخیرهٔ آیکون و رنگ آن.
        /// </summary>
        public static void StyleNavButton(Button btn, string glyph, string text, Color iconColor)
        {
            if (btn == null) return;
            btn.Text = text;
            // No image is set here; glyph and colour are kept only as data in Tag for GlyphOf and
            // ColorOf.
            btn.Image = null;
            btn.ImageAlign = ContentAlignment.MiddleRight;
            btn.TextAlign = ContentAlignment.MiddleRight;
            btn.TextImageRelation = TextImageRelation.Overlay;
            btn.Padding = new Padding(8, 0, 12, 0);
            btn.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            // Tag قبلی، glyph و رنگ در Tag ذخیره می‌شوند.
            btn.Tag = new object[] { btn.Tag, glyph, iconColor.ToArgb() };
        }

        public static string GlyphOf(Button btn)
        {
            // A button whose Tag is not an object array, or is too short, falls back to the
            // Document glyph.
            if (btn?.Tag is object[] arr && arr.Length > 1) return arr[1] as string;
            return Document;
        }

        public static Color ColorOf(Button btn)
        {
            // The colour is stored as the int from ToArgb; anything else at index 2 yields
            // PrimaryColor.
            if (btn?.Tag is object[] arr && arr.Length > 2 && arr[2] is int argb)
                return Color.FromArgb(argb);
            return ThemeManager.PrimaryColor;
        }

        public static object PageTagOf(Button btn)
        {
            // Styling a button twice nests arrays: the second call stores the first array as
            // element 0, so this returns that array, not the original Tag.
            if (btn?.Tag is object[] arr && arr.Length > 0) return arr[0];
            return btn?.Tag;
        }
    }
}
