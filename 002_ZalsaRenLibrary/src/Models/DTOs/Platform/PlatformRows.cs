/*
 * The rows the platform operators' reports read from the central database (schools with their
 * licence and sync standing, devices, sync health, storage, users, activity, failed sign-ins), the
 * school-details form, and the accounts a bulk password reset hands back. Property names follow
 * the column aliases of the queries that fill them.
 */
namespace ZalsaRen.Library.Models.DTOs.Platform;

/// <summary>
/// Every count here is a non-nullable long except HighestOrdinal, a nullable int, so an unset count
/// reads as zero but an unset ordinal stays null.
/// </summary>
public class SchoolAdminRow
{
    public long Id { get; set; }
    public string SchoolCode { get; set; } = string.Empty;
    public string SchoolName { get; set; } = string.Empty;
    public string? Level { get; set; }
    public string? Address { get; set; }
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Motto { get; set; }
    public string? LogoUrl { get; set; }
    public bool IsActive { get; set; }
    public bool RegisteredForCurrentYear { get; set; }
    public string? LicenceCode { get; set; }
    public DateTime? SyncApprovedAt { get; set; }
    public long ActiveDevices { get; set; }
    public long RevokedDevices { get; set; }
    public long Members { get; set; }
    public int? HighestOrdinal { get; set; }
    public long StudentCount { get; set; }
    public long ServerSeq { get; set; }
    public DateTime? LastPullAt { get; set; }
}

/// <summary>
/// There is no active or revoked flag; only RevokedAt and RevokedBy being set tell a revoked device
/// from one still enrolled.
/// </summary>
public class SchoolDeviceRow
{
    public string DeviceId { get; set; } = string.Empty;
    public int Ordinal { get; set; }
    public DateTime EnrolledAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public string? RevokedBy { get; set; }
    public string? HolderUser { get; set; }
    public string? HolderName { get; set; }
    public DateTime? LastPullAt { get; set; }
    public long? LastPullSeq { get; set; }
}

/// <summary>
/// The form has no school id, so the caller must say which school it edits; every field is
/// nullable, and null is a value of its own, not empty text.
/// </summary>
public class SchoolDetailsEdit
{
    public string? SchoolName { get; set; }
    public string? Level { get; set; }
    public string? Address { get; set; }
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Motto { get; set; }
}

/// <summary>
/// Every figure except LastPullAt is a non-nullable long, so an absent figure reads as zero rather
/// than as unknown.
/// </summary>
public class SyncHealthRow
{
    public long SchoolId { get; set; }
    public string SchoolName { get; set; } = string.Empty;
    public long ServerSeq { get; set; }
    public long WorstBacklog { get; set; }
    public long DeviceCount { get; set; }
    public long RevokedDevices { get; set; }
    public long DevicesSyncing { get; set; }
    public DateTime? LastPullAt { get; set; }
    public long PendingLogs { get; set; }
    public long FailedLogs { get; set; }
    public long MaxRetry { get; set; }
    public long ZeroSeqLogs { get; set; }
    public long PrunedThroughSeq { get; set; }
    public long DevicesNeedingSnapshot { get; set; }
}

/// <summary>
/// PhotoBytes is a long, so byte totals beyond the range of an int still fit.
/// </summary>
public class SchoolStorageRow
{
    public long SchoolId { get; set; }
    public string SchoolName { get; set; } = string.Empty;
    public long PhotoCount { get; set; }
    public long PhotoBytes { get; set; }
    public long DeletedPhotos { get; set; }
    public long Students { get; set; }
    public long Employees { get; set; }
    public long SyncLogs { get; set; }
}

/// <summary>
/// Schools and Roles are single strings, not collections, so per-school work has to split them;
/// SchoolCount is held as a separate number.
/// </summary>
public class PlatformUserRow
{
    public long Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? Telephone { get; set; }
    public bool IsActive { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime? CreatedAt { get; set; }
    public string? Schools { get; set; }
    public string? Roles { get; set; }
    public long SchoolCount { get; set; }
    public DateTime? SessionsValidFromUtc { get; set; }
    public string? ContactPhone { get; set; }
    public bool IsWhatsApp { get; set; }
    public DateTime? ContactConfirmedAt { get; set; }
}

/// <summary>
/// SchoolId, UserId and EntityId are all nullable, so an activity need not belong to a school, a
/// user or an entity.
/// </summary>
public class PlatformActivityRow
{
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public long? SchoolId { get; set; }
    public string? SchoolName { get; set; }
    public long? UserId { get; set; }
    public string? UserName { get; set; }
    public string? ActorName { get; set; }
    public string? ActivityType { get; set; }
    public string? EntityName { get; set; }
    public long? EntityId { get; set; }
    public string? Description { get; set; }
    public string? IpAddress { get; set; }
    public string? DeviceName { get; set; }
}

/// <summary>
/// UserId is nullable beside a nullable UserName, so a failure can be stored with no matching
/// account id and even with no name; only Id and CreatedAt always have a value.
/// </summary>
public class SignInFailure
{
    public long Id { get; set; }
    public string? UserName { get; set; }
    public long? UserId { get; set; }
    public long? SchoolId { get; set; }
    public string? Reason { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? Source { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// One row per user name and id pair; UserId is nullable, so failures with no known account can
/// still be grouped under the name alone.
/// </summary>
public class SignInFailureSummary
{
    public string? UserName { get; set; }
    public long? UserId { get; set; }
    public long Failures { get; set; }
    public long DistinctIps { get; set; }
    public DateTime LastAttempt { get; set; }
}

/// <summary>One account of a bulk password reset, with its new password or the problem met.</summary>
public class IssuedPasswordRow
{
    /// <summary>
    /// The type does not stop TempPassword and Problem from both being set or both being null, so a
    /// reader has to check each of them.
    /// </summary>
    public long UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string SchoolName { get; set; } = string.Empty;
    public long SchoolId { get; set; }
    /// <summary>
    /// Nullable, so an account may have no number to send the new password to.
    /// </summary>
    public string? WhatsAppNumber { get; set; }
    public string? TempPassword { get; set; }
    public string? Problem { get; set; }
}
