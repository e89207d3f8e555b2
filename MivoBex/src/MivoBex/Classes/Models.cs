using System.Collections.Generic;
using System.Text.Json;

namespace MivoBex.Classes
{
    /// <summary>
    /// The client-side exam. AzmonResponse carries the same fields under the server's camelCase
    /// names.
    /// </summary>
    public class AzmonItem
    {
        public int AzmonId { get; set; }
        public string Tarikh { get; set; }
        public string AzmonName { get; set; }
        public bool IsActive { get; set; }
    }

    public class ZeroBarcodeRecord
    {
        public int Id { get; set; }
        public int PicId { get; set; }
        public string FilePath { get; set; }
        public string OriginalBarcode { get; set; }
        public string CreatedAt { get; set; }
        public string CorrectedBarcode { get; set; }
        /// <summary>
        /// Kept as an int, not a bool.
        /// </summary>
        public int IsSentToServer { get; set; }
    }

    public class ExistingResultInfo
    {
        public int ResultId { get; set; }
        public int PicId { get; set; }
        public int State { get; set; }
        public string FilePath { get; set; }
    }

    public class UnreadSheetItem
    {
        public int ResultId { get; set; }
        public int PicId { get; set; }
        public int Dav { get; set; }
        public int State { get; set; }
        public int Vazp { get; set; }
        public int UserId { get; set; }
        public string FilePath { get; set; }
        public string Pas { get; set; }
        public UnreadKind Kind { get; set; }
        public string KindLabel { get; set; }
        public string CreatedAt { get; set; }
        public bool FromFolderOnly { get; set; }
    }

    public class PendingCorrectionRecord
    {
        public int ResultId { get; set; }
        public int AzmonId { get; set; }
        public int Dav { get; set; }
        public string Pas { get; set; }
        public int PicId { get; set; }
        public int Vazp { get; set; }
        public int UserId { get; set; }
        public string PicAdr { get; set; }
        public int Verified { get; set; }
        public string TimeAdded { get; set; }
    }

    public class BatchSubmitResult
    {
        public int InsertedCount { get; set; }
        public List<BatchResultItem> Results { get; set; }
    }

    public class User
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int HozeId { get; set; }
        public string HozeName { get; set; }
        public string ScannerModel { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// Same as the full constructor with IsActive set to true.
        /// </summary>
        public User(int userId, string username, string password, int hozeId, string hozeName, string scannerModel)
            : this(userId, username, password, hozeId, hozeName, scannerModel, true)
        {
        }

        public User(int userId, string username, string password, int hozeId, string hozeName, string scannerModel, bool isActive)
        {
            UserId = userId;
            Username = username;
            Password = password;
            HozeId = hozeId;
            HozeName = hozeName;
            ScannerModel = scannerModel;
            IsActive = isActive;
        }
    }

    /// <summary>
    /// Property names match the JSON keys as they arrive, so they keep their lower camel case.
    /// </summary>
    public class LoginResponse
    {
        public int userId { get; set; }
        public string userName { get; set; }
        public int hozeId { get; set; }
        public string? hozename { get; set; }
        public string scannerModel { get; set; }
        public bool isActive { get; set; }
        public string? latestVersion { get; set; }
        public string? softwareVersion { get; set; }
        public string? appVersion { get; set; }
        public string? clientVersion { get; set; }
        public string? version { get; set; }
        /// <summary>
        /// Nullable, so a response without this key is told apart from one that sends false.
        /// </summary>
        public bool? updateRequired { get; set; }
        public string? downloadUrl { get; set; }
        public string? message { get; set; }
    }

    public class ClientVersionInfo
    {
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Null means no answer was given, which differs from false.
        /// </summary>
        public bool? UpdateRequired { get; set; }
        public bool FromCache { get; set; }
    }

    public class MissingDavsResult
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Initialized so callers can iterate Davs even when Ok is false.
        /// </summary>
        public List<int> Davs { get; set; } = new List<int>();
        public string Error { get; set; }
    }

    public class DavListItem
    {
        public int Dav { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Status { get; set; }
    }

    public class HozeRangeInfo
    {
        public int Count { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }

    public class PasResponse
    {
        public string Pas { get; set; }  // پاس رمزگذاری شده
        public string PicAdr { get; set; }  // مسیر کامل تصویر در سرور
    }

    public class AzmonResponse
    {
        public int azmonId { get; set; }
        public string tarikh { get; set; }
        public string azmonName { get; set; }
        public bool isActive { get; set; }
    }

    public class DavResponse
    {
        public int azmonId { get; set; }
        public int dav { get; set; }
        public int hozeId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
    }

    public class InsertPicResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public int id { get; set; }
        public int size { get; set; }
    }

    public class ErrorResponse
    {
        public string error { get; set; }
    }

    /// <summary>
    /// Success leaves ErrorMessage null, and Error leaves Data at its default. Check IsSuccess
    /// before reading either.
    /// </summary>
    public class ApiResponse<T>
    {
        public bool IsSuccess { get; set; }
        public T? Data { get; set; }
        public string? ErrorMessage { get; set; }

        public static ApiResponse<T> Success(T data)
        {
            return new ApiResponse<T> { IsSuccess = true, Data = data };
        }

        public static ApiResponse<T> Error(string message)
        {
            return new ApiResponse<T> { IsSuccess = false, ErrorMessage = message };
        }
    }

    // مدل پاسخ درج دسته‌ای نتایج
    public class BatchSubmitResponse
    {
        public string message { get; set; }
        public int insertedCount { get; set; }
        public int totalReceived { get; set; }
        public int failedCount { get; set; }
        public List<BatchResultItem> results { get; set; }
    }

    public class BatchResultItem
    {
        public bool success { get; set; }
        /// <summary>
        /// Held as a JsonElement, so any JSON type the server sends here deserializes without
        /// failing.
        /// </summary>
        public System.Text.Json.JsonElement barcode { get; set; }
        public long azmon_id { get; set; }
        public long pic_id { get; set; }
    }

    // مدل درخواست حذف نتیجه
    public class DeleteResultRequest
    {
        public long azmon_id { get; set; }
        public int dav { get; set; }
        /// <summary>
        /// Nullable, unlike azmon_id and dav, so a request can carry no picture or user id.
        /// </summary>
        public long? pic_id { get; set; }
        public int? userid { get; set; }
    }

    // مدل پاسخ حذف نتیجه
    public class DeleteResultResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public int deletedCount { get; set; }
        public long azmon_id { get; set; }
        public int dav { get; set; }
        public long? pic_id { get; set; }
    }

    public enum UnreadKind
    {
        FailedRead,
        Skewed,
        ScannerLine,
        LowResolution,
        NewNumber,
        TimeMark,
        BarcodeOnly
    }

    public class ScanBatchInfo
    {
        public long BatchId { get; set; }
        public int AzmonId { get; set; }
        public int UserId { get; set; }
        public string StartedAt { get; set; }
        public string Label { get; set; }
        public int ResultCount { get; set; }

        /// <summary>
        /// Used as the display text in list controls. For example, BatchId 12, Label "A", StartedAt
        /// "10:30" and ResultCount 40 give "#12 — A — 10:30 (40 برگه)".
        /// </summary>
        public override string ToString() => $"#{BatchId} — {Label} — {StartedAt} ({ResultCount} برگه)";
    }

    public class ScannedListRow
    {
        public string Dav { get; set; }
        public string Vaz { get; set; }
    }
}
