using MivoBex.Classes;

namespace MivoBex.Services
{
    /// <summary>
    /// Process-wide counters for one scan session. Reset clears them all, including the last-seen
    /// strings.
    /// </summary>
    public static class SessionScanStats
    {
        public static int Success { get; private set; }
        public static int Sent { get; private set; }
        public static int White { get; private set; }
        public static int Upside { get; private set; }
        public static int Unread { get; private set; }
        public static int Invalid { get; private set; }
        public static int NewNumber { get; private set; }
        public static string LastDav { get; private set; }
        public static string LastIssueReason { get; private set; }

        public static void Reset()
        {
            Success = 0;
            Sent = 0;
            White = 0;
            Upside = 0;
            Unread = 0;
            Invalid = 0;
            NewNumber = 0;
            LastDav = null;
            LastIssueReason = null;
        }

        public static void AddSuccess(string dav = null)
        {
            Success++;
            // A blank dav leaves LastDav at its earlier value.
            if (!string.IsNullOrWhiteSpace(dav))
                LastDav = dav;
        }

        public static void AddWhite()
        {
            White++;
        }

        public static void AddUpside()
        {
            Upside++;
        }

        public static void AddUnread(string reason = null)
        {
            Unread++;
            // Blank reasons keep the earlier LastIssueReason, which AddInvalid also writes.
            if (!string.IsNullOrWhiteSpace(reason))
                LastIssueReason = reason;
        }

        public static void AddInvalid(string reason = null)
        {
            Invalid++;
            if (!string.IsNullOrWhiteSpace(reason))
                LastIssueReason = reason;
        }

        public static void AddNewNumber()
        {
            NewNumber++;
        }

        public static void AddSent(int count = 1)
        {
            if (count > 0)
                Sent += count;
        }

        /// <summary>
        /// Raises Sent to the stored count, then caps it at Success when Success is nonzero.
        /// Example: Success 5, Sent 2, db 8 gives 8, then 5. With Success 0 no cap applies.
        /// </summary>
        public static void SyncSentAtLeast(int dbSentCount)
        {
            if (dbSentCount > Sent)
                Sent = dbSentCount;

            if (Success > 0 && dbSentCount > Success)
                Sent = Success;
        }

        public static void SyncSuccessAtLeast(int dbSuccessCount)
        {
            if (dbSuccessCount > Success)
                Success = dbSuccessCount;
        }

        /// <summary>
        /// Unlike the Sync methods, this can lower Sent. Negative values become 0.
        /// </summary>
        public static void ForceSent(int value)
        {
            if (value < 0)
                value = 0;
            Sent = value;
        }
    }
}
