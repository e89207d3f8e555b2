namespace MivoBex.Classes
{
    /// <summary>
    /// کاربر ویژه (بدون حوزه) می‌تواند «قرائت آزاد» را بدون آزمون سرور انجام دهد.
    /// </summary>
    public static class UserPrivileges
    {
        /// <summary>
        /// A negative sentinel, so it cannot clash with server exam ids, which IsValidExamId
        /// requires to be positive.
        /// </summary>
        public const int FreeExamId = -999;

        /// <summary>
        /// A user with HozeId zero or below is privileged; a null user is not.
        /// </summary>
        public static bool IsPrivileged(User user) => user != null && user.HozeId <= 0;

        public static AzmonItem CreateFreeExam() => new AzmonItem
        {
            AzmonId = FreeExamId,
            Tarikh = DateTime.Now.ToString("yyyy-MM-dd"),
            AzmonName = "قرائت آزاد",
            IsActive = true
        };

        public static bool IsValidExamId(int azmonId) => azmonId > 0 || azmonId == FreeExamId;
    }
}
