/*
 * Keeps one pay profile per employee and per-employee overrides of school pay components, and
 * builds a combined pay summary for each employee. Each write opens a transaction on the "Default"
 * connection, reads the current state, inserts or updates, logs the change for sync and then
 * appends audit rows through RecordAsync before committing. Diff and Describe turn the before and
 * after states into text, so the audit shows old and new values. RecordAsync stamps every row of
 * one call with the same actor, source and batch id. GetPaySummaryAsync is read-only: it joins the
 * profile with its grade and lists every active component with any override.
 */
using System.Globalization;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.DTOs.Payroll;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Owns employeepayprofile (1:1 with payrollgrades) and
/// employeecomponentoverrides.
/// </summary>
public class EmployeePayProfileRepository : IEmployeePayProfileRepository
{
    private readonly IDataAccess _db;
    private readonly IIdGenerator _ids;
    private readonly ISyncTracker _sync;
    private readonly IPayrollHistoryRepository _history;
    private const string ConnName = "Default";
    /// <summary>
    /// Text used in audit rows for "no override". Describe also returns it for an enabled override
    /// with no value, so both states read the same.
    /// </summary>
    private const string SchoolDefault = "school default";

    public EmployeePayProfileRepository(
        IDataAccess db,
        IIdGenerator ids,
        ISyncTracker sync,
        IPayrollHistoryRepository history)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _ids = ids ?? throw new ArgumentNullException(nameof(ids));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        _history = history ?? throw new ArgumentNullException(nameof(history));
    }

    // ---------- profile ----------

    /// <summary>Live profile, or null when the employee has none (school default).</summary>
    public async Task<EmployeePayProfile?> GetByEmployeeAsync(long schoolId, long employeeId)
    {
        // Only the active row is read, so an employee whose profile is inactive gets null here,
        // the same as one with no profile.
        const string sql = @"
            SELECT Id, SchoolId, EmployeeId, GradeId, CustomBaseSalary,
                   BankName, BankAccountNumber, EffectiveFrom, IsActive
            FROM employeepayprofile
            WHERE SchoolId = @SchoolId AND EmployeeId = @EmployeeId AND IsActive = 1;";

        var rows = await _db.LoadDataAsync<EmployeePayProfile, object>(
            sql, new { SchoolId = schoolId, EmployeeId = employeeId }, ConnName);
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Unlike GetByEmployeeAsync this includes inactive rows, so UpsertAsync updates a deactivated
    /// profile instead of adding a second one. The ordering picks an active row first, then the
    /// highest Id: with inactive rows 7 and 9 it returns 9, and if row 3 is active it returns 3.
    /// </summary>
    private async Task<EmployeePayProfile?> FindAnyAsync(long schoolId, long employeeId)
    {
        const string sql = @"
            SELECT Id, SchoolId, EmployeeId, GradeId, CustomBaseSalary,
                   BankName, BankAccountNumber, EffectiveFrom, IsActive
              FROM employeepayprofile
             WHERE SchoolId = @SchoolId AND EmployeeId = @EmployeeId
             ORDER BY IsActive DESC, Id DESC;";
        var rows = await _db.LoadDataAsync<EmployeePayProfile, object>(
            sql, new { SchoolId = schoolId, EmployeeId = employeeId }, ConnName);
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Insert or update the one profile a payroll employee may have. Every
    /// field change writes a history row carrying who changed it and where
    /// from.
    /// </summary>
    public async Task<long> UpsertAsync(
        long schoolId, EmployeePayProfile profile, PayrollActor? actor = null)
    {
        if (profile is null) throw new ArgumentNullException(nameof(profile));
        // The schoolId argument always replaces whatever SchoolId the caller set, so the row and
        // its history land in that school.
        profile.SchoolId = schoolId;

        // The read, the write and the history append all run before CommitAsync; if any step
        // throws, the commit is never reached.
        await using var tx = _db.BeginTransaction(ConnName);

        var existing = await FindAnyAsync(schoolId, profile.EmployeeId);

        if (existing is not null)
        {
            // An existing row's Id always wins, so an Id supplied by the caller is ignored on
            // update.
            profile.Id = existing.Id;
            const string updateSql = @"
                UPDATE employeepayprofile
                SET GradeId = @GradeId, CustomBaseSalary = @CustomBaseSalary,
                    BankName = @BankName, BankAccountNumber = @BankAccountNumber,
                    EffectiveFrom = @EffectiveFrom, IsActive = @IsActive
                WHERE Id = @Id AND SchoolId = @SchoolId;";
            // Every column is overwritten from the incoming profile, including IsActive, so
            // passing IsActive false deactivates the profile.
            await _db.SaveDataAsync(updateSql, profile, ConnName);
            // A failing sync log is swallowed so the save and the history row still go ahead.
            try { await _sync.LogChangeAsync("employeepayprofile", "UPDATE", schoolId, profile.Id, profile); } catch { }
        }
        else
        {
            // A new Id is generated only when the caller did not supply a positive one.
            if (profile.Id <= 0) profile.Id = await _ids.NextIdAsync("employeepayprofile", schoolId);
            const string insertSql = @"
                INSERT INTO employeepayprofile
                    (Id, SchoolId, EmployeeId, GradeId, CustomBaseSalary,
                     BankName, BankAccountNumber, EffectiveFrom, IsActive)
                VALUES
                    (@Id, @SchoolId, @EmployeeId, @GradeId, @CustomBaseSalary,
                     @BankName, @BankAccountNumber, @EffectiveFrom, @IsActive);";
            await _db.SaveDataAsync(insertSql, profile, ConnName);
            try { await _sync.LogChangeAsync("employeepayprofile", "INSERT", schoolId, profile.Id, profile); } catch { }
        }

        // existing was read before the write, so Diff compares the stored state with what was just
        // saved. EffectiveFrom is not compared and writes no history row.
        await RecordAsync(schoolId, actor, Diff(existing, profile));

        await tx.CommitAsync();
        return profile.Id;
    }

    /// <summary>
    /// Builds one history row per changed field, all as ProfileCreated when there was no earlier
    /// row and as ProfileChanged otherwise.
    /// </summary>
    private static List<PayrollHistoryEntry> Diff(
        EmployeePayProfile? before, EmployeePayProfile after)
    {
        var rows = new List<PayrollHistoryEntry>();
        bool isNew = before is null;

        void AddRow(string field, string? old, string? current)
        {
            // String equality, so two nulls count as unchanged; for example, a base salary left
            // null on both sides adds no row.
            if (old == current) return;
            rows.Add(new PayrollHistoryEntry
            {
                EventType = isNew ? "ProfileCreated" : "ProfileChanged",
                EmployeeId = after.EmployeeId,
                Field = field,
                OldValue = old,
                NewValue = current,
            });
        }

        // Numbers are formatted with the invariant culture, so equal values always produce equal
        // strings and never show as a change.
        AddRow("BaseSalary", Num(before?.CustomBaseSalary), Num(after.CustomBaseSalary));
        AddRow("GradeId", Num(before?.GradeId), Num(after.GradeId));
        AddRow("BankName", before?.BankName, after.BankName);
        AddRow("BankAccountNumber", before?.BankAccountNumber, after.BankAccountNumber);
        // IsActive is compared only on update; a new profile never gets an IsActive row.
        if (!isNew)
            AddRow("IsActive", before!.IsActive.ToString(), after.IsActive.ToString());

        // A new profile with every tracked field null still gets one bare ProfileCreated row, so
        // the creation is always on record.
        if (isNew && rows.Count == 0)
            rows.Add(new PayrollHistoryEntry { EventType = "ProfileCreated", EmployeeId = after.EmployeeId });

        return rows;
    }

    // ---------- component overrides ----------

    public async Task<IEnumerable<EmployeeComponentOverride>> GetComponentOverridesAsync(
        long schoolId, long employeeId)
    {
        const string sql = @"
            SELECT Id, SchoolId, EmployeeId, ComponentId, OverrideValue, IsEnabled
            FROM employeecomponentoverrides
            WHERE SchoolId = @SchoolId AND EmployeeId = @EmployeeId;";

        return await _db.LoadDataAsync<EmployeeComponentOverride, object>(
            sql, new { SchoolId = schoolId, EmployeeId = employeeId }, ConnName);
    }

    /// <summary>
    /// Starts from paycomponents, so a row comes back even when the employee has no override (Id
    /// null, IsEnabled 1 through COALESCE). It returns null only when the component is not in this
    /// school.
    /// </summary>
    private async Task<OverrideBeforeRow?> ReadOverrideAsync(
        long schoolId, long employeeId, long componentId)
    {
        const string sql = @"
            SELECT o.Id,
                   @EmployeeId AS EmployeeId,
                   c.Id        AS ComponentId,
                   o.OverrideValue,
                   COALESCE(o.IsEnabled, 1) AS IsEnabled,
                   c.ComponentCode,
                   c.ComponentName
              FROM paycomponents c
              LEFT JOIN employeecomponentoverrides o
                     ON o.ComponentId = c.Id
                    AND o.SchoolId    = c.SchoolId
                    AND o.EmployeeId  = @EmployeeId
             WHERE c.SchoolId = @SchoolId AND c.Id = @ComponentId;";

        var rows = await _db.LoadDataAsync<OverrideBeforeRow, object>(
            sql, new { SchoolId = schoolId, EmployeeId = employeeId, ComponentId = componentId }, ConnName);
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Starts from the override, so the component code and name are null when the component row is
    /// missing; ComponentLabel then falls back to the Id.
    /// </summary>
    private async Task<OverrideBeforeRow?> ReadOverrideByIdAsync(long schoolId, long overrideId)
    {
        const string sql = @"
            SELECT o.Id, o.EmployeeId, o.ComponentId, o.OverrideValue, o.IsEnabled,
                   c.ComponentCode, c.ComponentName
              FROM employeecomponentoverrides o
              LEFT JOIN paycomponents c ON c.Id = o.ComponentId AND c.SchoolId = o.SchoolId
             WHERE o.SchoolId = @SchoolId AND o.Id = @Id;";

        var rows = await _db.LoadDataAsync<OverrideBeforeRow, object>(
            sql, new { SchoolId = schoolId, Id = overrideId }, ConnName);
        return rows.FirstOrDefault();
    }

    public async Task<long> UpsertComponentOverrideAsync(
        long schoolId, EmployeeComponentOverride ovr, PayrollActor? actor = null)
    {
        if (ovr is null) throw new ArgumentNullException(nameof(ovr));
        ovr.SchoolId = schoolId;

        await using var tx = _db.BeginTransaction(ConnName);

        // If the component does not exist in this school, before is null, the insert path runs and
        // the old value reads as the school default.
        var before = await ReadOverrideAsync(schoolId, ovr.EmployeeId, ovr.ComponentId);

        // Matches only when a real override row was joined, not just the component.
        if (before?.Id is long existingId)
        {
            ovr.Id = existingId;
            const string updateSql = @"
                UPDATE employeecomponentoverrides
                SET OverrideValue = @OverrideValue, IsEnabled = @IsEnabled
                WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _db.SaveDataAsync(updateSql, ovr, ConnName);
            try { await _sync.LogChangeAsync("employeecomponentoverrides", "UPDATE", schoolId, ovr.Id, ovr); } catch { }
        }
        else
        {
            if (ovr.Id <= 0) ovr.Id = await _ids.NextIdAsync("employeecomponentoverrides", schoolId);
            const string insertSql = @"
                INSERT INTO employeecomponentoverrides
                    (Id, SchoolId, EmployeeId, ComponentId, OverrideValue, IsEnabled)
                VALUES
                    (@Id, @SchoolId, @EmployeeId, @ComponentId, @OverrideValue, @IsEnabled);";
            await _db.SaveDataAsync(insertSql, ovr, ConnName);
            try { await _sync.LogChangeAsync("employeecomponentoverrides", "INSERT", schoolId, ovr.Id, ovr); } catch { }
        }

        // No history row when the effective value did not change.
        var oldValue = before?.Id is null ? SchoolDefault : Describe(before.OverrideValue, before.IsEnabled);
        // Compares described values, not raw fields. An old 1500 and a new 1500.0 both read
        // "1500", and an old disabled 200 and a new disabled 300 both read "off", so neither
        // writes a row. Going from no override to an enabled null value gives "school default" on
        // both sides and writes no row either.
        var newValue = Describe(ovr.OverrideValue, ovr.IsEnabled);
        if (oldValue != newValue)
        {
            await RecordAsync(schoolId, actor, new List<PayrollHistoryEntry>
            {
                new()
                {
                    // An override change is logged as a profile change with Field "Component", and
                    // the component label goes in Notes.
                    EventType = "ProfileChanged",
                    EmployeeId = ovr.EmployeeId,
                    Field = "Component",
                    OldValue = oldValue,
                    NewValue = newValue,
                    Notes = ComponentLabel(before, ovr.ComponentId),
                },
            });
        }

        await tx.CommitAsync();
        return ovr.Id;
    }

    public async Task<bool> DeleteComponentOverrideAsync(
        long schoolId, long overrideId, PayrollActor? actor = null)
    {
        await using var tx = _db.BeginTransaction(ConnName);

        var existing = await ReadOverrideByIdAsync(schoolId, overrideId);
        // A missing override, or one from another school, commits the empty transaction and
        // reports false without touching sync or history.
        if (existing is null)
        {
            await tx.CommitAsync();
            return false;
        }

        const string deleteSql =
            "DELETE FROM employeecomponentoverrides WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _db.SaveDataAsync(deleteSql, new { Id = overrideId, SchoolId = schoolId }, ConnName);
        // The sync payload for a delete carries only the Id.
        try { await _sync.LogChangeAsync("employeecomponentoverrides", "DELETE", schoolId, overrideId, new { Id = overrideId }); } catch { }

        // A removed override is recorded as going back to the school default, with its last
        // described value as the old value.
        await RecordAsync(schoolId, actor, new List<PayrollHistoryEntry>
        {
            new()
            {
                EventType = "ProfileChanged",
                EmployeeId = existing.EmployeeId,
                Field = "Component",
                OldValue = Describe(existing.OverrideValue, existing.IsEnabled),
                NewValue = SchoolDefault,
                Notes = ComponentLabel(existing, existing.ComponentId),
            },
        });

        await tx.CommitAsync();
        return true;
    }

    // ---------- provenance ----------

    private async Task RecordAsync(
        long schoolId, PayrollActor? actor, List<PayrollHistoryEntry> entries)
    {
        // With nothing to record, no batch id is made and no history call is made.
        if (entries.Count == 0) return;

        // One edit session = one batch id, whether it touched two fields or
        // ten.
        string batchId = Guid.NewGuid().ToString();
        // ChangedAt is read per entry, so rows in one batch can differ by a few ticks; BatchId is
        // what groups them.
        foreach (var entry in entries)
        {
            entry.ChangedBy = actor?.UserId;
            // Without an actor, ChangedBy stays null and Source becomes "unknown".
            entry.Source = actor?.Source ?? "unknown";
            entry.BatchId = batchId;
            entry.ChangedAt = DateTime.UtcNow;
        }
        await _history.AppendAsync(schoolId, entries);
    }

    /// <summary>
    /// Disabled always wins over a value. Otherwise the value is written with up to four decimals
    /// and no trailing zeros in the invariant culture, so 1234.50 gives "1234.5" and 12.345678
    /// gives "12.3457", while null gives the school default text.
    /// </summary>
    private static string Describe(double? value, bool enabled)
    {
        if (!enabled) return "off";
        return value.HasValue ? value.Value.ToString("0.####", CultureInfo.InvariantCulture) : SchoolDefault;
    }

    private static string ComponentLabel(OverrideBeforeRow? row, long componentId)
    {
        // When both code and name are null, the joined text is a single space that trims to empty,
        // and the fallback gives for example "Component 42".
        var label = $"{row?.ComponentCode} {row?.ComponentName}".Trim();
        return label.Length > 0 ? label : $"Component {componentId}";
    }

    /// <summary>
    /// A null input gives null, which Diff treats as unchanged against another null.
    /// </summary>
    private static string? Num(long? value) =>
        value?.ToString(CultureInfo.InvariantCulture);
    // ---------- read for employee screens ----------

    /// <summary>
    /// Resolved pay picture for one employee: the assigned grade (if any)
    /// merged with every active pay component (school value / override).
    /// </summary>
    public async Task<EmployeePaySummaryDto?> GetPaySummaryAsync(long schoolId, long employeeId)
    {
        // A custom base salary overrides the grade's; with neither it is 0. For example, custom
        // null and grade 30000 gives 30000, while custom 32000 gives 32000 whatever the grade is.
        const string profileSql = @"
            SELECT
                p.Id            AS ProfileId,
                p.GradeId,
                g.GradeCode,
                g.GradeName,
                COALESCE(p.CustomBaseSalary, COALESCE(g.BaseSalary, 0)) AS BaseSalary,
                p.BankName,
                p.BankAccountNumber
            FROM employeepayprofile p
            LEFT JOIN payrollgrades g ON g.Id = p.GradeId AND g.SchoolId = p.SchoolId
            WHERE p.SchoolId = @SchoolId AND p.EmployeeId = @EmployeeId AND p.IsActive = 1;";

        var profileRows = await _db.LoadDataAsync<EmployeePaySummaryDto, object>(
            profileSql, new { SchoolId = schoolId, EmployeeId = employeeId }, ConnName);
        var dto = profileRows.FirstOrDefault();
        // This method never returns null. With no active profile it still returns a summary with
        // HasProfile false, and the components are still loaded below.
        if (dto is not null)
        {
            dto.HasProfile = true;
        }
        else
        {
            dto = new EmployeePaySummaryDto { HasProfile = false };
        }

        // The LEFT JOIN keeps every active component. A null OverrideId means the school value
        // applies, and a missing override reports IsEnabled as 1.
        const string componentsSql = @"
            SELECT
                c.Id                AS ComponentId,
                c.ComponentCode,
                c.ComponentName,
                c.ComponentType,
                c.CalculationMethod,
                c.DefaultValue,
                o.OverrideValue,
                COALESCE(o.IsEnabled, 1) AS IsEnabled,
                o.Id                AS OverrideId
            FROM paycomponents c
            LEFT JOIN employeecomponentoverrides o
                   ON o.ComponentId = c.Id
                  AND o.EmployeeId  = @EmployeeId
                  AND o.SchoolId    = @SchoolId
            WHERE c.SchoolId = @SchoolId AND c.IsActive = 1
            ORDER BY c.SortOrder, c.ComponentName;";

        var componentRows = await _db.LoadDataAsync<PayComponentWithOverrideDto, object>(
            componentsSql, new { SchoolId = schoolId, EmployeeId = employeeId }, ConnName);
        dto.Components = componentRows.ToList();
        return dto;
    }

    /// <summary>
    /// Row shape shared by both override reads. Id is nullable because ReadOverrideAsync returns
    /// component rows that have no override.
    /// </summary>
    private sealed class OverrideBeforeRow
    {
        public long? Id { get; set; }
        public long EmployeeId { get; set; }
        public long ComponentId { get; set; }
        public double? OverrideValue { get; set; }
        public bool IsEnabled { get; set; }
        public string? ComponentCode { get; set; }
        public string? ComponentName { get; set; }
    }
}
