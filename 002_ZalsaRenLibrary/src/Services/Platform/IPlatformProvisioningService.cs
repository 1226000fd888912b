using System.Threading.Tasks;
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Services.Platform;

/// <summary>Provisioning actions against any school, over one platform admin's connection.
/// Backs the lifecycle buttons of the school editor, the activation key's own
/// validation in particular: <see cref="ActivateAsync"/> runs it server-side and returns ITS warnings (a bad
/// key, a year already in use), because a key the local store mightn't carry is exactly what that validation
/// exists to catch. Fixing everything else about a school
/// goes through the store directly under <c>SchoolOwned</c> replication, to be uploaded by the school's own
/// offline client — the server never edits a school's own name or usernames.</summary>
public interface IPlatformProvisioningService
{
    /// <summary>Records a school as provisioned in this platform — the activation key has already been
    /// accepted into the school's own store and uploaded, so this only marks the school's status, not that.
    /// Every <c>User</c> the school's own account store carries is mirrored into a
    /// <see cref="ZalsaRen.Library.Models.DTOs.Platform.SchoolMembershipPost"/> for <paramref name="academicYearId"/>
    /// — the first visit that school makes downloads nothing further. Call only after the key is accepted
    /// locally.</summary>
    Task<PlatformActionResult> ActivateAsync(long schoolId, long academicYearId, long actorId, string ip);

    /// <summary>Marks the school <c>Suspended</c>, keeping every membership, device and codes file as they
    /// are — what a paused subscription needs, so resuming is the inverse rather than a re-issue of all
    /// credentials at the school. What refuses a suspended school is
    /// <see cref="ZalsaRen.Library.Services.Licensing.ILicenseValidationService.ValidateActivationAsync"/>
    /// (which refuses anything but a live school) and nothing on this server; the school itself discovers
    /// the change at its next successful check-in.</summary>
    Task<PlatformActionResult> SuspendAsync(long schoolId, long actorId, string ip);

    /// <summary>Sets and corrects what a school itself does not own — its contact, address and
    /// year cycle, which it has no user at the school to enter. The school's name, education level, country,
    /// region, city, logo and current year are not this call's to rewrite, and are left as they are. Replaces
    /// the whole snapshot — see <see cref="IPlatformStoreGateway.UpdateSchoolDetailsAsync"/>.</summary>
    Task<PlatformActionResult> UpdateSchoolDetailsAsync(long schoolId, SchoolDetailsEdit details, long actorId, string ip);

    /// <summary>Records that a logo finished uploading to its file store — the bytes themselves do not come
    /// through here. A blank <paramref name="fileName"/> clears the reference.</summary>
    Task<PlatformActionResult> UpdateSchoolLogoAsync(long schoolId, string fileName, long actorId, string ip);

    /// <summary>Deletes a school and everything under it. Both refusals the store gives are reported in the
    /// operator's terms: a typed code that does not spell the school's own is <c>DeleteCodeMismatch</c>, and a
    /// school with registered devices is <c>DeleteHasDevices</c> — the operator revokes or replaces the
    /// machines first.</summary>
    Task<PlatformActionResult> DeleteSchoolAsync(long schoolId, string confirmSchoolCode, long actorId, string ip);

    /// <summary>Lets the school download the bytes of the database snapshot it uploaded and
    /// restore — or withdraws that.</summary>
    Task<PlatformActionResult> SetSyncApprovalAsync(long schoolId, bool approved, long actorId, string ip);

    /// <summary>Locks or unlocks a device without deleting its row: a lost machine stops
    /// authenticating at once, but its history and codes stay on the list.</summary>
    Task<PlatformActionResult> SetDeviceRevocationAsync(long schoolId, string deviceId, bool revoked, long actorId, string ip);

    /// <summary>Moves a registration to a device's replacement id and carries what was recorded against the old
    /// id into the new one, then removes the old id.</summary>
    Task<PlatformActionResult> ReplaceDeviceAsync(long schoolId, string oldDeviceId, string newDeviceId, long actorId, string ip);
}
