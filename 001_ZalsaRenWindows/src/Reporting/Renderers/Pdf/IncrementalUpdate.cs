/*
 * Appends an incremental update to a saved PDF (one with a classic cross-reference table, as
 * PDFsharp writes): a new metadata stream holding the given XMP packet, the catalog rewritten to
 * point at it under its own object number, a cross-reference section for the two objects and a
 * trailer chained to the previous one. The bytes already in the file are left as they are.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

/// <summary>Changes a saved PDF by appending to it.</summary>
internal static class IncrementalUpdate
{
    /// <summary>Makes <paramref name="xmp"/> the document's XMP metadata.</summary>
    public static void ReplaceMetadata(string path, byte[] xmp)
    {
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        var trailerAt = text.LastIndexOf("trailer", StringComparison.Ordinal);
        var startXrefAt = text.LastIndexOf("startxref", StringComparison.Ordinal);
        if (trailerAt < 0 || startXrefAt < trailerAt)
            throw new InvalidDataException("The PDF has no trailer to update.");

        var trailer = text[trailerAt..startXrefAt];
        var previous = Number(Regex.Match(text[startXrefAt..], @"startxref\s+(\d+)"));
        var size = Number(Regex.Match(trailer, @"/Size\s+(\d+)"));
        var root = Regex.Match(trailer, @"/Root\s+(\d+)\s+(\d+)\s+R");
        if (!root.Success)
            throw new InvalidDataException("The PDF's trailer names no catalog.");
        var (rootNumber, rootGeneration) = (Number(root), Number(root, 2));

        // The last definition of the catalog is the one in force.
        var catalog = Regex.Matches(text, $@"(?<![0-9]){rootNumber}\s+{rootGeneration}\s+obj\b(.*?)\bendobj", RegexOptions.Singleline)
                          .LastOrDefault()
                      ?? throw new InvalidDataException("The PDF's catalog cannot be found.");
        var dictionary = Regex.Replace(catalog.Groups[1].Value.Trim(), @"/Metadata\s+\d+\s+\d+\s+R", "");
        var open = dictionary.IndexOf("<<", StringComparison.Ordinal);
        dictionary = dictionary.Insert(open + 2, $" /Metadata {size} 0 R");

        using var file = new FileStream(path, FileMode.Append, FileAccess.Write);
        var offset = file.Length;
        void Write(string s)
        {
            var bytes = Encoding.Latin1.GetBytes(s);
            file.Write(bytes);
            offset += bytes.Length;
        }

        Write("\n");
        var metadataAt = offset;
        Write($"{size} 0 obj\n<< /Type /Metadata /Subtype /XML /Length {xmp.Length} >>\nstream\n");
        file.Write(xmp);
        offset += xmp.Length;
        Write("\nendstream\nendobj\n");
        var catalogAt = offset;
        Write($"{rootNumber} {rootGeneration} obj\n{dictionary}\nendobj\n");

        var xrefAt = offset;
        // The catalog's number is always below the new object's, which is the old /Size.
        var extra = string.Concat(new[] { @"/Info\s+\d+\s+\d+\s+R", @"/ID\s*\[[^\]]*\]" }
            .Select(p => Regex.Match(trailer, p)).Where(m => m.Success).Select(m => " " + m.Value));
        Write($"xref\n{rootNumber} 1\n{catalogAt:D10} {rootGeneration:D5} n \n{size} 1\n{metadataAt:D10} 00000 n \n");
        Write($"trailer\n<< /Size {size + 1} /Root {rootNumber} {rootGeneration} R{extra} /Prev {previous} >>\nstartxref\n{xrefAt}\n%%EOF\n");
    }

    private static int Number(Match match, int group = 1)
        => match.Success
            ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture)
            : throw new InvalidDataException("The PDF's trailer cannot be read.");
}
