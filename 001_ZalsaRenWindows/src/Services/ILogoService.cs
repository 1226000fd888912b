namespace ZalsaRen.Windows.Services;

/// <summary>
/// Reads, imports and removes a school's logo image.
/// </summary>
public interface ILogoService
{
    /// <summary>The logo's raw bytes, or null when the school has no logo.</summary>
    Task<byte[]?> GetBytesAsync(long schoolId);

    /// <summary>Whether the school has a logo.</summary>
    Task<bool> HasLogoAsync(long schoolId);

    /// <summary>
    /// Stores the file at sourceFilePath as the school's logo and returns the
    /// path now available for the edit window.
    /// </summary>
    Task<string> ImportAsync(string sourceFilePath, long schoolId);

    /// <summary>
    /// Removes the school's logo. Returns true when a logo was removed, false
    /// when there was nothing to remove.
    /// </summary>
    Task<bool> RemoveAsync(long schoolId);
}
