/*
 * Holds the action names stored in the platform audit log. Each value is written as it stands, so
 * renaming one splits the log between old and new spellings. Values are grouped by prefix:
 * PLATFORM_, SCHOOL_, DEVICE_, ACADEMIC_YEAR_, AUDIT_ and USER_.
 */
namespace ZalsaRen.Library.Models.Platform;

/// <summary>The action vocabulary for PlatformAuditLog. Plain strings come back
/// from MySQL, so there is deliberately no enum — these constants are the single
/// place the spelling lives, and the platform's documentation mirrors them.</summary>
public static class PlatformActions
{
    /// <summary>
    /// Sign-in and password change are the only PLATFORM_ actions.
    /// </summary>
    public const string SignedIn = "PLATFORM_SIGNED_IN";
    public const string PasswordChanged = "PLATFORM_PASSWORD_CHANGED";

    public const string SchoolActivated = "SCHOOL_ACTIVATED";
    public const string SchoolSuspended = "SCHOOL_SUSPENDED";
    public const string SchoolDetailsChanged = "SCHOOL_DETAILS_CHANGED";
    public const string SchoolLogoChanged = "SCHOOL_LOGO_CHANGED";
    public const string SchoolDeleted = "SCHOOL_DELETED";

    /// <summary>
    /// These names omit School, but the stored values begin with SCHOOL_SYNC_.
    /// </summary>
    public const string SyncApproved = "SCHOOL_SYNC_APPROVED";
    public const string SyncRevoked = "SCHOOL_SYNC_REVOKED";

    public const string DeviceRevoked = "DEVICE_REVOKED";
    public const string DeviceRestored = "DEVICE_RESTORED";
    public const string DeviceReplaced = "DEVICE_REPLACED";

    public const string AcademicYearAdded = "ACADEMIC_YEAR_ADDED";
    /// <summary>
    /// AcademicYearMoved is stored as ACADEMIC_YEAR_MADE_CURRENT, so search the log by value, not
    /// by constant name.
    /// </summary>
    public const string AcademicYearMoved = "ACADEMIC_YEAR_MADE_CURRENT";

    public const string AuditViewed = "AUDIT_VIEWED";
    public const string UserBlocked = "USER_BLOCKED";
    public const string UserUnblocked = "USER_UNBLOCKED";

    /// <summary>Logged when an account is flagged to set a new password at next sign-in.</summary>
    public const string UserPasswordReset = "USER_PASSWORD_CHANGE_REQUIRED";
    public const string UserSessionsRevoked = "USER_SESSIONS_REVOKED";

    /// <summary>Logged when a school account is messaged over WhatsApp.</summary>
    public const string UserMessaged = "USER_MESSAGED_WHATSAPP";
}
