namespace ZalsaRen.Windows.Services;

/// <summary>
/// Resize-and-encode pipeline behind student-photo import.
/// </summary>
public interface IImageProcessor
{
    /// <summary>
    /// Reads <paramref name="sourcePath"/>, decodes it and writes a downscaled
    /// JPEG to <paramref name="destPath"/> that fits within
    /// <paramref name="maxBytes"/> (default 2 097 152 = 2 MB).
    /// Throws on read/decode/encode errors. Overwrites
    /// <paramref name="destPath"/> if it exists.
    /// </summary>
    void ProcessPhoto(string sourcePath, string destPath, int maxBytes = 2097152);
}
