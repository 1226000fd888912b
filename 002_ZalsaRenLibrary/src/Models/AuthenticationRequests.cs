/*
 * What a person fills in to create an account in an existing school, to register a new school
 * with its first account, and to change their own profile.
 */
namespace ZalsaRen.Library.Models;

/// <summary>
/// Joins an existing school, chosen by `SchoolId`; only `UserName`, `Password` and `FirstName`
/// default to empty strings, and the rest may stay null.
/// </summary>
public class SignUpRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Telephone { get; set; }
    public string? Gender { get; set; }
    public long SchoolId { get; set; }
}

/// <summary>
/// Carries the new school and its first account as one flat object; `SchoolName` and `Address` are
/// the school fields that default to empty strings rather than null.
/// </summary>
public class SchoolSignUpRequest
{
    public string SchoolName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string? Motto { get; set; }
    public string? Description { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? SchoolTelephone { get; set; }
    public string? SchoolEmail { get; set; }
    public string? Level { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Telephone { get; set; }
    public string? Gender { get; set; }
}

/// <summary>
/// Names the user by `UserId` and carries no user name, password or school fields.
/// </summary>
public class UpdateProfileRequest
{
    public long UserId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Telephone { get; set; }
    public string? Gender { get; set; }
    public string? ImageUrl { get; set; }
}
