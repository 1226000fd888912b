/*
 * Platform-wide records kept outside any school: an administrator account of the platform
 * (platformadmins), one entry of their audit trail (platformauditlog) and a user's confirmed
 * contact number (usercontacts).
 */
namespace ZalsaRen.Library.Models.Platform;

public class PlatformAdmin
{
    public long Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public bool IsActive { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class PlatformAuditEntry
{
    public long Id { get; set; }
    public long PlatformUserId { get; set; }
    public string ActionType { get; set; } = string.Empty;
    public long? TargetSchoolId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? IpAddress { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class UserContact
{
    public long UserId { get; set; }
    public string? Phone { get; set; }
    public bool IsWhatsApp { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public DateTime? PromptSkippedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
