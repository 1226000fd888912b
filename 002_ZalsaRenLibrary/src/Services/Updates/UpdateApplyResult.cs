    #nullable enable

    namespace ZalsaRen.Library.Services.Updates;

    /// <summary>The answer to asking for an update to be installed.</summary>
    /// <param name="Started">true when the installer has been handed over and this application must now close.</param>
    /// <param name="Declined">true when the person turned the request down, so the question should not be repeated at once.</param>
    /// <param name="Reason">What happened, ready for a dialogue box.</param>
    public sealed record UpdateApplyResult(bool Started, bool Declined, string Reason)
    {
        /// <summary>The permission prompt was dismissed, so nothing was installed.</summary>
        public static UpdateApplyResult Cancelled() => new(false, true, "The update was not installed because the permission prompt was dismissed.");

        /// <summary>The update could not be installed for a reason worth showing.</summary>
        public static UpdateApplyResult Failed(string reason) => new(false, false, reason);
    }
