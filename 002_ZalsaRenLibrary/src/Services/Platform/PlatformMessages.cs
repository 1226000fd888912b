/*
 * Result keys for the platform console, grouped by the action that returns them. Missing-input
 * keys come first, then targets the server could not find, then one or more success keys and a
 * failure key for each action. Each value is the constant's own name under the Admin.Result
 * prefix, so a key added here needs a matching entry in the catalog the UI resolves it through.
 */
namespace ZalsaRen.Library.Services.Platform;

/// <summary>Message keys for what the platform administration surface shows on a fixed label or needs to
/// match in order to react — never for the platform's own strings, which come back as the server sent them
/// Results carrying them come back as <see cref="PlatformActionResult"/>.</summary>
public static class PlatformMessages
{
    /// <summary>
    /// Missing-input keys, one for each kind of id the actions take: school, year and device.
    /// </summary>
    public const string SchoolRequired = "Admin.Result.SchoolRequired";
    public const string YearRequired = "Admin.Result.YearRequired";
    public const string DeviceRequired = "Admin.Result.DeviceRequired";

    /// <summary>A target that doesn't exist as far as the server can see.</summary>
    public const string NoSuchSchool = "Admin.Result.NoSuchSchool";

    /// <summary>The named academic year is not one of this platform's defined years.</summary>
    public const string NoSuchYear = "Admin.Result.NoSuchYear";
    public const string NoSuchDevice = "Admin.Result.NoSuchDevice";

    /// <summary>
    /// Activation has two success keys, so the screen can word an activation that also reports
    /// memberships differently from a bare one.
    /// </summary>
    public const string Activated = "Admin.Result.Activated";
    public const string ActivatedWithMemberships = "Admin.Result.ActivatedWithMemberships";

    /// <summary>The store refused the activation itself (missing year, bad key), with its reason appended.</summary>
    public const string ActivationFailed = "Admin.Result.ActivationFailed";

    /// <summary>
    /// NameRequired, NameInUse and UnknownLevel are narrower than DetailsFailed, so the UI can
    /// point at the field concerned instead of a generic failure.
    /// </summary>
    public const string DetailsSaved = "Admin.Result.DetailsSaved";
    public const string DetailsFailed = "Admin.Result.DetailsFailed";
    public const string NameRequired = "Admin.Result.NameRequired";
    public const string NameInUse = "Admin.Result.NameInUse";
    public const string UnknownLevel = "Admin.Result.UnknownLevel";
    /// <summary>
    /// Setting a logo and clearing one have separate success keys; the clearing case comes from the
    /// logo update given a blank file name.
    /// </summary>
    public const string LogoSaved = "Admin.Result.LogoSaved";
    public const string LogoCleared = "Admin.Result.LogoCleared";
    public const string LogoFailed = "Admin.Result.LogoFailed";

    public const string Suspended = "Admin.Result.Suspended";
    public const string SuspendFailed = "Admin.Result.SuspendFailed";

    /// <summary>
    /// Sync approval is a single on/off switch: it has one success key for each direction and one
    /// failure shared by both.
    /// </summary>
    public const string SyncApproved = "Admin.Result.SyncApproved";
    public const string SyncWithdrawn = "Admin.Result.SyncWithdrawn";
    public const string SyncChangeFailed = "Admin.Result.SyncChangeFailed";

    /// <summary>
    /// Device revocation follows the same shape: one success key for each direction and a shared
    /// failure.
    /// </summary>
    public const string DeviceRevoked = "Admin.Result.DeviceRevoked";
    public const string DeviceRestored = "Admin.Result.DeviceRestored";
    public const string DeviceChangeFailed = "Admin.Result.DeviceChangeFailed";

    public const string DeviceReplaced = "Admin.Result.DeviceReplaced";

    /// <summary>A replacement naming the same id already registered.</summary>
    public const string DeviceSameId = "Admin.Result.DeviceSameId";

    /// <summary>The id the operator named as the replacement already has a registration under it.</summary>
    public const string DeviceTargetInUse = "Admin.Result.DeviceTargetInUse";

    public const string SchoolDeleted = "Admin.Result.SchoolDeleted";

    /// <summary>The typed code did not spell the school's own code.</summary>
    public const string DeleteCodeMismatch = "Admin.Result.DeleteCodeMismatch";

    /// <summary>The school still has registered machines; the operator acts on those first.</summary>
    public const string DeleteHasDevices = "Admin.Result.DeleteHasDevices";

    public const string DeleteFailed = "Admin.Result.DeleteFailed";
}
