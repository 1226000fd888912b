/*
 * Encryption choices for exported PDFs. Aes256 is the unset, zero value.
 */
namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

/// <summary>
/// PDF Standard-security strengths offered by the export: AES-256, or
/// AES-128 for compatibility with older readers.
/// </summary>
public enum PdfEncryptionStrength
{
    Aes256,
    Aes128Compatible,
}
