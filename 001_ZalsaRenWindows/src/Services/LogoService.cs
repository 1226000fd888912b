/*
 * Reads, imports and removes school logos kept as files in the SchoolLogos category of the shared
 * photo folder, with the school's LogoUrl holding the bare file name. An import normalises the
 * source and deletes that school's files with other extensions. It then writes the new file under
 * a fixed per-school name, stores the name and logs a sync change. Removal deletes every such file
 * and clears the name the same way. One semaphore serialises imports and removals, reads take no
 * lock, and failures come back as null or false rather than exceptions.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Photos;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// Resolves and replaces a school’s logo through the shared photo folder.
/// </summary>
/// <remarks>
/// Logos live in the shared, writable photo folder – the <c>SchoolLogos</c> category. No folder path is
/// hard-coded in this class.
/// </remarks>
public sealed class LogoService : ILogoService
{
    private readonly PhotoFolder _photos;
    private readonly ISchoolRepository _schools;
    private readonly ISyncTracker _sync;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LogoService(PhotoFolder photos, ISchoolRepository schools, ISyncTracker sync)
    {
        _photos = photos ?? throw new ArgumentNullException(nameof(photos));
        _schools = schools ?? throw new ArgumentNullException(nameof(schools));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
    }

    /// <summary>
    /// Null covers a non-positive id, an unknown school, a blank or refused name, a missing file
    /// and any exception.
    /// </summary>
    public async Task<byte[]?> GetBytesAsync(long schoolId)
    {
        if (schoolId <= 0)
            return null;

        try
        {
            string? fileName = (await _schools.GetSchoolByIdAsync(schoolId))?.LogoUrl;
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            // The value is a bare file name. Anything that could escape the folder is refused
            // rather than joined onto a path.
            if (!PhotoFolder.IsSafeFileName(fileName))
                return null;

            string path = _photos.PathFor("SchoolLogos", fileName);
            return File.Exists(path)
                ? await File.ReadAllBytesAsync(path)
                : null;
        }
        catch (Exception)
        {
            // A missing or unreadable file is, to the caller, the same as there being no logo.
            return null;
        }
    }

    /// <summary>
    /// An empty file counts as no logo, so LogoMigration would import over it.
    /// </summary>
    public async Task<bool> HasLogoAsync(long schoolId) =>
        (await GetBytesAsync(schoolId)) is { Length: > 0 };

    public async Task<string?> ImportAsync(string sourceFilePath, long schoolId)
    {
        // This is checked before the gate, so bad input never waits on another import.
        if (schoolId <= 0 || string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
            return null;

        await _gate.WaitAsync();
        try
        {
            // A null result returns before anything on disk or in the database changes.
            LogoImage.Normalised? prepared = await Task.Run(() => LogoImage.Normalise(sourceFilePath));
            if (prepared is null)
                return null;

            // A fixed name per school, so a new logo replaces the old one rather than
            // accumulating next to it.
            string fileName = FileNameFor(schoolId, prepared.Extension);

            // A different extension from last time would otherwise leave the old file behind.
            RemoveFiles(schoolId, except: fileName);

            // For example, when school_7_logo.jpg is replaced by a PNG, the .jpg has already been
            // deleted by the time school_7_logo.png is written.
            await _photos.WriteAsync("SchoolLogos", fileName, prepared.Bytes);
            // This runs only after the write returns, so a failed write leaves LogoUrl as it was.
            await RecordAsync(schoolId, fileName);

            return fileName;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> RemoveAsync(long schoolId)
    {
        if (schoolId <= 0)
            return false;

        await _gate.WaitAsync();
        try
        {
            // The result says whether any file existed, but LogoUrl is cleared and a change logged
            // either way.
            bool removed = RemoveFiles(schoolId, except: null);
            await RecordAsync(schoolId, fileName: null);
            return removed;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Invariant formatting keeps the id as plain digits, so 7 and .png give school_7_logo.png, the
    /// shape LogoMigration.SchoolIdIn parses.
    /// </summary>
    internal static string FileNameFor(long schoolId, string extension) =>
        FormattableString.Invariant($"school_{schoolId}_logo{extension}");

    /// <summary>Deletes every logo of a school, whatever its extension. Returns whether any existed.</summary>
    private bool RemoveFiles(long schoolId, string? except)
    {
        // The trailing dot limits matches to an extension straight after _logo, so
        // school_1_logo_old.png is left alone.
        string prefix = FormattableString.Invariant($"school_{schoolId}_logo.");
        bool removed = false;

        // The names are copied to a list first, so the deletes in the loop act on a fixed set of
        // names.
        foreach (string existing in _photos.Enumerate("SchoolLogos").ToList())
        {
            if (!existing.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            if (except is not null && string.Equals(existing, except, StringComparison.OrdinalIgnoreCase))
                continue;

            _photos.Delete("SchoolLogos", existing);
            removed = true;
        }

        return removed;
    }

    /// <summary>Stores the change and notes it for sync.</summary>
    private async Task RecordAsync(long schoolId, string? fileName)
    {
        // This call sits outside the try, so a failed database update reaches the caller's catch
        // and is reported as failure, while only the sync note may fail quietly.
        await _schools.UpdateLogoAsync(schoolId, fileName);

        try
        {
            await _sync.LogChangeAsync(
                "schools",
                "UPDATE",
                schoolId,
                schoolId,
                new { Id = schoolId, LogoUrl = fileName });
        }
        catch (Exception)
        {
            // The logo itself is correct; a missed note to the server only delays its copy of it.
        }
    }
}
