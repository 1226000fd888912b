/*
 * Stores payroll pay components per school, with soft delete and restore in place of row removal.
 * Lists show only active components, while the single lookup also returns inactive ones so that a
 * restore can find them. Inserts and full updates write the row and then log it for sync.
 * Deactivate and restore share one routine: it opens a transaction, checks the current state,
 * flips IsActive and logs the sync change. When a history repository was supplied, it also appends
 * a history entry before committing.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Repository for the paycomponents table.
/// </summary>
public class PayComponentRepository : IPayComponentRepository
{
    private readonly IDataAccess _db;
    private readonly IIdGenerator _ids;
    private readonly ISyncTracker _sync;
    /// <summary>
    /// Optional; when null, activation changes are still saved and synced but leave no payroll
    /// history.
    /// </summary>
    private readonly IPayrollHistoryRepository? _history;

    private const string ConnName = "Default";
    /// <summary>
    /// Shared column list, joined at compile time into each const SELECT string.
    /// </summary>
    private const string Cols = "Id, SchoolId, ComponentCode, ComponentName, ComponentType, CalculationMethod, DefaultValue, IsTaxable, IsActive, SortOrder";

    public PayComponentRepository(
        IDataAccess db,
        IIdGenerator ids,
        ISyncTracker sync,
        IPayrollHistoryRepository? history = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _ids = ids ?? throw new ArgumentNullException(nameof(ids));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        _history = history;
    }

    public async Task<IEnumerable<PayComponent>> GetBySchoolAsync(long schoolId)
    {
        const string sql = "SELECT " + Cols + " FROM paycomponents WHERE SchoolId = @SchoolId AND IsActive = 1 ORDER BY SortOrder, ComponentName;";
        return await _db.LoadDataAsync<PayComponent, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    public async Task<PayComponent?> GetByIdAsync(long schoolId, long id)
    {
        const string sql = "SELECT " + Cols + " FROM paycomponents WHERE SchoolId = @SchoolId AND Id = @Id;";
        var result = await _db.LoadDataAsync<PayComponent, object>(sql, new { SchoolId = schoolId, Id = id }, ConnName);
        return result.FirstOrDefault();
    }

    public async Task<long> InsertAsync(long schoolId, PayComponent component)
    {
        if (component == null) throw new ArgumentNullException(nameof(component));
        component.SchoolId = schoolId;
        // A caller-supplied positive Id is kept; only 0 or a negative Id draws a new key from the
        // generator.
        if (component.Id <= 0) component.Id = await _ids.NextIdAsync("paycomponents", schoolId);

        const string sql = @"
            INSERT INTO paycomponents
                (Id, SchoolId, ComponentCode, ComponentName, ComponentType, CalculationMethod,
                 DefaultValue, IsTaxable, IsActive, SortOrder)
            VALUES
                (@Id, @SchoolId, @ComponentCode, @ComponentName, @ComponentType, @CalculationMethod,
                 @DefaultValue, @IsTaxable, @IsActive, @SortOrder);";

        await _db.SaveDataAsync(sql, component, ConnName);
        try { await _sync.LogChangeAsync("paycomponents", "INSERT", schoolId, component.Id, component); }
        catch { }
        return component.Id;
    }

    public async Task<bool> UpdateAsync(long schoolId, PayComponent component)
    {
        if (component == null) throw new ArgumentNullException(nameof(component));

        // Id and SchoolId in the WHERE clause are read from the component object, whose SchoolId
        // is set from the schoolId argument first.
        component.SchoolId = schoolId;
        const string sql = @"
            UPDATE paycomponents
            SET ComponentCode = @ComponentCode, ComponentName = @ComponentName,
                ComponentType = @ComponentType, CalculationMethod = @CalculationMethod,
                DefaultValue = @DefaultValue, IsTaxable = @IsTaxable,
                IsActive = @IsActive, SortOrder = @SortOrder
            WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _db.SaveDataAsync(sql, component, ConnName);
        try { await _sync.LogChangeAsync("paycomponents", "UPDATE", schoolId, component.Id, component); }
        catch { }
        return true;
    }

    public async Task<bool> DeleteAsync(long schoolId, long id, PayrollActor? actor = null)
        => await SetActiveAsync(schoolId, id, false, actor);

    public async Task<bool> RestoreAsync(long schoolId, long id, PayrollActor? actor = null)
        => await SetActiveAsync(schoolId, id, true, actor);

    private async Task<bool> SetActiveAsync(long schoolId, long id, bool active, PayrollActor? actor)
    {
        await using var tx = _db.BeginTransaction(ConnName);
        var before = await GetByIdAsync(schoolId, id);
        // Returns false, committing the untouched transaction, when the component is missing or
        // already in the requested state; for example, deleting an inactive component returns
        // false and writes nothing.
        if (before == null || before.IsActive == active) { await tx.CommitAsync(); return false; }

        const string sql = "UPDATE paycomponents SET IsActive = @Active WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _db.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId, Active = active }, ConnName);
        // The sync payload holds only Id and the new IsActive value, not the full row.
        try { await _sync.LogChangeAsync("paycomponents", "UPDATE", schoolId, id, new { Id = id, IsActive = active }); }
        catch { }

        if (_history != null)
            await _history.AppendAsync(schoolId, new[] { new PayrollHistoryEntry {
                // Example: deactivating gives EventType ComponentDeactivated, OldValue "True" and
                // NewValue "False", since bool.ToString yields those words. A null actor leaves
                // ChangedBy null and Source "unknown", and each call gets its own BatchId. Notes
                // joins code and name and trims the result, so an empty code with the name Bonus
                // gives "Bonus".
                EventType = active ? "ComponentRestored" : "ComponentDeactivated",
                Field = "Component",
                OldValue = (!active).ToString(), NewValue = active.ToString(),
                ChangedBy = actor?.UserId, Source = actor?.Source ?? "unknown",
                BatchId = Guid.NewGuid().ToString(), ChangedAt = DateTime.UtcNow,
                Notes = (before.ComponentCode + " " + before.ComponentName).Trim()
            }});
        // The commit comes only after the history append, so an exception from AppendAsync leaves
        // the transaction uncommitted.
        await tx.CommitAsync();
        return true;
    }
}
