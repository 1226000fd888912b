/*
 * Support staff change a client school through these methods: activate it, edit its details or
 * logo, suspend it, approve its syncing, delete it, or move and revoke its handheld devices. Each
 * public method first checks its input. It then writes to the database through IDataAccess, either
 * directly or on one connection and transaction. After the write succeeds it calls AuditAsync and,
 * for most actions, NoteOnSchoolAsync. Failures come back as a PlatformActionResult carrying a
 * resource key and arguments, and are never thrown. Edits to details and logo are also passed to
 * the optional SyncTracker.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.Platform;
using ZalsaRen.Library.Models.Platform;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Platform;

/// <summary>
/// The way for ZalsaRen support to change a school on the production database:
/// activate, edit details and logo, suspend, sync approval, delete, and device changes.
/// Every change is audited against the admin who made it, and most are followed by a note
/// on the school's own feed saying what happened and by whom.
///
/// Deleting a school clears the restricted child tables first, then removes the school row.
/// The audit row is written inside the same transaction, so a failed delete does not leave
/// a claim that it happened.
/// </summary>
public sealed class PlatformProvisioningService : IPlatformProvisioningService
{
    /// <summary>
    /// Every database call in this class names this connection.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>
    /// Child tables the school cannot be deleted past, in the order they are cleared before
    /// the school row itself is deleted.
    /// </summary>
    private static readonly string[] RestrictedChildTables =
    {
        "collections", "payments", "discounts", "posts", "timetableentries",
        "timetables", "schoolfees", "fees", "services", "subjects", "classes"
    };

    /// <summary>What the Level column may hold.</summary>
    private static readonly string[] KnownLevels = { "Primary", "Secondary", "University" };

    private readonly IDataAccess _dataAccess;
    /// <summary>
    /// Used to look up the acting admin's user name and to write audit rows.
    /// </summary>
    private readonly IPlatformAdminRepository _admins;
    private readonly IActivityLogRepository _activityLog;
    private readonly ILogger<PlatformProvisioningService>? _logger;

    /// <summary>
    /// Optional: when wired, edits to a school are recorded so that the school's own
    /// computers pick them up. Without it only the platform sees the change.
    /// </summary>
    private readonly SyncTracker? _changeLog;

    /// <summary>
    /// Only the data access, admin and activity-log dependencies are required. A null logger just
    /// silences logging, because every log call here goes through ?.
    /// </summary>
    public PlatformProvisioningService(IDataAccess dataAccess,
                                       IPlatformAdminRepository admins,
                                       IActivityLogRepository activityLog,
                                       SyncTracker? changeLog = null,
                                       ILogger<PlatformProvisioningService>? logger = null)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _admins = admins ?? throw new ArgumentNullException(nameof(admins));
        _activityLog = activityLog ?? throw new ArgumentNullException(nameof(activityLog));
        _changeLog = changeLog;
        _logger = logger;
    }

    /// <summary>
    /// Marks the school active, puts a schoolregistration row in the chosen year (IsRegistered
    /// and IsActive both 1), dates every undated membership of the school to that same year,
    /// and makes sure a sync-approval row exists for the school.
    /// </summary>
    public async Task<PlatformActionResult> ActivateAsync(
        long schoolId, long academicYearId, long actorId, string? ip)
    {
        // An activation must name both a school and an academic year.
        if (schoolId <= 0)
        {
            return PlatformActionResult.Fail("Admin.Result.SchoolRequired");
        }

        if (academicYearId <= 0)
        {
            return PlatformActionResult.Fail("Admin.Result.YearRequired");
        }

        try
        {
            // The connection and the transaction are disposed on every exit. An early return or an
            // exception before Commit therefore rolls back whatever this method has written so
            // far.
            using var connection = await _dataAccess.OpenConnectionAsync(ConnName);
            using var transaction = connection.BeginTransaction();

            // Both lookups return null when no row matches. They run before any write, so an
            // unknown school or year leaves the database untouched.
            var name = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT SchoolName FROM schools WHERE Id = @SchoolId;",
                new { SchoolId = schoolId }, transaction));

            if (name is null)
            {
                return PlatformActionResult.Fail("Admin.Result.NoSuchSchool", schoolId);
            }

            var yearName = await connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT AcademicYear FROM academicyears WHERE Id = @Id;",
                new { Id = academicYearId }, transaction));

            if (yearName is null)
            {
                return PlatformActionResult.Fail("Admin.Result.NoSuchYear", academicYearId);
            }

            // Only the active flag is set here. The school's other columns and any older-year
            // registrations are left as they are.
            await connection.ExecuteAsync(new CommandDefinition(
                "UPDATE schools SET IsActive = 1 WHERE Id = @SchoolId;",
                new { SchoolId = schoolId }, transaction));

            // Idempotent: switching a school on twice in the same year updates the row the
            // first press wrote instead of adding another one.
            await connection.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO schoolregistration
    (Id, SchoolId, AcademicYearId, IsRegistered, IsActive, LicenceCode)
VALUES (@Id, @SchoolId, @AcademicYearId, 1, 1, @LicenceCode)
ON DUPLICATE KEY UPDATE IsRegistered = 1, IsActive = 1;",
                // A platform registration carries a WEB- licence code, so it is
                // identifiable on sight.
                new
                {
                    Id = SchoolIdPartition.ServerAssignedId(schoolId, academicYearId),
                    SchoolId = schoolId,
                    AcademicYearId = academicYearId,
                    LicenceCode = $"WEB-{schoolId}-{academicYearId}"
                },
                transaction));

            // Only memberships that have no year at all yet are dated to this one.
            var linked = await connection.ExecuteAsync(new CommandDefinition(
                @"UPDATE userschools
   SET AcademicYearId = @AcademicYearId
 WHERE SchoolId = @SchoolId AND AcademicYearId IS NULL;",
                new { SchoolId = schoolId, AcademicYearId = academicYearId }, transaction));

            // An empty approval row if there wasn't one, so the portal can say
            // "registered, awaiting approval" instead of not knowing the school exists.
            await connection.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO schoolsyncapproval (SchoolId, CreatedAt, ApprovedAt, ApprovedBy)
VALUES (@SchoolId, CURRENT_TIMESTAMP(6), NULL, NULL)
ON DUPLICATE KEY UPDATE
    ApprovedAt = schoolsyncapproval.ApprovedAt,
    ApprovedBy = schoolsyncapproval.ApprovedBy;",
                new { SchoolId = schoolId }, transaction));

            // The sync-approval upsert above sets ApprovedAt and ApprovedBy to their own values on
            // a duplicate key. Re-activating a school that was already approved therefore keeps it
            // approved.
            transaction.Commit();

            _logger?.LogInformation(
                "Platform activated school {SchoolId} ({Name}) for year {Year}; {Linked} membership(s) dated.",
                schoolId, name, yearName, linked);

            // Audit and note run after the commit, outside the transaction. Both swallow their own
            // errors, so a committed activation is still reported as Ok.
            await AuditAsync(actorId, "SCHOOL_ACTIVATED", schoolId, ip,
                $"Activated {name} for {yearName}");
            await NoteOnSchoolAsync(schoolId, actorId, $"School activated for {yearName} by ZalsaRen support");

            // linked is the number of userschools rows just dated. For example, 3 rows gives
            // ActivatedWithMemberships with the name, the year and 3; 0 rows gives the plain
            // Activated key.
            return linked > 0
                ? PlatformActionResult.Ok("Admin.Result.ActivatedWithMemberships", name, yearName, linked)
                : PlatformActionResult.Ok("Admin.Result.Activated", name, yearName);
        }
        catch (Exception error)
        {
            _logger?.LogError(error, "Activation failed for school {SchoolId}.", schoolId);
            // The exception message is returned to the caller as the result argument.
            return PlatformActionResult.Fail("Admin.Result.ActivationFailed", error.Message);
        }
    }

    /// <summary>
    /// Validates the name and level, refuses a name another school already uses, then updates the
    /// row. After that it mirrors the same row to the change log, audits with the new name and
    /// notes the edit on the school's feed.
    /// </summary>
    public async Task<PlatformActionResult> UpdateSchoolDetailsAsync(
        long schoolId, SchoolDetailsEdit details, long actorId, string? ip)
    {
        if (schoolId <= 0)
        {
            return PlatformActionResult.Fail("Admin.Result.SchoolRequired");
        }

        // A null edit object gets the same NameRequired result as an empty name.
        if (details is null)
        {
            return PlatformActionResult.Fail("Admin.Result.NameRequired");
        }

        // The name is trimmed before both the uniqueness check and the save, so "  Hill School "
        // is checked and stored as "Hill School".
        var name = (details.SchoolName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return PlatformActionResult.Fail("Admin.Result.NameRequired");
        }

        // A blank level becomes null here and is later saved as "Secondary". Clearing the level
        // therefore resets it rather than emptying the column.
        var level = string.IsNullOrWhiteSpace(details.Level) ? null : details.Level.Trim();

        // The match ignores case, but the trimmed text is stored as typed, so "primary" passes and
        // is saved in lower case.
        if (level is not null && !KnownLevels.Contains(level, StringComparer.OrdinalIgnoreCase))
        {
            return PlatformActionResult.Fail("Admin.Result.UnknownLevel", level);
        }

        try
        {
            // Id <> @SchoolId leaves the school itself out, so saving a form with its name
            // unchanged is not refused as a duplicate.
            var taken = await _dataAccess.LoadDataAsync<long, object>(
                "SELECT Id FROM schools WHERE SchoolName = @Name AND Id <> @SchoolId LIMIT 1;",
                new { Name = name, SchoolId = schoolId }, ConnName);

            if (taken.Count > 0)
            {
                return PlatformActionResult.Fail("Admin.Result.NameInUse", name);
            }

            // The same anonymous row feeds both the UPDATE and the change log, so the school's
            // computers receive exactly the normalised values saved here. Address stays an empty
            // string when blank, while the other optional fields become null through Blank.
            var row = new
            {
                Id = schoolId,
                SchoolName = name,
                Address = (details.Address ?? string.Empty).Trim(),
                Telephone = Blank(details.Telephone),
                Email = Blank(details.Email),
                Motto = Blank(details.Motto),
                Level = level ?? "Secondary"
            };

            var affected = await _dataAccess.SaveDataAsync(
                @"UPDATE schools
                     SET SchoolName = @SchoolName, Address = @Address, Telephone = @Telephone,
                         Email = @Email, Motto = @Motto, Level = @Level
                   WHERE Id = @Id;", row, ConnName);

            // Zero affected rows is reported as an unknown school.
            if (affected == 0)
            {
                return PlatformActionResult.Fail("Admin.Result.NoSuchSchool", schoolId);
            }

            // The change is logged only after the update has succeeded.
            if (_changeLog is not null)
            {
                await _changeLog.LogChangeAsync("schools", "UPDATE", schoolId, schoolId, row);
            }
            else
            {
                _logger?.LogWarning(
                    "School {SchoolId} was edited with no change log wired up: its own computers will not see this.",
                    schoolId);
            }

            await AuditAsync(actorId, "SCHOOL_DETAILS_CHANGED", schoolId, ip, name);
            await NoteOnSchoolAsync(schoolId, actorId, "School details changed by ZalsaRen support");

            return PlatformActionResult.Ok("Admin.Result.DetailsSaved", name);
        }
        catch (Exception error)
        {
            _logger?.LogError(error, "Saving details failed for school {SchoolId}.", schoolId);
            return PlatformActionResult.Fail("Admin.Result.DetailsFailed", error.Message);
        }
    }

    /// <summary>
    /// Sets schools.LogoUrl to a bare file name. Null clears it.
    /// </summary>
    public async Task<PlatformActionResult> UpdateSchoolLogoAsync(
        long schoolId, string? fileName, long actorId, string? ip)
    {
        if (schoolId <= 0)
        {
            return PlatformActionResult.Fail("Admin.Result.SchoolRequired");
        }

        // Whitespace-only input becomes null, which clears the logo.
        var cleaned = Blank(fileName);

        // For example, "crest.png" is accepted, while "img/crest.png", "..\\crest.png" or
        // "a..b.png" are refused. Any "..", even inside the name, is enough to refuse it.
        if (cleaned is not null && (cleaned.Contains('/') || cleaned.Contains('\\') || cleaned.Contains("..")))
        {
            // A file name the school's installation should find by itself, not a path.
            return PlatformActionResult.Fail("Admin.Result.LogoFailed", fileName!);
        }

        try
        {
            // Only Id and LogoUrl go to both the UPDATE and the change log, so the school's
            // computers receive just the logo column.
            var row = new { Id = schoolId, LogoUrl = cleaned };

            var affected = await _dataAccess.SaveDataAsync(
                "UPDATE schools SET LogoUrl = @LogoUrl WHERE Id = @Id;",
                row, ConnName);

            if (affected == 0)
            {
                return PlatformActionResult.Fail("Admin.Result.NoSuchSchool", schoolId);
            }

            if (_changeLog is not null)
            {
                await _changeLog.LogChangeAsync("schools", "UPDATE", schoolId, schoolId, row);
            }
            else
            {
                _logger?.LogWarning(
                    "School {SchoolId} had its logo changed with no change log wired up: its own computers will not see this.",
                    schoolId);
            }

            // A cleared logo is audited with the text "cleared" in place of a file name.
            await AuditAsync(actorId, "SCHOOL_LOGO_CHANGED", schoolId, ip, cleaned ?? "cleared");
            await NoteOnSchoolAsync(schoolId, actorId,
                $"School logo {(cleaned is null ? "removed" : "changed")} by ZalsaRen support");

            return PlatformActionResult.Ok(cleaned is null ? "Admin.Result.LogoCleared" : "Admin.Result.LogoSaved");
        }
        catch (Exception error)
        {
            _logger?.LogError(error, "Saving the logo failed for school {SchoolId}.", schoolId);
            return PlatformActionResult.Fail("Admin.Result.LogoFailed", error.Message);
        }
    }

    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Suspending only clears schools.IsActive and leaves registrations alone. A school still
    /// registered for the current year then classifies as Suspended in SchoolLifecycle, not
    /// AwaitingActivation.
    /// </summary>
    public async Task<PlatformActionResult> SuspendAsync(long schoolId, long actorId, string? ip)
    {
        try
        {
            var affected = await _dataAccess.SaveDataAsync(
                "UPDATE schools SET IsActive = 0 WHERE Id = @SchoolId;",
                new { SchoolId = schoolId }, ConnName);

            // There is no separate id check; an id that matches no row ends here as NoSuchSchool.
            if (affected == 0)
            {
                return PlatformActionResult.Fail("Admin.Result.NoSuchSchool", schoolId);
            }

            await AuditAsync(actorId, "SCHOOL_SUSPENDED", schoolId, ip, "Suspended");
            await NoteOnSchoolAsync(schoolId, actorId, "School suspended by ZalsaRen support");

            return PlatformActionResult.Ok("Admin.Result.Suspended");
        }
        catch (Exception error)
        {
            _logger?.LogError(error, "Suspend failed for school {SchoolId}.", schoolId);
            return PlatformActionResult.Fail("Admin.Result.SuspendFailed", error.Message);
        }
    }

    /// <summary>
    /// Deletes a school after the admin has typed its school code to confirm. A school that
    /// still has unrevoked devices is refused. The restricted child tables are cleared first,
    /// then the school row; the audit row is written inside the same transaction and carries
    /// the number of students and staff records the school had.
    /// </summary>
    public async Task<PlatformActionResult> DeleteSchoolAsync(
        long schoolId, string confirmSchoolCode, long actorId, string? ip)
    {
        // The checks run in this order: id, existence, typed code, live devices. Only then are
        // counts taken and the transaction opened, so every refusal happens before anything is
        // written.
        if (schoolId <= 0)
        {
            return PlatformActionResult.Fail("Admin.Result.SchoolRequired");
        }

        try
        {
            var header = await _dataAccess.LoadDataAsync<SchoolHeader, object>(
                "SELECT Id, SchoolCode, SchoolName FROM schools WHERE Id = @SchoolId;",
                new { SchoolId = schoolId }, ConnName);

            var school = header.FirstOrDefault();

            if (school is null)
            {
                return PlatformActionResult.Fail("Admin.Result.NoSuchSchool", schoolId);
            }

            // The typed code is trimmed and compared without regard to case. For example, " abc12
            // " confirms a school whose code is "ABC12".
            if (!string.Equals(school.SchoolCode, confirmSchoolCode?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return PlatformActionResult.Fail("Admin.Result.DeleteCodeMismatch", school.SchoolCode);
            }

            // Only devices whose RevokedAt is still null block the delete. Revoking each one
            // through SetDeviceRevocationAsync lets the delete go ahead.
            var live = (await _dataAccess.LoadDataAsync<int, object>(
                "SELECT COUNT(*) FROM deviceregistry WHERE SchoolId = @SchoolId AND RevokedAt IS NULL;",
                new { SchoolId = schoolId }, ConnName)).FirstOrDefault();

            if (live > 0)
            {
                return PlatformActionResult.Fail("Admin.Result.DeleteHasDevices", live);
            }

            // The counts only feed the audit text, the log and the result. CountAsync turns any
            // failure into 0, so counting can never stop a delete.
            var students = await CountAsync("students", schoolId);
            var employees = await CountAsync("employees", schoolId);

            // The finally below disposes this transaction on every path out of the inner block.
            // That includes the NoSuchSchool return and any exception, and in those cases no
            // commit is made.
            var transaction = _dataAccess.BeginTransaction(ConnName);

            try
            {
                // The audit row is written into the same transaction, so what is committed is
                // exactly the delete together with its own record of having happened.
                await _admins.WriteAuditAsync(new PlatformAuditEntry
                {
                    PlatformUserId = actorId,
                    ActionType = "SCHOOL_DELETED",
                    TargetSchoolId = schoolId,
                    Description = $"Deleted {school.SchoolName} ({school.SchoolCode}), " +
                                  $"including {students} student(s) and {employees} staff record(s).",
                    IpAddress = ip is { Length: > 50 } ? ip[..50] : ip
                });

                // Tables are cleared one by one in the order of RestrictedChildTables. A table
                // with no rows for the school simply deletes nothing.
                foreach (var table in RestrictedChildTables)
                {
                    // The table names come from the fixed list above, never from input.
                    await _dataAccess.SaveDataAsync(
                        "DELETE FROM " + table + " WHERE SchoolId = @SchoolId;",
                        new { SchoolId = schoolId }, ConnName);
                }

                var affected = await _dataAccess.SaveDataAsync(
                    "DELETE FROM schools WHERE Id = @SchoolId;", new { SchoolId = schoolId }, ConnName);

                // Zero rows here means the school row disappeared after the header was read. The
                // return leaves the transaction uncommitted for the finally block.
                if (affected == 0)
                {
                    return PlatformActionResult.Fail("Admin.Result.NoSuchSchool", schoolId);
                }

                await transaction.CommitAsync(default);

                // Logged at warning level after the commit, with the code, name and counts, so the
                // log holds a record of the delete.
                _logger?.LogWarning(
                    "SCHOOL_DELETED: id={SchoolId} code={Code} name={Name} by admin {ActorId} from {Ip}; " +
                        "{Students} student(s), {Employees} staff record(s).",
                    schoolId, school.SchoolCode, school.SchoolName, actorId, ip, students, employees);

                return PlatformActionResult.Ok("Admin.Result.SchoolDeleted", school.SchoolName, students, employees);
            }
            finally
            {
                if (transaction is not null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }
        catch (Exception error)
        {
            _logger?.LogError(error, "Delete failed for school {SchoolId}.", schoolId);
            // The exception is only logged here; the result carries no message, unlike the other
            // methods' failures.
            return PlatformActionResult.Fail("Admin.Result.DeleteFailed");
        }
    }

    /// <summary>
    /// 0 on any failure at all: a count that cannot be taken is reported as zero rather than
    /// failing the delete the admin asked for.
    /// </summary>
    private async Task<int> CountAsync(string table, long schoolId)
    {
        // The table name cannot be bound as a parameter, so it is checked as an identifier first.
        if (!SyncReplayEngine.IsSafeIdentifier(table))
        {
            return 0;
        }

        try
        {
            var rows = await _dataAccess.LoadDataAsync<int, object>(
                "SELECT COUNT(*) FROM `" + table + "` WHERE SchoolId = @SchoolId;",
                new { SchoolId = schoolId }, ConnName);

            // With no rows, FirstOrDefault gives 0.
            return rows.FirstOrDefault();
        }
        catch (Exception error)
        {
            _logger?.LogDebug(error, "Could not count {Table} for school {SchoolId}.", table, schoolId);
            return 0;
        }
    }

    /// <summary>
    /// Upserts the school's approval row. It writes an audit entry but no note on the school's
    /// feed. The id is not checked first, so the row is written for whatever id is passed.
    /// </summary>
    public async Task<PlatformActionResult> SetSyncApprovalAsync(
        long schoolId, bool approved, long actorId, string? ip)
    {
        try
        {
            // An admin who cannot be found is recorded as "platform".
            var actor = await _admins.GetByIdAsync(actorId);
            var approvedBy = actor?.UserName ?? "platform";

            // Unlike the upsert in ActivateAsync, VALUES() here overwrites both columns. Approving
            // stamps the UTC time and the admin; withdrawing sets both to null, and Classify then
            // reads an active, registered school as Registered instead of Live.
            await _dataAccess.SaveDataAsync(
                @"INSERT INTO schoolsyncapproval (SchoolId, CreatedAt, ApprovedAt, ApprovedBy)
VALUES (@SchoolId, CURRENT_TIMESTAMP(6), @ApprovedAt, @ApprovedBy)
ON DUPLICATE KEY UPDATE ApprovedAt = VALUES(ApprovedAt), ApprovedBy = VALUES(ApprovedBy);",
                new
                {
                    SchoolId = schoolId,
                    ApprovedAt = approved ? (DateTime?)DateTime.UtcNow : null,
                    ApprovedBy = approved ? approvedBy : null
                }, ConnName);

            await AuditAsync(actorId, approved ? "SCHOOL_SYNC_APPROVED" : "SCHOOL_SYNC_REVOKED",
                schoolId, ip, approved ? "Approved for sync" : "Sync approval withdrawn");

            return PlatformActionResult.Ok(approved ? "Admin.Result.SyncApproved" : "Admin.Result.SyncWithdrawn");
        }
        catch (Exception error)
        {
            _logger?.LogError(error, "Sync approval change failed for school {SchoolId}.", schoolId);
            return PlatformActionResult.Fail("Admin.Result.SyncChangeFailed", error.Message);
        }
    }

    /// <summary>
    /// Moves this school's ordinals from a lost handheld to its replacement by updating
    /// DeviceId in place on `deviceregistry`, clearing any revocation. Refused when the new id
    /// already has rows for this school, so pressing it again is not a merge.
    /// </summary>
    public async Task<PlatformActionResult> ReplaceDeviceAsync(
        long schoolId, string oldDeviceId, string newDeviceId, long actorId, string? ip)
    {
        // An id that is empty or only whitespace on either side gives DeviceRequired.
        if (string.IsNullOrWhiteSpace(oldDeviceId) || string.IsNullOrWhiteSpace(newDeviceId))
        {
            return PlatformActionResult.Fail("Admin.Result.DeviceRequired");
        }

        // Both ids are trimmed before comparison and before use in the SQL.
        oldDeviceId = oldDeviceId.Trim();
        newDeviceId = newDeviceId.Trim();

        // The comparison is ordinal, so ids differing only in case count as different devices.
        if (string.Equals(oldDeviceId, newDeviceId, StringComparison.Ordinal))
        {
            return PlatformActionResult.Fail("Admin.Result.DeviceSameId");
        }

        try
        {
            await _admins.GetByIdAsync(actorId);

            // This collects the ordinals the replacement id already holds for this school.
            var occupied = await _dataAccess.LoadDataAsync<int, object>(
                @"SELECT Ordinal FROM deviceregistry
 WHERE SchoolId = @SchoolId AND DeviceId = @DeviceId;",
                new { SchoolId = schoolId, DeviceId = newDeviceId }, ConnName);

            if (occupied.Count > 0)
            {
                // The ordinals are listed in the message, for example "3, 7".
                return PlatformActionResult.Fail("Admin.Result.DeviceTargetInUse", newDeviceId, string.Join(", ", occupied));
            }

            // Every row of the old id for this school moves, and its revocation is cleared. A lost
            // handheld that had been revoked thus returns to service under the new id.
            var affected = await _dataAccess.SaveDataAsync(
                @"UPDATE deviceregistry
   SET DeviceId = @NewDeviceId, RevokedAt = NULL, RevokedBy = NULL
 WHERE SchoolId = @SchoolId AND DeviceId = @OldDeviceId;",
                new { SchoolId = schoolId, OldDeviceId = oldDeviceId, NewDeviceId = newDeviceId }, ConnName);

            // Zero rows means the old id has no rows for this school.
            if (affected == 0)
            {
                return PlatformActionResult.Fail("Admin.Result.NoSuchDevice", oldDeviceId);
            }

            // affected is the number of ordinals moved, and it appears in both the audit text and
            // the result.
            await AuditAsync(actorId, "DEVICE_REPLACED", schoolId, ip,
                $"Moved {affected} ordinal(s) from device {oldDeviceId} to {newDeviceId}.");

            return PlatformActionResult.Ok("Admin.Result.DeviceReplaced", affected, oldDeviceId, newDeviceId);
        }
        catch (Exception error)
        {
            _logger?.LogError(error, "Device replacement failed for school {SchoolId}.", schoolId);
            return PlatformActionResult.Fail("Admin.Result.DeviceChangeFailed", error.Message);
        }
    }

    /// <summary>
    /// Counterpart to ReplaceDeviceAsync: a handheld is being taken out of service or coming
    /// back into it. Revoking sets RevokedAt/RevokedBy and keeps DeviceId; restoring clears
    /// those two columns.
    /// </summary>
    public async Task<PlatformActionResult> SetDeviceRevocationAsync(
        long schoolId, string deviceId, bool revoked, long actorId, string? ip)
    {
        // The id is used as passed, without trimming, so it must match deviceregistry exactly.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return PlatformActionResult.Fail("Admin.Result.DeviceRequired");
        }

        try
        {
            // The admin's user name fills RevokedBy, falling back to "platform".
            var actor = await _admins.GetByIdAsync(actorId);

            // Every row of this device for the school changes at once. Revoking a device that is
            // already revoked sets RevokedAt to the new time; restoring sets both columns to null.
            var affected = await _dataAccess.SaveDataAsync(
                @"UPDATE deviceregistry
   SET RevokedAt = @RevokedAt, RevokedBy = @RevokedBy
 WHERE SchoolId = @SchoolId AND DeviceId = @DeviceId;",
                new
                {
                    SchoolId = schoolId,
                    DeviceId = deviceId,
                    RevokedAt = revoked ? (DateTime?)DateTime.UtcNow : null,
                    RevokedBy = revoked ? actor?.UserName ?? "platform" : null
                }, ConnName);

            if (affected == 0)
            {
                return PlatformActionResult.Fail("Admin.Result.NoSuchDevice", deviceId);
            }

            await AuditAsync(actorId, revoked ? "DEVICE_REVOKED" : "DEVICE_RESTORED", schoolId, ip,
                $"{(revoked ? "Revoked" : "Restored")} device {deviceId}");

            // The result carries the number of ordinals changed.
            return PlatformActionResult.Ok(revoked ? "Admin.Result.DeviceRevoked" : "Admin.Result.DeviceRestored", affected);
        }
        catch (Exception error)
        {
            _logger?.LogError(error, "Device revocation failed for school {SchoolId}.", schoolId);
            return PlatformActionResult.Fail("Admin.Result.DeviceChangeFailed", error.Message);
        }
    }

    /// <summary>
    /// Every action except the delete audits through here. The IP is cut to its first 50
    /// characters. Any error is logged and swallowed, so the caller's result never depends on the
    /// audit row.
    /// </summary>
    private async Task AuditAsync(long actorId, string action, long? schoolId, string? ip, string description)
    {
        try
        {
            await _admins.WriteAuditAsync(new PlatformAuditEntry
            {
                PlatformUserId = actorId,
                ActionType = action,
                TargetSchoolId = schoolId,
                Description = description,
                IpAddress = ip is { Length: > 50 } ? ip[..50] : ip
            });
        }
        catch (Exception error)
        {
            // The audit insert is deliberately not the thing that fails the admin's action.
            _logger?.LogWarning(error, "Could not write the platform audit entry for {Action}.", action);
        }
    }

    /// <summary>
    /// One row on the school's own feed, so the people who use the system can see that support
    /// changed something.
    /// </summary>
    private async Task NoteOnSchoolAsync(long schoolId, long actorId, string description)
    {
        try
        {
            // The admin's user name is looked up for each note and shown in brackets after the
            // description, or "platform" if the admin is not found.
            var actor = await _admins.GetByIdAsync(actorId);

            await _activityLog.InsertAsync(new ActivityLog
            {
                SchoolId = schoolId,
                UserId = null, // the acting admin is not a user of the school
                ActivityType = "PLATFORM_ACTION",
                EntityName = "schools",
                EntityId = schoolId,
                Description = $"{description} ({actor?.UserName ?? "platform"})",
                CreatedAt = DateTime.Now
            });
        }
        catch (Exception error)
        {
            // Like AuditAsync, a failed note never changes the action's result.
            _logger?.LogWarning(error, "Could not write the school-visible note for {SchoolId}.", schoolId);
        }
    }

    /// <summary>
    /// Dapper fills this from the Id, SchoolCode and SchoolName columns of the delete's header
    /// query.
    /// </summary>
    private sealed class SchoolHeader
    {
        public long Id { get; set; }
        public string SchoolCode { get; set; } = string.Empty;
        public string SchoolName { get; set; } = string.Empty;
    }
}
