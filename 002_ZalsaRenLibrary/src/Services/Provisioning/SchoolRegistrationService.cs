/*
 * Applies a verified activation key to the local database in a fixed order: clock check, key
 * decode, then read-only refusals for a replayed nonce, a taken Id range, a taken username and a
 * different current academic year, and only once all of these pass, the writes. Rows are written
 * through IDataAccess with ids taken from the key or derived from SchoolIdPartition, and
 * idsequence is then seeded so the local engine continues past those ids. Each row this call
 * creates is tracked in a nullable local, and on any exception CompensateAsync deletes those rows
 * child-first. CompleteSchoolProfileAsync is a separate, guarded update of an existing school.
 */
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Licensing;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Licensing;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>
/// Applies an activation key on this computer.
/// </summary>
/// <remarks>
/// <para>
/// The key carries the school (id, code, name, address) and a user
/// (id, username, hash, salt, name, roles). Every one of those is written with its
/// <b>explicit</b> id rather than the one the local engine would generate, because the
/// ids inside the key are partitioned per writer.
/// </para>
/// <para>
/// If the key's Id range is already claimed by a local user — because another account
/// on this computer was created from that same issuance — the key is refused rather
/// than the two users quietly sharing an Id and their records becoming indistinguishable.
/// </para>
/// </remarks>
public sealed class SchoolRegistrationService : ISchoolRegistrationService
{
    /// <summary>
    /// Connection name passed to every IDataAccess call in this class, so all reads and writes go
    /// to the same database.
    /// </summary>
    private const string ConnName = "Default";

    private readonly IActivationKeyService       _keyService;
    private readonly ISystemTimeValidationService _timeValidation;
    private readonly ISchoolRepository           _schoolRepo;
    private readonly IDataAccess                 _dataAccess;
    private readonly IUserProvisioningService    _userProvisioning;
    private readonly ILogger<SchoolRegistrationService>? _logger;

    /// <summary>
    /// Stores the collaborators without null checks; only the logger is optional, and every log
    /// call uses ?. so a null logger just silences logging.
    /// </summary>
    public SchoolRegistrationService(
        IActivationKeyService        keyService,
        ISystemTimeValidationService timeValidation,
        ISchoolRepository            schoolRepo,
        IDataAccess                  dataAccess,
        IUserProvisioningService     userProvisioning,
        ILogger<SchoolRegistrationService>? logger = null)
    {
        _keyService       = keyService;
        _timeValidation   = timeValidation;
        _schoolRepo       = schoolRepo;
        _dataAccess       = dataAccess;
        _userProvisioning = userProvisioning;
        _logger           = logger;
    }

    #region Activation key path

    /// <summary>
    /// Every refusal comes back as a failed ActivationResult rather than an exception. Only
    /// exceptions from the write phase are caught and turned into DatabaseError after compensation;
    /// exceptions from the checks before the try block reach the caller.
    /// </summary>
    public async Task<ActivationResult> ActivateFromKeyAsync(string activationKey)
    {
        // Clock tamper guard — block activation if the system date is backdated.
        if (await _timeValidation.IsBackdatedAsync())
        {
            _logger?.LogWarning("Activation blocked — system clock appears to be backdated.");
            return ActivationResult.Fail(
                ActivationStatus.ClockTampered,
                "System clock appears to have been set backwards. Correct it and try again.");
        }

        // Decoding and signature checks are delegated to the key service. A result that claims
        // validity but carries no payload is still refused, and the service's own status is passed
        // through.
        ActivationKeyInfo info = _keyService.DecodeAndVerify(activationKey);
        if (!info.IsValid || info.Payload is null)
        {
            return ActivationResult.Fail(info.Status, info.Message ?? "Activation key is not valid.");
        }

        ActivationPayload payload     = info.Payload;
        // A missing fingerprint becomes an empty string, which then goes into the registration's
        // LicenceCode and the activation record's KeyFingerprint.
        string            fingerprint = info.Fingerprint ?? string.Empty;
        LicensedUser      user        = payload.User;
        int               ordinal     = payload.WriterOrdinal;

        // The nonce is compared in its Guid string form against LicenseActivations, which is
        // written only at the very end, so a key counts as used only after a fully successful
        // activation.
        if (await NonceUsedAsync(payload.Nonce))
        {
            return ActivationResult.Fail(
                ActivationStatus.DuplicateNonce,
                "This licence has already been applied on this computer.");
        }

        // Refuse a cross-user collision before writing anything. Two users landing on
        // the same userschools.WriterOrdinal would share one Id range and
        // generate interleaved, indistinguishable Ids.
        long? ordinalHolder = await OrdinalHolderAsync(payload.SchoolId, ordinal);
        // Re-applying a key for the same user passes, because the holder then equals user.Id; only
        // a different user holding this ordinal is refused.
        if (ordinalHolder.HasValue && ordinalHolder.Value != user.Id)
        {
            return ActivationResult.Fail(
                ActivationStatus.OrdinalAlreadyUsed,
                $"Another account on this computer already uses this licence's Id range ({ordinal}). " +
                "Applying it would make both accounts create records with the same Ids. Request a replacement licence.");
        }

        long? usernameOwner = await UserIdForNameAsync(user.UserName);
        // A matching username that belongs to the same Id is allowed, so a repeat activation for
        // the same user is not blocked here. The refusal reuses the DatabaseError status.
        if (usernameOwner.HasValue && usernameOwner.Value != user.Id)
        {
            return ActivationResult.Fail(
                ActivationStatus.DatabaseError,
                $"The username '{user.UserName}' is already in use on this computer by a different account.");
        }

        // One academic year per PC — apply only when the computer already holds
        // schools from the same year, or holds none.
        long? inUse = await CurrentAcademicYearIdAsync();
        // When no year is current (null), any licence gets through, and the first new school then
        // makes its year current via ActivateAcademicYearAsync.
        if (inUse.HasValue && inUse.Value != payload.AcademicYearId)
        {
            // Falls back to the raw id text when the year row is missing; for example, id 7 is
            // shown as "7".
            string inUseName = (await GetAcademicYearByIdAsync(inUse.Value))?.Name ?? inUse.Value.ToString();
            string licensed  = (await GetAcademicYearByIdAsync(payload.AcademicYearId))?.Name
                            ?? payload.AcademicYearId.ToString();
            return ActivationResult.Fail(
                ActivationStatus.AcademicYearNotFound,
                $"This computer is working in {inUseName} and this licence is for {licensed}. " +
                "Every school on one computer shares the same academic year, so applying it would take " +
                $"the schools already set up here out of their year. Request a licence for {inUseName}.");
        }

        // Each holds the id of a row created by this call and stays null for rows that already
        // existed, so compensation deletes only what this call added.
        long? schoolInserted     = null;
        long? regInserted        = null;
        long? userInserted       = null;
        long? userSchoolInserted = null;

        try
        {
            // ---- School ----
            if (await _schoolRepo.GetSchoolByIdAsync(payload.SchoolId) is null)
            {
                // The year is checked only for a new school. This return sits inside the try but
                // before any write, so there is nothing to undo.
                if (await GetAcademicYearByIdAsync(payload.AcademicYearId) is null)
                {
                    return ActivationResult.Fail(
                        ActivationStatus.AcademicYearNotFound,
                        "This licence references an academic year that is not recognised on this installation.");
                }

                // SchoolCode falls back to SCH- plus the id padded to five digits; for example,
                // SchoolId 42 gives "SCH-00042". Properties not set here are inserted with
                // whatever the School object holds by default.
                var school = new School
                {
                    Id         = payload.SchoolId,
                    SchoolCode = string.IsNullOrWhiteSpace(payload.SchoolCode)
                                 ? $"SCH-{payload.SchoolId:D5}"
                                 : payload.SchoolCode,
                    SchoolName = payload.SchoolName,
                    Address    = payload.Address,
                    IsActive   = true,
                };
                // schoolInserted is set only after the insert returns, so a failed insert is never
                // deleted again by compensation.
                await InsertSchoolWithExplicitIdAsync(school);
                schoolInserted = payload.SchoolId;

                // The registration id is assigned inside the helper from
                // SchoolIdPartition.ServerAssignedId. LicenceCode keeps at most the first 16
                // characters of the fingerprint; a shorter fingerprint is stored whole.
                long id = await InsertSchoolRegistrationAsync(new SchoolRegistration
                {
                    SchoolId       = payload.SchoolId,
                    AcademicYearId = payload.AcademicYearId,
                    IsRegistered   = true,
                    IsActive       = true,
                    LicenceCode    = fingerprint.Length >= 16 ? fingerprint[..16] : fingerprint,
                });
                regInserted = id;

                // Clears IsCurrent on every year before marking the licensed one, so exactly one
                // year is current afterwards.
                await ActivateAcademicYearAsync(payload.AcademicYearId);
            }
            else
            {
                // Only the name and address are synced from the key. The code and other fields of
                // an existing school are left untouched, and the update is skipped when neither
                // value differs.
                var existing = await _schoolRepo.GetSchoolByIdAsync(payload.SchoolId)!;
                if (existing is not null)
                {
                    bool changed = existing.SchoolName != payload.SchoolName
                                || existing.Address    != payload.Address;
                    if (changed)
                    {
                        existing.SchoolName = payload.SchoolName;
                        existing.Address    = payload.Address;
                        await _schoolRepo.UpdateSchoolAsync(existing);
                    }
                }
            }

            // ---- Seeded super admin ----
            // Best-effort — a failure here must not undo the activation.
            try
            {
                await _userProvisioning.LinkSeededSuperAdminAsync(payload.SchoolId, payload.AcademicYearId);
            }
            catch (Exception linkEx)
            {
                // The exception is logged and swallowed, so it never reaches the outer catch and
                // triggers no compensation.
                _logger?.LogWarning(linkEx, "Could not link the default super admin.");
            }

            // Lower bound of this writer's Id slice. The userschools row and the userschoolroles
            // rows take ids from sliceLow + 1 upward, and the sequences are seeded from this
            // value.
            long sliceLow = SchoolIdPartition.DeviceSliceLow(payload.SchoolId, ordinal);

            // ---- Licensed user ----
            if (!await UserExistsAsync(user.Id))
            {
                // The user row keeps the Id from the key, not one from the slice. An existing user
                // with that Id is reused as is, without updating its hash or name.
                await InsertUserWithExplicitIdAsync(user);
                userInserted = user.Id;
            }

            if (!await UserSchoolExistsAsync(payload.SchoolId, user.Id))
            {
                // The userschools row always takes sliceLow + 1 and records the ordinal, which is
                // the row OrdinalHolderAsync finds when a later key names the same ordinal.
                long id = await InsertUserSchoolWithExplicitIdAsync(
                    sliceLow + 1, payload.SchoolId, user.Id, payload.AcademicYearId, ordinal);
                userSchoolInserted = id;
            }

            // Both sequences are seeded with sliceLow + 1 even when the rows already existed; the
            // MAX upsert keeps any higher value already stored.
            await SeedSequenceAsync(payload.SchoolId, ordinal, "users",       sliceLow + 1);
            await SeedSequenceAsync(payload.SchoolId, ordinal, "userschools", sliceLow + 1);

            // Roles and the employee record are added only when this call created the userschools
            // link. A repeat activation on an existing link leaves its roles as they are.
            if (userSchoolInserted.HasValue)
            {
                long userSchoolId = userSchoolInserted.Value;

                await InsertUserSchoolRolesAsync(payload.SchoolId, ordinal, userSchoolId, user.RoleIds);

                // Link a staff employee record when the licensed user is not the Super Admin.
                if (!user.RoleIds.Contains(1L))
                {
                    try
                    {
                        await _userProvisioning.CreateStaffEmployeeRecordAsync(
                            payload.SchoolId, userSchoolId, payload.AcademicYearId);
                    }
                    catch (Exception empEx)
                    {
                        // As with the super admin link, a failure here is only logged and does not
                        // roll back the activation.
                        _logger?.LogWarning(empEx, "Could not create employee record for user {UserId}.", user.Id);
                    }
                }
            }

            // Written last, so the nonce is recorded only after everything above succeeded. If
            // this insert throws, the catch removes the rows created above.
            await InsertLicenseActivationAsync(payload, fingerprint);

            // Reached only on success; every failure path returns before recording a heartbeat.
            await _timeValidation.RecordHeartbeatAsync();

            _logger?.LogInformation(
                "Licence applied: user {UserName} (id={UserId}, ordinal={Ordinal}) for school {SchoolId}.",
                user.UserName, user.Id, ordinal, payload.SchoolId);

            return ActivationResult.Ok(payload.SchoolId, payload.AcademicYearId, fingerprint);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Applying licence failed — rolling back partial inserts.");
            // CompensateAsync swallows its own errors, so the caller always receives DatabaseError
            // with the original exception's message.
            await CompensateAsync(schoolInserted, regInserted, userInserted, userSchoolInserted);
            return ActivationResult.Fail(ActivationStatus.DatabaseError, ex.Message);
        }
    }

    #endregion

    #region Public: complete school profile

    /// <summary>
    /// Accepts only a school with a positive Id, then passes the update straight to the repository
    /// and returns its bool result.
    /// </summary>
    public async Task<bool> CompleteSchoolProfileAsync(School school)
    {
        if (school is null) throw new ArgumentNullException(nameof(school));
        if (school.Id <= 0) throw new ArgumentException("School ID is required.", nameof(school));

        return await _schoolRepo.UpdateSchoolAsync(school);
    }

    #endregion

    #region Private: DB inserts

    /// <summary>
    /// Dapper binds the School properties by name, so the row is stored with the Id from the key
    /// rather than one generated by the engine.
    /// </summary>
    private async Task InsertSchoolWithExplicitIdAsync(School s)
    {
        await _dataAccess.SaveDataAsync(@"
            INSERT INTO schools (Id, SchoolCode, SchoolName, Address, LogoUrl,
                                 RegistrationNumber, TaxCode, IsActive, Telephone, Email)
            VALUES (@Id, @SchoolCode, @SchoolName, @Address, @LogoUrl,
                    @RegistrationNumber, @TaxCode, @IsActive, @Telephone, @Email);",
            s, ConnName);
    }

    /// <summary>
    /// IsActive is fixed at 1 in the SQL. A blank or whitespace Email is stored as NULL rather than
    /// an empty string.
    /// </summary>
    private async Task InsertUserWithExplicitIdAsync(LicensedUser u)
    {
        await _dataAccess.SaveDataAsync(@"
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt,
                               FirstName, LastName, Email, IsActive)
            VALUES (@Id, @UserName, @PasswordHash, @PasswordSalt,
                    @FirstName, @LastName, @Email, 1);",
            new
            {
                u.Id,
                u.UserName,
                u.PasswordHash,
                u.PasswordSalt,
                u.FirstName,
                u.LastName,
                Email = string.IsNullOrWhiteSpace(u.Email) ? null : u.Email,
            },
            ConnName);
    }

    /// <summary>
    /// Returns the id it was given, because the caller chooses the row id and nothing is read back.
    /// </summary>
    private async Task<long> InsertUserSchoolWithExplicitIdAsync(
        long id, long schoolId, long userId, long academicYearId, int ordinal)
    {
        await _dataAccess.SaveDataAsync(@"
            INSERT INTO userschools (Id, SchoolId, UserId, AcademicYearId,
                                     IsActive, IsDefaultSchool, WriterOrdinal)
            VALUES (@Id, @SchoolId, @UserId, @AcademicYearId, 1, 1, @WriterOrdinal);",
            new { Id = id, SchoolId = schoolId, UserId = userId, AcademicYearId = academicYearId, WriterOrdinal = ordinal },
            ConnName);
        return id;
    }

    /// <summary>
    /// Duplicate role ids are dropped, and ids count up from one above the slice low. For example,
    /// roles 2, 3, 2 give rows sliceLow+1 and sliceLow+2, and the sequence is then seeded with
    /// sliceLow+2.
    /// </summary>
    private async Task InsertUserSchoolRolesAsync(long schoolId, int ordinal,
        long userSchoolId, IEnumerable<long> roleIds)
    {
        long cursor = SchoolIdPartition.DeviceSliceLow(schoolId, ordinal);
        foreach (long roleId in roleIds.Distinct())
        {
            long id = ++cursor;
            await _dataAccess.SaveDataAsync(@"INSERT INTO userschoolroles (Id, UserSchoolId, RoleId)
                  VALUES (@Id, @UserSchoolId, @RoleId);",
                new { Id = id, UserSchoolId = userSchoolId, RoleId = roleId }, ConnName);
        }
        // With no roles the cursor stays at sliceLow, and that value is what gets seeded.
        await SeedSequenceAsync(schoolId, ordinal, "userschoolroles", cursor);
    }

    /// <summary>
    /// Makes the local engine continue this device's range instead of starting at 1.
    /// </summary>
    private async Task SeedSequenceAsync(long schoolId, int ordinal, string tableName, long lastUsed)
    {
        // Upsert keyed on school, ordinal and table. MAX stops the value from moving backwards:
        // with 105 stored, a new 101 keeps 105, while a new 110 raises it to 110.
        await _dataAccess.SaveDataAsync(@"
            INSERT INTO idsequence (SchoolId, Ordinal, TableName, NextValue)
            VALUES (@SchoolId, @Ordinal, @TableName, @NextValue)
            ON CONFLICT(SchoolId, Ordinal, TableName) DO UPDATE SET
                NextValue = MAX(idsequence.NextValue, excluded.NextValue);",
            new { SchoolId = schoolId, Ordinal = ordinal, TableName = tableName, NextValue = lastUsed },
            ConnName);
    }

    private async Task ActivateAcademicYearAsync(long academicYearId)
    {
        await _dataAccess.SaveDataAsync(@"UPDATE academicyears SET IsCurrent = 0;",
            new { }, ConnName);
        await _dataAccess.SaveDataAsync(
            @"UPDATE academicyears SET IsRegistered = 1, IsCurrent = 1 WHERE Id = @Id;",
            new { Id = academicYearId }, ConnName);
    }

    private async Task<long?> CurrentAcademicYearIdAsync()
    {
        // FirstOrDefault gives 0 when no year is current, so any non-positive result is reported
        // as null.
        long id = (await _dataAccess.LoadDataAsync<long, object>(
            "SELECT Id FROM academicyears WHERE IsCurrent = 1 LIMIT 1;",
            new { }, ConnName)).FirstOrDefault();
        return id > 0 ? id : null;
    }

    private async Task<AcademicYear?> GetAcademicYearByIdAsync(long academicYearId)
    {
        // The AcademicYear column is aliased to Name so it maps onto the model's Name property.
        // Returns null when the id is unknown.
        var rows = await _dataAccess.LoadDataAsync<AcademicYear, object>(
            @"SELECT Id, AcademicYear AS Name, YearStart, YearEnd, IsRegistered, IsCurrent
                             FROM academicyears WHERE Id = @Id LIMIT 1;",
            new { Id = academicYearId }, ConnName);
        return rows.FirstOrDefault();
    }

    private async Task<long> InsertSchoolRegistrationAsync(SchoolRegistration r)
    {
        // Overwrites any Id already on the registration with the partition's server-assigned id
        // for this school and year, and returns it so the caller can record it for compensation.
        r.Id = SchoolIdPartition.ServerAssignedId(r.SchoolId, r.AcademicYearId);
        await _dataAccess.SaveDataAsync(@"
            INSERT INTO schoolregistration (Id, SchoolId, AcademicYearId, IsRegistered, IsActive, LicenceCode)
            VALUES (@Id, @SchoolId, @AcademicYearId, @IsRegistered, @IsActive, @LicenceCode);",
            r, ConnName);
        return r.Id;
    }

    private async Task InsertLicenseActivationAsync(ActivationPayload p, string fingerprint)
    {
        // Timestamps are stored as round-trip "o" strings and the nonce as its Guid string, the
        // same form NonceUsedAsync compares against. A missing expiry is stored as NULL.
        await _dataAccess.SaveDataAsync(@"
            INSERT INTO LicenseActivations
                (SchoolId, UserId, WriterOrdinal, AcademicYearId, KeyFingerprint,
                 Nonce, IssuedAtUtc, ExpiresAtUtc, ActivatedAtUtc)
            VALUES
                (@SchoolId, @UserId, @WriterOrdinal, @AcademicYearId, @KeyFingerprint,
                 @Nonce, @IssuedAtUtc, @ExpiresAtUtc, @ActivatedAtUtc);",
            new
            {
                SchoolId         = p.SchoolId,
                UserId           = p.User.Id,
                WriterOrdinal    = p.WriterOrdinal,
                AcademicYearId   = p.AcademicYearId,
                KeyFingerprint   = fingerprint,
                Nonce            = p.Nonce.ToString(),
                IssuedAtUtc      = p.IssuedAtUtc.ToString("o"),
                ExpiresAtUtc     = p.ExpiresAtUtc?.ToString("o"),
                ActivatedAtUtc   = DateTime.UtcNow.ToString("o"),
            },
            ConnName);
    }

    private async Task<bool> NonceUsedAsync(Guid nonce)
    {
        long n = (await _dataAccess.LoadDataAsync<long, object>(
            "SELECT COUNT(1) FROM LicenseActivations WHERE Nonce = @Nonce;",
            new { Nonce = nonce.ToString() }, ConnName)).FirstOrDefault();
        return n > 0;
    }

    /// <summary>The local user already holding this licence's Id range, or null if none.</summary>
    private async Task<long?> OrdinalHolderAsync(long schoolId, int ordinal)
    {
        var rows = await _dataAccess.LoadDataAsync<long, object>(
            @"SELECT UserId FROM userschools
                             WHERE SchoolId = @SchoolId AND WriterOrdinal = @Ordinal LIMIT 1;",
            new { SchoolId = schoolId, Ordinal = ordinal }, ConnName);
        // Only the first match is returned; an empty result means this ordinal is free for the
        // school.
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>The Id already attached to this username, or null if the name is free.</summary>
    private async Task<long?> UserIdForNameAsync(string userName)
    {
        var rows = await _dataAccess.LoadDataAsync<long, object>(
            "SELECT Id FROM users WHERE UserName = @UserName LIMIT 1;",
            new { UserName = userName }, ConnName);
        return rows.Count > 0 ? rows[0] : null;
    }

    private async Task<bool> UserExistsAsync(long userId)
    {
        // COUNT always yields one row, so FirstOrDefault here is just the count.
        long n = (await _dataAccess.LoadDataAsync<long, object>(
            "SELECT COUNT(1) FROM users WHERE Id = @Id;",
            new { Id = userId }, ConnName)).FirstOrDefault();
        return n > 0;
    }

    private async Task<bool> UserSchoolExistsAsync(long schoolId, long userId)
    {
        long n = (await _dataAccess.LoadDataAsync<long, object>(
            @"SELECT COUNT(1) FROM userschools
                             WHERE SchoolId = @SchoolId AND UserId = @UserId;",
            new { SchoolId = schoolId, UserId = userId }, ConnName)).FirstOrDefault();
        return n > 0;
    }

    /// <summary>
    /// Deletes children before parents: the roles and the userschools link, then the user, the
    /// registration and the school. Only ids passed as non-null are touched, and the first failing
    /// delete stops the rest and is logged rather than thrown.
    /// </summary>
    private async Task CompensateAsync(
        long? schoolId, long? schoolRegId, long? userId, long? userSchoolId)
    {
        try
        {
            if (userSchoolId.HasValue)
            {
                long usid = userSchoolId.Value;
                // Roles are removed by UserSchoolId, which covers every role row inserted for that
                // link.
                await _dataAccess.SaveDataAsync(
                    "DELETE FROM userschoolroles WHERE UserSchoolId = @Id;",
                    new { Id = usid }, ConnName);
                await _dataAccess.SaveDataAsync(
                    "DELETE FROM userschools WHERE Id = @Id;",
                    new { Id = usid }, ConnName);
            }
            if (userId.HasValue)
            {
                long uid = userId.Value;
                await _dataAccess.SaveDataAsync(
                    "DELETE FROM users WHERE Id = @Id;",
                    new { Id = uid }, ConnName);
            }
            if (schoolRegId.HasValue)
            {
                long rid = schoolRegId.Value;
                await _dataAccess.SaveDataAsync(
                    "DELETE FROM schoolregistration WHERE Id = @Id;",
                    new { Id = rid }, ConnName);
            }
            if (schoolId.HasValue)
            {
                long sid = schoolId.Value;
                await _dataAccess.SaveDataAsync(
                    "DELETE FROM schools WHERE Id = @Id;",
                    new { Id = sid }, ConnName);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Compensating rollback failed.");
        }
    }
    #endregion
}
