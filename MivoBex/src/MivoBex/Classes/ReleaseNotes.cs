namespace MivoBex.Classes;

/// <summary>یک ورژن از یادداشت‌های انتشار نسخه جاری برنامه.</summary>
public sealed class ReleaseNote
{
    /// <summary>عدد ورژن.</summary>
    public string Version { get; set; }

    /// <summary>ورژن قبلی مبنای این ورژن (یا خالی برای اولین نسخه).</summary>
    public string PreviousVersion { get; set; }

    /// <summary>لیست تغییرات این ورژن.</summary>
    public string[] Items { get; set; }
}

/// <summary>
/// Changelog نسخه جاری برنامه از ورژن فعلی به عقب.
/// فرمت هر ورژن: Version, PreviousVersion, Items بند.
/// هر بار از همین فرمت استفاده کنید تا فهرست ورژن ثابت بماند.
/// وقتی کاربر بعد از نصب هر نسخه، بند با Version &gt; LastShownVersion و تا نسخه فعلی را می‌بیند.
/// </summary>
public static class ReleaseNotes
{
    /// <summary>
    /// Entries are ordered newest first, and Since returns matches in this same order. Each entry's
    /// PreviousVersion should name the Version of the entry below it.
    /// </summary>
    public static readonly ReleaseNote[] All =
    [
        new ReleaseNote
        {
            Version = "1.0.15",
            PreviousVersion = "1.0.13",
            Items =
            [
                "رفع باگ: بعضی پاسخنامه‌های سالم با داوطلب صفر/بدون وضعیت ذخیره می‌شدند — استخراج بارکد اصلاح شد.",
                "هر برگه تکلیف مشخص دارد: موفق / نخوانده / بارکد مخدوش / سفید / کج / خط هد / نامعتبر.",
                "صف ارسال هم‌زمان پایدارتر + لیست لحظه‌ای کنار پاسخنامه (ماند ۱۰ ثانیه).",
                "منوی کناری بدون آیکون و با فونت بولد.",
                "دکمه تنظیمات اسکنر: UI خود درایور TWAIN (نه FImage).",
                "بازیابی خودکار دیتابیس خراب؛ نصب بدون اجبار ادمین.",
            ]
        },
        new ReleaseNote
        {
            Version = "1.0.13",
            PreviousVersion = "1.0.12",
            Items =
            [
                "خواندن بارکد هوشمندتر شد: چند سطح روشنایی، کنتراست و تصویر باینری امتحان می‌شود و آخرین تنظیم موفق برای برگه‌های بعدی به‌خاطر سپرده می‌شود تا قرائت سریع‌تر باشد.",
                "اگر اسکنر وصل نباشد و فقط از پوشه بخوانید، برگه‌های کج/خط‌دار فقط آلارم می‌گیرند و صف قرائت ادامه پیدا می‌کند.",
                "آمار لحظه‌ای قرائت حتی برای «قرائت آزاد» درست نمایش داده می‌شود.",
                "بچ بدون رکورد دیگر ذخیره/نمایش نمی‌شود.",
                "ورود یک‌بار انجام می‌شود و تا وقتی از داخل برنامه «خروج» نزنید، دوباره رمز نمی‌خواهد.",
                "دکتر نرم‌افزار در بخش تست اسکنر: بررسی اینترنت، سرور، TWAIN، اسکنر و دیتابیس.",
                "بعد از نصب هر نسخه جدید، همین فهرست تازه‌ها یک‌بار نمایش داده می‌شود."
            ]
        },
        new ReleaseNote
        {
            Version = "1.0.12",
            PreviousVersion = "1.0.11",
            Items =
            [
                "خواندن بارکد مقاوم‌تر شد: چند سطح روشنایی، کنتراست و تصویر باینری امتحان می‌شود.",
                "در تست اسکنر دکمه «تنظیمات خود اسکنر» برای باز کردن نرم‌افزار سازنده اضافه شد.",
                "عیب‌یابی اسکنرهایی که درایور دارند ولی در برنامه دیده نمی‌شوند ساده‌تر شد."
            ]
        },
        new ReleaseNote
        {
            Version = "1.0.11",
            PreviousVersion = "1.0.10",
            Items =
            [
                "پاسخنامه بدون بارکد (بارکد سفید) فقط در «داوطلب‌دهی خالی» می‌آید و دیگر در نخوانده ثبت نمی‌شود.",
                "بارکد مخدوش با بارکد سفید فرق دارد و فقط در «پاسخنامه نخوانده» دیده می‌شود.",
                "بعد از نصب هر نسخه جدید، فهرست رفع اشکال‌ها نسبت به نسخه قبل نمایش داده می‌شود."
            ]
        }
    ];

    /// <summary>ورژن‌ها و عنوان‌های نسخه‌های جدیدتر از آخرین نسخه‌ای را می‌دهد که نشان داده شده.</summary>
    public static System.Collections.Generic.List<ReleaseNote> Since(string lastShownVersion)
    {
        var list = new System.Collections.Generic.List<ReleaseNote>();
        string last = AppVersion.Normalize(lastShownVersion);
        foreach (var n in All)
        {
            // A note whose version equals the last shown version is skipped, because the user has
            // already seen it.
            if (!string.IsNullOrEmpty(last) && AppVersion.AreEqual(n.Version, last))
                continue;
            if (IsNewerThan(n.Version, last))
                list.Add(n);
        }
        return list;
    }

    private static bool IsNewerThan(string version, string lastShown)
    {
        // When no version has been shown before, only the note for AppVersion.Current is returned,
        // not the whole history.
        if (string.IsNullOrEmpty(lastShown))
            return AppVersion.AreEqual(version, AppVersion.Current);

        // The versions are compared as System.Version so that the parts are compared as numbers.
        // For example, 1.0.13 is newer than 1.0.9, even though a string comparison would put 1.0.9
        // after it.
        if (System.Version.TryParse(AppVersion.PadVersion(version), out var v)
            && System.Version.TryParse(AppVersion.PadVersion(lastShown), out var l))
            return v > l;

        // If either version fails to parse, any version that differs from lastShown counts as
        // newer. An unparseable note is therefore shown rather than dropped.
        return !AppVersion.AreEqual(version, lastShown);
    }
}
