/*
 * Holds a sheet of newly issued accounts, each with its temporary password as a plain string,
 * along with who issued them and when, for printing.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Lists;

/// <summary>
/// The accounts just created and their temporary passwords, so the office can
/// hand them out.
/// </summary>
public sealed class UserCredentialListDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    [DisplayName("Issued by")]
    public string IssuedBy { get; set; } = string.Empty;

    /// <summary>
    /// Not initialised, so unless it is set it reads as the default DateTime value.
    /// </summary>
    [DisplayName("Issued on")]
    public DateTime IssuedOn { get; set; }

    public List<UserCredentialLine> Accounts { get; set; } = new();

    [DisplayName("Number of accounts")]
    public int AccountCount => Accounts.Count;

    /// <summary>
    /// Builds a new one-item list holding this document on every read, so a page element that
    /// repeats over a list can show the sheet's header details exactly once.
    /// </summary>
    public List<UserCredentialListDocument> Sheet => [this];
}

/// <summary>
/// One account, and the password it was given.
/// </summary>
public sealed class UserCredentialLine
{
    [DisplayName("Full name")]
    public string FullName { get; set; } = string.Empty;

    [DisplayName("Username")]
    public string UserName { get; set; } = string.Empty;

    [DisplayName("Roles")]
    public string RoleNames { get; set; } = string.Empty;

    [DisplayName("Temporary password")]
    public string TempPassword { get; set; } = string.Empty;
}
