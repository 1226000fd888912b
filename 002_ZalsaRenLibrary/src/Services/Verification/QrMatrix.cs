/*
 * Turns text into a square grid of QR modules with ZXing and exposes it as read-only lookups.
 * Encode maps an error-correction letter to a level, asks the writer for the code with no margin,
 * and copies the result into a private array indexed x then y. DarkRuns then walks one row of that
 * array and hands renderers the stretches of dark modules.
 */
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace ZalsaRen.Library.Services.Verification;

/// <summary>
/// The set of dark modules a text encodes to, with no margin and no drawing of its own.
/// </summary>
/// <remarks>
/// Every renderer needs the same two facts and must not each decide them: <i>is this module dark?</i>
/// to draw it, and <i>how many modules across are these?</i> to know how large a code is. On screen
/// that is an <c>&lt;svg&gt;</c> (<see cref="QrSvg"/>). Keeping the encoding here keeps the renderers
/// to drawing and leaves the quiet zone to whichever renderer draws the code.
/// </remarks>
public sealed class QrMatrix
{
    /// <summary>
    /// Indexed [x, y], filled once by Encode and never changed afterwards.
    /// </summary>
    private readonly bool[,] _modules;

    private QrMatrix(bool[,] modules, int size)
    {
        _modules = modules;
        Size = size;
    }

    /// <summary>The number of modules along each edge.</summary>
    public int Size { get; }

    /// <summary>Whether the module at <paramref name="x"/> (left to right), <paramref name="y"/> (top to bottom) is dark.</summary>
    public bool this[int x, int y] => _modules[x, y];

    /// <summary>
    /// Encodes <paramref name="text"/> at medium error correction (recovers roughly 15% of the code
    /// from damage, enough to survive scuffing and slight focus blur) with a zero-module margin —
    /// <see cref="QrSvg"/> supplies the quiet zone.
    /// </summary>
    /// <exception cref="ArgumentException">The text cannot be encoded.</exception>
    public static QrMatrix Encode(string text, string errorCorrection = "M")
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException("There is nothing to encode.", nameof(text));
        }

        // The letter is matched case-insensitively, and anything other than L, Q or H, including
        // an unknown letter, falls back to M.
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.ERROR_CORRECTION] = errorCorrection.ToUpperInvariant() switch
            {
                "L" => ErrorCorrectionLevel.L,
                "Q" => ErrorCorrectionLevel.Q,
                "H" => ErrorCorrectionLevel.H,
                _ => ErrorCorrectionLevel.M
            },
            [EncodeHintType.MARGIN] = 0,
            [EncodeHintType.CHARACTER_SET] = "UTF-8"
        };

        BitMatrix encoded;
        try
        {
            // With a requested size of 0 by 0 and no margin, the writer renders one bit per
            // module, so Width is the module count that Size reports.
            encoded = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0, hints);
        }
        catch (Exception ex)
        {
            // Any failure from the writer, such as text too long for a QR code, is rethrown as
            // ArgumentException with the original kept as the inner exception.
            throw new ArgumentException($"'{text}' cannot be encoded as a QR code: {ex.Message}", ex);
        }

        var modules = new bool[encoded.Width, encoded.Height];
        for (var y = 0; y < encoded.Height; y++)
        {
            for (var x = 0; x < encoded.Width; x++)
            {
                modules[x, y] = encoded[x, y];
            }
        }

        return new QrMatrix(modules, encoded.Width);
    }

    /// <summary>
    /// Each maximal horizontal run of dark modules on <paramref name="y"/>, as
    /// (<i>x</i>, <i>length</i>) pairs. Renderers that paint one rectangle per run produce small
    /// documents without changing the geometry.
    /// </summary>
    public IEnumerable<(int X, int Length)> DarkRuns(int y)
    {
        // Because this is an iterator, the bounds check runs only when enumeration starts, and a
        // row outside the grid gives an empty sequence rather than an exception.
        if (y < 0 || y >= Size)
        {
            yield break;
        }

        // Example: a row whose dark modules sit at x = 2, 3, 4 and 7 yields (2, 3) then (7, 1),
        // and an all-light row yields nothing.
        var x = 0;
        while (x < Size)
        {
            if (!_modules[x, y])
            {
                x++;
                continue;
            }

            var start = x;
            while (x < Size && _modules[x, y])
            {
                x++;
            }

            yield return (start, x - start);
        }
    }
}
