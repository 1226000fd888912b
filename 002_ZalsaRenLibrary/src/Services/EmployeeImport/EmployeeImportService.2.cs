/*
 * Carries one bulk staff import. Each employee the page sends arrives as an EmployeeImportInput,
 * and the outcome goes back as an EmployeeImportResult holding how many were imported and one
 * credential for each new account.
 */
using ZalsaRen.Library.Services.Roles;
using ZalsaRen.Library.Services.Passwords;
using ZalsaRen.Library.Services.Permissions;
using Dapper;
namespace ZalsaRen.Library.Services.EmployeeImport;

/// <summary>
/// What the import page sends up for one employee.
/// </summary>
public sealed class EmployeeImportInput
{
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Telephone { get; set; }
    public long? DepartmentId { get; set; }

    /// <summary>
    /// Teaching or non-teaching.
    /// </summary>
    public long? EmploymentTypeId { get; set; }

    /// <summary>
    /// The two names as one, for the places that print a name. Without a last name it is the
    /// first name alone.
    /// </summary>
    public string FullName => string.IsNullOrWhiteSpace(LastName) ? FirstName : FirstName + " " + LastName;

    /// <summary>
    /// FirstName starts as an empty string rather than null, so FullName gives an empty string when
    /// no names were sent at all.
    /// </summary>
    public string FirstName { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
}

public sealed class EmployeeImportResult
{
    public int ImportedCount { get; set; }

    /// <summary>
    /// The username and the password each new account was given.
    /// </summary>
    public List<EmployeeCredential> Credentials { get; set; } = new();
}
