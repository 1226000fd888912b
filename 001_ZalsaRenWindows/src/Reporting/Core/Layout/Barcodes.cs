/*
 * Turns a text value into an SKPath of filled rectangles for a barcode placed in a box. Build
 * checks the value, sends QR codes to QrMatrix and other formats to ZXing writers, then hands the
 * grid to a path builder. QR and other 2D codes keep square modules centred in the box, while 1D
 * codes are stretched across it. Encoder failures surface as ArgumentException.
 */
namespace ZalsaRen.Windows.Reporting.Core.Layout;

using ZalsaRen.Library.Services.Verification;

using SkiaSharp;

using ZXing;

using BarcodeFormat = ZalsaRen.Windows.Reporting.Core.Definitions.BarcodeFormat;

/// <summary>Encodes a barcode value to a drawable modules path.</summary>
public static class Barcodes
{
    /// <summary>Encodes the value to a path of filled modules within the box, scaled uniformly so
    /// the module size is exact.</summary>
    /// <remarks>Throws when the value cannot be encoded in the format.</remarks>
    public static SKPath Build(BarcodeFormat format, string value, SKRect box, string errorCorrection = "M")
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new ArgumentException("There is nothing to encode.");
        }

        // A zero margin stops ZXing from adding a quiet zone, so the box holds only the code's own
        // modules.
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.MARGIN] = 0,
        };

        try
        {
            switch (format)
            {
                case BarcodeFormat.QrCode:
                    // Only this branch uses errorCorrection; the other formats ignore it.
                    QrMatrix qr = QrMatrix.Encode(value, errorCorrection);
                    return ModulesFromQrMatrix(qr, box);
                case BarcodeFormat.DataMatrix:
                    return FromMatrix(new ZXing.Datamatrix.DataMatrixWriter().encode(value, ZXing.BarcodeFormat.DATA_MATRIX, 0, 0, hints), box);
                case BarcodeFormat.Pdf417:
                    return FromMatrix(new ZXing.PDF417.PDF417Writer().encode(value, ZXing.BarcodeFormat.PDF_417, 0, 0, hints), box);
                case BarcodeFormat.Code39:
                    // The basic Code 39 character set has no lowercase letters, so the value is
                    // uppercased first. A height of 1 gives a single-row matrix, which is all that
                    // BarsFromMatrix reads.
                    return BarsFromMatrix(new ZXing.OneD.Code39Writer().encode(value.ToUpperInvariant(), ZXing.BarcodeFormat.CODE_39, 0, 1, hints), box);
                // Every format not named above falls through to the Code 128 writer, not just Code
                // 128 itself.
                default:
                    return BarsFromMatrix(new ZXing.OneD.Code128Writer().encode(value, ZXing.BarcodeFormat.CODE_128, 0, 1, hints), box);
            }
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            // ArgumentExceptions, including the empty-value one, pass through unchanged. Any other
            // encoder error is wrapped with the value and the format in its message.
            throw new ArgumentException($"'{value}' cannot be encoded as {format}: {ex.Message}", ex);
        }
    }

    /// <summary>Draws the QR matrix as filled modules.</summary>
    /// <remarks>Run-length encoded, so a scaled-up QR is a handful of rectangles per row rather than
    /// one draw call per module.</remarks>
    private static SKPath ModulesFromQrMatrix(QrMatrix qr, SKRect box)
    {
        // The smaller axis ratio fixes the module size, and the leftover space is split on both
        // sides. A 25-module QR in a 100×80 box gets scale 3.2, sits 10 in from the left and sits
        // flush with the top.
        float scale = MathF.Min(box.Width / qr.Size, box.Height / qr.Size);
        float left = box.Left + (box.Width - (scale * qr.Size)) / 2;
        float top = box.Top + (box.Height - (scale * qr.Size)) / 2;
        var path = new SKPath();

        for (int y = 0; y < qr.Size; y++)
        {
            foreach ((int start, int length) in qr.DarkRuns(y))
            {
                path.AddRect(SKRect.Create(left + (start * scale), top + (y * scale), length * scale, scale));
            }
        }

        return path;
    }

    /// <summary>Draws a 2D barcode's matrix as filled rectangles.</summary>
    private static SKPath FromMatrix(ZXing.Common.BitMatrix m, SKRect box)
    {
        float scale = MathF.Min(box.Width / m.Width, box.Height / m.Height);
        float module = scale;
        float left = box.Left + (box.Width - (scale * m.Width)) / 2;
        float top = box.Top + (box.Height - (module * m.Height)) / 2;
        var path = new SKPath();
        for (int y = 0; y < m.Height; y++)
        {
            for (int x = 0; x < m.Width; x++)
            {
                if (!m[x, y])
                {
                    continue;
                }

                // Runs of modules become one rectangle to keep the path small.
                int run = x;
                while (run + 1 < m.Width && m[run + 1, y])
                {
                    run++;
                }

                path.AddRect(SKRect.Create(left + (x * scale), top + (y * module), (run - x + 1) * scale, module));
                // Jumping to the end of the run lets the loop's increment resume at the first
                // light module after it.
                x = run;
            }
        }

        return path;
    }

    /// <summary>Draws a 1D barcode's single row as bars over the box.</summary>
    private static SKPath BarsFromMatrix(ZXing.Common.BitMatrix m, SKRect box)
    {
        // Module width is the box width divided by the bar count, so 100 modules in a 50-wide box
        // are 0.5 each. Bars take the full box height, and the code is stretched rather than
        // centred.
        float module = box.Width / m.Width;
        var path = new SKPath();
        for (int x = 0; x < m.Width; x++)
        {
            if (!m[x, 0])
            {
                continue;
            }

            int run = x;
            while (run + 1 < m.Width && m[run + 1, 0])
            {
                run++;
            }

            path.AddRect(SKRect.Create(box.Left + (x * module), box.Top, (run - x + 1) * module, box.Height));
            x = run;
        }

        return path;
    }
}
