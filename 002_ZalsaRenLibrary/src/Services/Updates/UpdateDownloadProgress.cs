    #nullable enable

    namespace ZalsaRen.Library.Services.Updates;

    /// <summary>How much of an update has been brought down so far.</summary>
    /// <param name="BytesSoFar">Bytes written to the file that will be used for the installation.</param>
    /// <param name="TotalBytes">The size from the manifest, or 0 when that was not known.</param>
    public sealed record UpdateDownloadProgress(long BytesSoFar, long TotalBytes)
    {
        /// <summary>0..1, or 0 when the total was not published so there is nothing to measure against.</summary>
        public double Fraction => TotalBytes > 0 ? Math.Clamp((double)BytesSoFar / TotalBytes, 0, 1) : 0;
    }
