/*
 * Copies legacy logo files into the photo folder through the logo service, and deletes each source
 * only after the import returns a file name. RunAsync first sweeps the school_images subfolder for
 * per-school files. It checks each one against the school repository and skips schools that
 * already have a logo. It then looks directly in the app folder for a flat school_logo file, and
 * adopts it only when exactly one school is listed. Because the per-school pass runs first, a
 * per-school import for the sole school means the flat file counts as already covered.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Photos;

namespace ZalsaRen.Windows.Services;

/// <summary>Moves every logo out of <c>AppData\ZalsaRen\school_images</c>.</summary>
/// <remarks>
/// <para>
/// Logos were written under a pattern (<c>school_{id}_logo.*</c> in a *writable* folder). They now live in
/// the photo folder, managed by the same <see cref="LogoService"/> as every other bitmap.
/// </para>
/// <para>
/// <b>Two shapes, both real.</b> A per-school file, <c>school_{id}_logo.png</c>, belongs to the school it
/// names – but only while that school still exists. A <i>flat</i> file, <c>school_logo.png</c>, names no
/// school at all. Where exactly one school remains, the flat file is that school’s logo and is adopted.
/// Otherwise there is no signal short of a human choice, so the file is <b>left alone</b> and the caller is
/// told – silently guessing would attach one school’s crest to another.
/// </para>
/// <para>
/// <b>Idempotent, and non-destructive.</b> A file is removed only once its destination write has succeeded –
/// every path copies first and deletes second. A school that already holds a logo keeps it. Safe to run on
/// every start: on the second run there is nothing left to move.
/// </para>
/// </remarks>
public sealed class LogoMigration
{
    /// <summary>What the caller needs to know, so it can build one accurate message.</summary>
    public sealed record Result(int Moved, bool Adopted, bool LeftAmbiguous);

    private readonly PhotoFolder _photos;
    private readonly ISchoolRepository _schools;
    private readonly ILogoService _logos;
    private readonly string _appFolder;

    /// <summary>The folder this application has always written logos to.</summary>
    public static string DefaultAppFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalsaRen");

    public LogoMigration(PhotoFolder photos, ISchoolRepository schools, ILogoService logos)
        : this(photos, schools, logos, DefaultAppFolder)
    {
    }

    public LogoMigration(PhotoFolder photos, ISchoolRepository schools, ILogoService logos, string appFolder)
    {
        _photos = photos ?? throw new ArgumentNullException(nameof(photos));
        _schools = schools ?? throw new ArgumentNullException(nameof(schools));
        _logos = logos ?? throw new ArgumentNullException(nameof(logos));
        _appFolder = appFolder ?? throw new ArgumentNullException(nameof(appFolder));
    }

    /// <summary>
    /// Per-school files are looked for here, while the flat file sits directly in _appFolder.
    /// </summary>
    private string LegacyImagesFolder => Path.Combine(_appFolder, "school_images");

    /// <summary>
    /// If either pass throws, the result is 0, false, false, whatever the first pass had already
    /// moved.
    /// </summary>
    public async Task<Result> RunAsync()
    {
        try
        {
            int moved = await MovePerSchoolAsync();
            var (adopted, ambiguous) = await AdoptFlatFileAsync();

            return new Result(moved, adopted, ambiguous);
        }
        catch (Exception)
        {
            // A migration that cannot run leaves the old files in place, which remain
            // readable. Nothing is lost by giving up quietly and trying again next time.
            return new Result(0, false, false);
        }
    }

    /// <summary>Brings across <c>school_{id}_logo.*</c> for every school the database still knows.</summary>
    private async Task<int> MovePerSchoolAsync()
    {
        if (!Directory.Exists(LegacyImagesFolder))
            return 0;

        int moved = 0;
        // The file system pattern also matches names such as school_abc_logo.txt, and IsSupported
        // and SchoolIdIn weed those out.
        foreach (string path in Directory.EnumerateFiles(LegacyImagesFolder, "school_*_logo.*"))
        {
            string name = Path.GetFileName(path);
            if (!IsSupported(name))
                continue;

            // For example, school_42_logo.png yields 42, while anything unparsable yields 0 and is
            // skipped.
            long schoolId = SchoolIdIn(name);
            if (schoolId <= 0)
                continue;

            // Gone from the database, so the file is of no use to anyone – but it is
            // also not ours to silently destroy, so it is left where it is.
            if (!await _schools.SchoolExistsAsync(schoolId))
                continue;

            // A fresh install that already holds a logo is not overwritten by a stale one.
            if (await _logos.HasLogoAsync(schoolId))
                continue;

            // A null result means the import failed, so the legacy file stays for the next start.
            if (await _logos.ImportAsync(path, schoolId) is null)
                continue;

            // This is counted even if the delete fails, since the logo now exists, and
            // HasLogoAsync makes the next run skip the leftover.
            TryDelete(path);
            moved++;
        }
        return moved;
    }

    /// <summary>
    /// Adopts <c>school_logo.png</c> for the one remaining school. Returns whether it was adopted, and whether
    /// it was left alone because not exactly one school was listed.
    /// </summary>
    private async Task<(bool Adopted, bool Ambiguous)> AdoptFlatFileAsync()
    {
        // Extensions are tried in list order, so with school_logo.png and school_logo.jpg both
        // present only the .png is considered.
        string? flat = Extensions
            .Select(ext => Path.Combine(_appFolder, "school_logo" + ext))
            .FirstOrDefault(File.Exists);

        if (flat is null)
            return (false, false);

        var schools = (await _schools.GetAllSchoolsAsync()).ToList();

        // Zero schools is treated as ambiguous, just like two or more.
        if (schools.Count != 1)
            return (false, true);                       // ambiguous – see the class remarks

        long schoolId = schools[0].Id;
        if (await _logos.HasLogoAsync(schoolId))
            return (false, false);                      // already has its own – leave the old file be

        if (await _logos.ImportAsync(flat, schoolId) is null)
            return (false, false);

        TryDelete(flat);
        return (true, false);
    }

    /// <summary>The school an <c>school_{id}_logo.*</c> file belongs to, or <c>0</c> if it is not one.</summary>
    internal static long SchoolIdIn(string fileName)
    {
        // Everything but the extension, so the closing <c>_logo</c> is wherever it actually is.
        string stem = Path.GetFileNameWithoutExtension(fileName);
        // This also stops the slice below from running backwards. school_logo (11 characters)
        // starts with school_ and ends with _logo, and school__logo (12, exactly 7 plus 5) has
        // nothing between them, so both return 0.
        if (stem.Length <= "school_".Length + "_logo".Length)
            return 0;
        if (!stem.StartsWith("school_", StringComparison.OrdinalIgnoreCase))
            return 0;
        if (!stem.EndsWith("_logo", StringComparison.OrdinalIgnoreCase))
            return 0;

        // TryParse accepts a leading sign, so the id must also be positive: school_-3_logo gives
        // 0, as does a number too large for long.
        return long.TryParse(
                   stem[("school_".Length)..^"_logo".Length],
                   out long id) && id > 0
            ? id
            : 0;
    }

    /// <summary>
    /// Lower-casing lets .PNG match, while a name without an extension never does.
    /// </summary>
    private static bool IsSupported(string fileName) =>
        Extensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
            // The file stays behind and the next start tries again.
        }
    }

    /// <summary>
    /// The order here decides which flat file is taken when several exist.
    /// </summary>
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];
}
