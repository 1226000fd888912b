/*
 * Maps a category and file name to exactly root/category/name and performs the file work there:
 * reading, replacing through a temp file, staging for a later commit or discard, deleting, stat
 * and SHA-256 hashing. Every path goes through RequireCategory and RequireFileName, so only known
 * categories and single-segment names reach the disk. StageAsync followed by CommitStaged or
 * DiscardStaged lets a caller write the bytes first and move them into place only after the
 * catalogue has accepted the change. Hashes come out as lowercase hex, the form the catalogue
 * compares ignoring case.
 */
using System.Security.Cryptography;

namespace ZalsaRen.Library.Services.Photos;

/// <summary>
/// The server's photo tree, by relative path: one folder per photo category
/// under a single root.
/// </summary>
public sealed class PhotoFolder
{
    private readonly string _root;

    /// <param name="root">The absolute server wwwroot the category folders live under.</param>
    public PhotoFolder(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // A relative root is resolved once against the current directory, so later changes of that
        // directory do not move the tree.
        _root = Path.GetFullPath(root);
    }

    /// <summary>The absolute server wwwroot the category folders live under.</summary>
    public string Root => _root;

    /// <summary>The absolute folder for a category, created on demand.</summary>
    public string DirectoryFor(string category)
    {
        // Unlike PathFor and Enumerate, this creates the category folder if it is missing.
        string directory = Path.Combine(_root, RequireCategory(category));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public string PathFor(string category, string fileName)
        => Path.Combine(_root, RequireCategory(category), RequireFileName(fileName));

    public bool Exists(string category, string fileName) => File.Exists(PathFor(category, fileName));

    /// <summary>The category's current file names.</summary>
    public IEnumerable<string> Enumerate(string category)
    {
        // A missing category folder yields an empty list rather than creating the folder or
        // throwing; any leftover .part files in it are listed like photos.
        string directory = Path.Combine(_root, RequireCategory(category));
        return Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory).Select(Path.GetFileName).OfType<string>()
            : [];
    }

    public Task<byte[]> ReadAsync(string category, string fileName, CancellationToken ct = default)
        => File.ReadAllBytesAsync(PathFor(category, fileName), ct);

    /// <summary>
    /// Writes through a sibling temp file and a swap, so a half-written body
    /// never replaces the target.
    /// </summary>
    public async Task WriteAsync(string category, string fileName, byte[] content,
        DateTime? stampUtc = null, CancellationToken ct = default)
    {
        string target = PathFor(category, fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // The temp file sits beside the target, so the move below stays within one folder.
        string temp = $"{target}.{Guid.NewGuid():N}.part";
        try
        {
            await File.WriteAllBytesAsync(temp, content, ct);
            // The target is only replaced once the full body is on disk; a failed write leaves the
            // old file as it was.
            File.Move(temp, target, overwrite: true);

            // The stamp is applied after the move, so the file's last write time records the given
            // change time instead of the time of copying.
            if (stampUtc is DateTime stamp)
                File.SetLastWriteTimeUtc(target, stamp);
        }
        catch
        {
            // Don't leave the temp file behind; the original failure is what
            // the caller must see.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* a leftover .part is harmless */ }
            // A bare throw rethrows the original exception with its stack, after the temp cleanup
            // attempt.
            throw;
        }
    }

    /// <summary>
    /// Stages server wwwroot-side content without touching the target. This is for
    /// applies where a catalogue transaction must decide first.
    /// </summary>
    public async Task<string> StageAsync(string category, string fileName, byte[] content, CancellationToken ct = default)
    {
        string target = PathFor(category, fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // A fresh GUID per call gives each staging its own file, so two stagings for one target do
        // not overwrite each other.
        string staged = $"{target}.{Guid.NewGuid():N}.part";
        await File.WriteAllBytesAsync(staged, content, ct);
        return staged;
    }

    /// <summary>
    /// The target is recomputed and checked from category and name; stagedPath is moved as given.
    /// </summary>
    public void CommitStaged(string stagedPath, string category, string fileName, DateTime? stampUtc = null)
    {
        string target = PathFor(category, fileName);
        File.Move(stagedPath, target, overwrite: true);
        if (stampUtc is DateTime stamp)
            File.SetLastWriteTimeUtc(target, stamp);
    }

    /// <summary>
    /// Swallows every exception, so it can run on any failure path without masking the apply
    /// result.
    /// </summary>
    public static void DiscardStaged(string stagedPath)
    {
        try
        {
            if (File.Exists(stagedPath))
                File.Delete(stagedPath);
        }
        catch
        {
            // A leftover .part is a benign nuisance; the apply result is what
            // must not change because cleanup lost a race with the OS.
        }
    }

    /// <summary>
    /// A missing file is not an error; the call simply does nothing.
    /// </summary>
    public void Delete(string category, string fileName)
    {
        string path = PathFor(category, fileName);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Returns null when the file does not exist, instead of throwing.
    /// </summary>
    public (long Bytes, DateTime ChangedAt)? Stat(string category, string fileName)
    {
        var info = new FileInfo(PathFor(category, fileName));
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : null;
    }

    /// <summary>Lowercase hex SHA-256.</summary>
    public async Task<string> HashAsync(string category, string fileName, CancellationToken ct = default)
    {
        // File.OpenRead throws if the file is missing, so callers should check Exists or Stat
        // first.
        await using var stream = File.OpenRead(PathFor(category, fileName));
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Produces the same lowercase hex as HashAsync, so an in-memory body and a stored file hash
    /// compare equal.
    /// </summary>
    public static string Hash(byte[] content) => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    /// <summary>
    /// A single file name: no directory component, no separator, not "." or
    /// "..", and nothing the host file system treats as invalid in a name.
    /// </summary>
    public static bool IsSafeFileName(string? fileName)
        => !string.IsNullOrWhiteSpace(fileName)
           && fileName.Length <= 255
           && fileName is not "." and not ".."
           && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && !fileName.Contains('/')
           && !fileName.Contains('\\');

    /// <summary>
    /// Shares its message text with the catalogue's own check.
    /// </summary>
    private static string RequireCategory(string category)
        => PhotoCategories.IsKnown(category)
            ? category
            : throw new ArgumentException($"'{category}' is not a photo category.", nameof(category));

    /// <summary>
    /// Returns the name unchanged when it passes IsSafeFileName, so it can be used inline in
    /// Path.Combine.
    /// </summary>
    private static string RequireFileName(string fileName)
        => IsSafeFileName(fileName)
            ? fileName
            : throw new ArgumentException($"'{fileName}' is not a usable file name.", nameof(fileName));
}
