/*
 * The password protection an exported PDF gets: the passwords, what a reader may do without the
 * owner password, and the strength of the encryption.
 */
namespace ZalsaRen.Windows.Reporting.Renderers.Pdf;

/// <summary>Password settings for an exported PDF.</summary>
public sealed record PdfEncryption
{
    /// <summary>Needed to open the file.</summary>
    public string UserPassword { get; init; } = string.Empty;

    /// <summary>Needed to change the permissions; blank gives one nobody knows.</summary>
    public string? OwnerPassword { get; init; }

    public bool AllowPrinting { get; init; } = true;
    public bool AllowCopying { get; init; }
    public bool AllowEditing { get; init; }
    public PdfEncryptionStrength Strength { get; init; }
}
