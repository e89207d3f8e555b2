/*
 * Encrypts and decrypts the .om payload, the text dav + '$' + answers, encrypted with AES-CBC and
 * PKCS7 padding under the static key and IV below and carried as base64. BuildPas and Encrypt
 * produce it. TryParse recovers it through Decrypt and TryDecryptParse, splitting at the first '$'
 * and accepting only a positive integer dav. When the trimmed text fails, TryParse retries once
 * after dropping a leading '0' or '1'. TryGetAnswers and TryExtractDav wrap TryParse, and
 * LooksLikeOmPayload falls back to a base64 shape check when decryption fails.
 */
using System.Security.Cryptography;
using System.Text;

namespace MivoBex.Classes;

/// <summary>
/// رمزگشای پاسخ‌های فایل .om: داوطلب + '$' + پاسخ‌ها، سپس AES.
/// نسخه سنتی ممکن است با یک نویسه اضافه در ابتدا باشد؛ هر دو نوع پشتیبانی می‌شوند.
/// </summary>
public static class OmPayloadParser
{
    /// <summary>
    /// 32 bytes, so Aes runs with a 256-bit key; Encrypt and Decrypt share it, and changing it
    /// makes existing payloads unreadable.
    /// </summary>
    private static readonly byte[] AesKey =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    ];

    /// <summary>
    /// 16 bytes, the AES block size, used by both directions.
    /// </summary>
    private static readonly byte[] AesIv =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    ];

    public static string Encrypt(string plainText)
    {
        // Empty input and any encryption failure both return "", so callers cannot tell the two
        // apart.
        if (string.IsNullOrEmpty(plainText))
            return "";

        try
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            using Aes aes = Aes.Create();
            aes.Key = AesKey;
            aes.IV = AesIv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using ICryptoTransform enc = aes.CreateEncryptor();
            return Convert.ToBase64String(enc.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// For dav 1234 and answers "ABC" this encrypts "1234$ABC"; with the default answers it
    /// encrypts "1234$".
    /// </summary>
    public static string BuildPas(int dav, string answers = "")
        => Encrypt($"{dav}${answers}");

    /// <summary>پاسخ‌های رمزگشایی شده پس از داوطلب را برمی‌گرداند</summary>
    public static bool TryGetAnswers(string? encryptedPas, out string answers)
    {
        answers = "";
        // A payload such as "1234$" parses but has empty answers, so this returns false.
        return TryParse(encryptedPas, out _, out answers) && !string.IsNullOrEmpty(answers);
    }

    /// <summary>داوطلب را از پاس استخراج می‌کند (قبل از تلاش برای بارکد)</summary>
    public static bool TryExtractDav(string? encryptedPas, out int dav)
    {
        dav = 0;
        // TryParse resets dav, so it is 0 whenever false is returned.
        return TryParse(encryptedPas, out dav, out _);
    }

    /// <summary>
    /// پاس کامل .om (base64) را گزارش می‌کند، حتی اگر رمزگشایی/داوطلب مرزی باشد.
    /// </summary>
    public static bool LooksLikeOmPayload(string? encryptedPas)
    {
        if (string.IsNullOrWhiteSpace(encryptedPas))
            return false;

        if (TryParse(encryptedPas, out _, out _))
            return true;

        string s = encryptedPas.Trim();
        // The leading character is dropped only when no '$' is present, because '$' is not in the
        // base64 alphabet.
        if (s.Length > 1 && (s[0] == '0' || s[0] == '1'))
        {
            if (s.IndexOf('$') < 0)
                s = s[1..];
        }

        // A 12-character valid base64 string passes this check but still returns false below; 16
        // or more characters returns true.
        if (s.Length < 12)
            return false;

        try
        {
            // Throws FormatException on invalid base64, which the catch turns into false.
            Convert.FromBase64String(s);
            return s.Length >= 16;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryParse(
        string? encryptedPas,
        out int dav,
        out string answers)
    {
        dav = 0;
        answers = "";

        if (string.IsNullOrWhiteSpace(encryptedPas))
            return false;

        string s = encryptedPas.Trim();
        // The trimmed text is tried as-is first, so the retry only runs after a full failure.
        if (TryDecryptParse(s, out dav, out answers))
            return true;

        // نسخه قدیمی ممکن است یک نویسه اضافه در ابتدا داشته باشد
        if (s.Length > 2 && (s[0] == '0' || s[0] == '1'))
        {
            // Retried only when the stripped text has no '$' and so can still be base64.
            string stripped = s[1..];
            if (stripped.IndexOf('$') < 0 &&
                TryDecryptParse(stripped, out dav, out answers))
                return true;
        }

        return false;
    }

    private static bool TryDecryptParse(string payload, out int dav, out string answers)
    {
        dav = 0;
        answers = "";

        if (string.IsNullOrWhiteSpace(payload))
            return false;

        string decrypted = Decrypt(payload);
        if (string.IsNullOrEmpty(decrypted))
            return false;

        // Splits at the first '$' only, so answers may contain further '$'; without any '$' the
        // whole text is dav and answers is empty.
        int idx = decrypted.IndexOf('$');
        string davPart = idx >= 0 ? decrypted[..idx] : decrypted;
        answers = idx >= 0 ? decrypted[(idx + 1)..] : "";

        davPart = davPart?.Trim() ?? "";
        // Rejects the literal texts "0" and "null"; other zero forms such as "00" pass here but
        // fail the dav > 0 test.
        if (davPart.Length == 0 || davPart == "0" || davPart == "null")
            return false;

        // Keeps only digit characters, so " A-0123 " trims to "A-0123" and yields digits "0123",
        // giving dav 123.
        string digits = "";
        foreach (char c in davPart)
        {
            if (char.IsDigit(c))
                digits += c;
        }

        // Digit strings beyond int range make TryParse fail, which returns false.
        return digits.Length > 0 && int.TryParse(digits, out dav)
            && dav > 0;
    }

    private static string Decrypt(string base64)
    {
        try
        {
            byte[] data = Convert.FromBase64String(base64);
            using Aes aes = Aes.Create();
            aes.Key = AesKey;
            aes.IV = AesIv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using ICryptoTransform dec = aes.CreateDecryptor();
            // Wrong-key or corrupt input usually fails the PKCS7 padding check here and lands in
            // the catch.
            byte[] plain = dec.TransformFinalBlock(data, 0, data.Length);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return "";
        }
    }
}
