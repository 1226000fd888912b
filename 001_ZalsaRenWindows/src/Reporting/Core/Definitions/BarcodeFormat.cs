/*
 * Barcode symbologies. An unset value defaults to QrCode, the first member.
 */
namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// The symbologies a barcode item can draw.
/// </summary>
public enum BarcodeFormat
{
    QrCode,
    Code128,
    Code39,
    Pdf417,
    DataMatrix,
}
