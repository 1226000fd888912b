/*
 * Builds the name stem an exported file is saved under from the parts that identify its
 * document, such as a class, a code and a name: blank parts are left out, the rest are joined
 * with underscores, and characters a file name cannot hold become underscores.
 */
namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

/// <summary>File-name stems for exported documents.</summary>
public static class ExportFileNames
{
    /// <summary>The longest stem <see cref="Compose"/> gives.</summary>
    public const int MaxLength = 96;

    /// <summary>The non-blank parts, trimmed, joined with underscores and cleaned.</summary>
    public static string Compose(params string?[] parts)
        => Clean(string.Join("_", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim())), MaxLength);

    /// <summary>
    /// <paramref name="value"/> with every character a file name cannot hold replaced by an
    /// underscore, cut to <paramref name="maxLength"/> characters.
    /// </summary>
    public static string Clean(string value, int maxLength)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = string.Concat(value.Select(c => invalid.Contains(c) ? '_' : c)).Trim();
        return (clean.Length > maxLength ? clean[..maxLength] : clean).TrimEnd(' ', '.');
    }
}
