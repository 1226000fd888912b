    #nullable enable

    namespace ZalsaRen.Library.Services.Updates;

    /// <summary>What came of trying to bring an update down.</summary>
    /// <param name="Ready">true when <see cref="Path"/> is a verified installer waiting to run.</param>
    /// <param name="Path">The verified installer, or null when there is none to run.</param>
    /// <param name="Reason">The outcome, ready for a diagnostics log or a dialogue box.</param>
    public sealed record UpdateDownloadResult(bool Ready, string? Path, string Reason)
    {
        /// <summary>The download did not produce a usable file, for the reason given.</summary>
        public static UpdateDownloadResult Failed(string reason) => new(false, null, reason);
    }
