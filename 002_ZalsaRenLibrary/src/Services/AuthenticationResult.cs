/*
 * Carries the outcome of a sign-in: a success with the user's schools, roles and permissions; a
 * plain failure with a message; or a pending activation that holds the user and school but still
 * counts as not successful. The static factories build each of these shapes. Every collection
 * defaults to an empty array, so callers can enumerate it without a null check.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

/// <summary>
/// Authentication result returned by <see cref="IAuthenticationService"/>.
/// </summary>
public class AuthenticationResult
{
    /// <summary>Whether authentication succeeded.</summary>
    public bool IsSuccess { get; set; }

    /// <summary>The authenticated user (null if failed).</summary>
    public User? User { get; set; }

    /// <summary>User schools (empty if failed).</summary>
    public IEnumerable<UserSchool> UserSchools { get; set; } = Array.Empty<UserSchool>();

    /// <summary>Roles (empty if failed).</summary>
    public IEnumerable<Role> Roles { get; set; } = Array.Empty<Role>();

    /// <summary>Permissions (empty if failed).</summary>
    public IEnumerable<Permission> Permissions { get; set; } = Array.Empty<Permission>();

    /// <summary>Error message (null on success).</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Whether the failure is "right device, not registered in this school yet".
    /// </summary>
    public bool IsPendingActivation { get; set; }

    /// <summary>The school the pending registration is in, when known.</summary>
    public long? PendingSchoolId { get; set; }

    /// <summary>Factory for successful authentication.</summary>
    public static AuthenticationResult Success(
        User user,
        IEnumerable<UserSchool> schools,
        IEnumerable<Role> roles,
        IEnumerable<Permission> permissions)
    {
        // ErrorMessage stays null and IsPendingActivation stays false on success.
        return new AuthenticationResult
        {
            IsSuccess = true,
            User = user,
            UserSchools = schools,
            Roles = roles,
            Permissions = permissions
        };
    }

    /// <summary>Factory for failed authentication.</summary>
    public static AuthenticationResult Failure(string message)
    {
        // User stays null and the collections keep their empty-array defaults.
        return new AuthenticationResult
        {
            IsSuccess = false,
            ErrorMessage = message
        };
    }

    /// <summary>
    /// Factory for the registration-pending outcome. Distinct from
    /// <see cref="Failure"/> so the caller can tell it apart from a plain failure.
    /// </summary>
    public static AuthenticationResult PendingActivation(User user, long schoolId, string message)
    {
        // IsSuccess is false, so a caller that checks only IsSuccess treats this as a failure;
        // IsPendingActivation and PendingSchoolId let it tell the two cases apart.
        return new AuthenticationResult
        {
            IsSuccess = false,
            IsPendingActivation = true,
            User = user,
            PendingSchoolId = schoolId,
            ErrorMessage = message
        };
    }
}
