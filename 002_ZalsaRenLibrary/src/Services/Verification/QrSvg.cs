/*
 * Renders a QR code as a single SVG string. It encodes the text through QrMatrix and sizes a
 * square viewBox to the code plus a four-module margin on each side. It then paints that square
 * white and draws every dark run as a one-module-high rectangle inside a single path.
 */
using System.Globalization;
using System.Text;

namespace ZalsaRen.Library.Services.Verification;

/// <summary>
/// A QR code drawn as SVG: a filled background with the dark modules coalesced into a single path of runs.
/// </summary>
/// <remarks>
/// Text to text, and it renders crisply at any zoom — <c>shape-rendering="crispEdges"</c> keeps the modules
/// square against antialiasing.
///
/// The quiet zone is added here — four modules white on every side, without which a scanner cannot tell where
/// the code ends. The viewBox and the white background both cover the code and its margin.
/// </remarks>
public static class QrSvg
{
    /// <summary>Modules of clear space around the code, in every direction.</summary>
    public const int QuietModules = 4;

    /// <summary>An inline SVG of the QR code carrying <paramref name="text"/>.</summary>
    /// <param name="colour">Applied to the dark modules only; the background is <c>#FFFFFF</c> regardless.</param>
    /// <exception cref="ArgumentException">The text does not fit in a QR code at any supported version.</exception>
    public static string Of(string text, string colour = "#000000")
    {
        var matrix = QrMatrix.Encode(text);
        // Example: a 21-module code gives an edge of 21 + 8 = 29, so both the viewBox and the
        // background are 29 units square.
        var edge = matrix.Size + QuietModules * 2;
        var span = edge.ToString(CultureInfo.InvariantCulture);

        // A white-backed square over the whole code and its margin — scanners need the quiet zone — and one
        // path holding every run instead of a <rect> per module.
        var path = new StringBuilder(matrix.Size * matrix.Size);
        for (var y = 0; y < matrix.Size; y++)
        {
            foreach (var (x, length) in matrix.DarkRuns(y))
            {
                // Each run is shifted by the margin and closed as a rectangle, so a run (2, 3) on
                // row 0 becomes M6 4h3v1h-3z.
                path.Append(
                    CultureInfo.InvariantCulture,
                    $"M{x + QuietModules} {y + QuietModules}h{length}v1h-{length}z");
            }
        }

        var svg = new StringBuilder(path.Length + 256);
        svg.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {span} {span}\" shape-rendering=\"crispEdges\">");
        svg.Append(CultureInfo.InvariantCulture, $"<rect width=\"{span}\" height=\"{span}\" fill=\"#FFFFFF\"/>");
        // The colour is written into the fill attribute exactly as given.
        svg.Append(CultureInfo.InvariantCulture, $"<path d=\"{path}\" fill=\"{colour}\"/></svg>");
        return svg.ToString();
    }
}
