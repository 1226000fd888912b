/*
 * Opens one of the sample catalogue workbooks embedded in this assembly as a stream, chosen by
 * catalogue kind and education level, with secondary as the fallback level.
 */
using System.IO;
using System.Reflection;

namespace ZalsaRen.Library.Services.Imports;

/// <summary>
/// Obtains the sample catalogue workbooks embedded in this assembly — one per
/// catalogue kind and education level.
/// </summary>
public static class CatalogueWorkbooks
{
    /// <summary>
    /// The level the catalogues ship for when nothing chooses one.
    /// </summary>
    public const string DefaultLevel = "Secondary";

    /// <summary>
    /// Open the catalogue of <paramref name="kind"/> for the given education
    /// level, embedded in this assembly.
    ///
    /// <para>
    /// <paramref name="level"/> is matched case-insensitively against
    /// <c>primary</c> and <c>university</c>; anything else, blank or null
    /// included, falls back to secondary rather than throwing, so a stray
    /// value cannot break a fresh start.
    /// </para>
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The workbook for that level is missing from the assembly. That is a
    /// build/packaging bug — check the matching <c>EmbeddedResource</c>
    /// entries in the <c>.csproj</c>.
    /// </exception>
    public static Stream Open(string kind, string level)
    {
        // Example: ' University ' trims and lowercases to 'university'; null takes DefaultLevel
        // and becomes 'secondary'; 'college' also falls to 'secondary'.
        var prefix = (level ?? DefaultLevel).Trim().ToLowerInvariant() switch
        {
            "primary" => "primary",
            "university" => "university",
            _ => "secondary",
        };

        // kind is inserted verbatim and not normalised, so its casing must match the embedded
        // resource name exactly.
        var logical = $"ZalsaRen.Library.Assets.Catalogues.sample_{kind}_{prefix}.xlsx";
        // The caller owns and must dispose the returned stream; a missing resource comes back as
        // null and is turned into the exception.
        return typeof(CatalogueWorkbooks).Assembly.GetManifestResourceStream(logical)
            ?? throw new InvalidOperationException(
                $"The '{logical}' catalogue is not embedded in " +
                $"{Assembly.GetExecutingAssembly().GetName().Name}. " +
                "Check the EmbeddedResource entries in ZalsaRen.Library.csproj.");
    }
}
