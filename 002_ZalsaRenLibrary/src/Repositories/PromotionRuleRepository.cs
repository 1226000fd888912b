/*
 * Saves and reads each class's ordered promotion rules for a school. ReplaceForClassAsync is the
 * only write entry point. It normalises the submitted list, deletes stored active rules that are
 * missing from it, and then updates or inserts each remaining rule through the private helpers.
 * Every insert, update and delete is followed by a change log through ISyncTracker, keyed by
 * table, operation, school and row Id. Reads return only active rules, ordered by RuleOrder with
 * Id as tie-breaker.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using System.Data;

namespace ZalsaRen.Library.Repositories;

/// Promotion rules: parameterised queries only. Multi-row (an ordered rule list
/// per class) — so unlike the single-row preference repositories, Replace* is
/// the idempotent way to save a class's rules: upsert what is there, remove the
/// rest, and re-number RuleOrder to keep the list gap-free.
public class PromotionRuleRepository : IPromotionRuleRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    /// <summary>
    /// Both SELECTs use this list, so the columns read match the PromotionRule properties Dapper
    /// maps into.
    /// </summary>
    private const string Columns =
        "Id, SchoolId, ClassId, RuleOrder, MinAverage, MinSubjectsPassed, Combine, Outcome, Comment, IsActive";

    public PromotionRuleRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IReadOnlyList<PromotionRule>> GetByClassAsync(long schoolId, long classId)
    {
        const string sql = @$"SELECT {Columns} FROM promotionrules
                     WHERE SchoolId = @SchoolId AND ClassId = @ClassId AND IsActive = 1
                     ORDER BY RuleOrder, Id;";
        return await _dataAccess.LoadDataAsync<PromotionRule, object>(
            sql, new { SchoolId = schoolId, ClassId = classId }, ConnName);
    }

    public async Task<IReadOnlyDictionary<long, IReadOnlyList<PromotionRule>>> GetBySchoolAsync(long schoolId)
    {
        const string sql = @$"SELECT {Columns} FROM promotionrules
                     WHERE SchoolId = @SchoolId AND IsActive = 1
                     ORDER BY ClassId, RuleOrder, Id;";
        var rows = await _dataAccess.LoadDataAsync<PromotionRule, object>(sql, new { SchoolId = schoolId }, ConnName);
        // GroupBy keeps the SQL order inside each group, so each class's list is already in
        // RuleOrder. A class with no active rules has no key at all, rather than an empty list.
        return rows.GroupBy(r => r.ClassId).ToDictionary(g => g.Key, g => (IReadOnlyList<PromotionRule>)g.ToList());
    }

    /// Upsert the submitted rules (Id present → update, Id zero → insert), remove
    /// whatever is stored but not submitted, and stamp RuleOrder from list position.
    /// Outcome and Combine are clamped to their known values so a bad submission
    /// can't store garbage the evaluator would have to second-guess.
    public async Task ReplaceForClassAsync(long schoolId, long classId, IReadOnlyList<PromotionRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // The list is a copy, but the rule objects are the caller's own. The loop below and
        // InsertAsync overwrite their fields, including Id.
        var kept = rules.ToList();
        for (int i = 0; i < kept.Count; i++)
        {
            var rule = kept[i];
            rule.SchoolId = schoolId;
            rule.ClassId = classId;
            // List position becomes the order, so the saved list has no gaps. Three submitted
            // rules get 1, 2 and 3, whatever RuleOrder they arrived with.
            rule.RuleOrder = i + 1;
            rule.IsActive = true;
            rule.Comment = (rule.Comment ?? string.Empty).Trim();
            // Any Combine value that IsOr rejects is stored as "And", and any Outcome that
            // IsPromoted rejects is stored as "Repeat".
            rule.Combine = PromotionCombine.IsOr(rule.Combine) ? "Or" : "And";
            rule.Outcome = PromotionOutcomes.IsPromoted(rule.Outcome) ? "Promoted" : "Repeat";
        }

        // Remove stored rules that the form no longer carries.
        var existing = await GetByClassAsync(schoolId, classId);
        // Only active rows were loaded, so inactive stored rules are never deleted here, and an
        // empty submission deletes every active rule for the class. Example: stored Ids 7 and 9,
        // submitted rules with Id 7 and Id 0. Rule 9 is deleted, rule 7 is updated with RuleOrder
        // 1, and the new rule is inserted with RuleOrder 2.
        var keptIds = kept.Where(r => r.Id > 0).Select(r => r.Id).ToHashSet();
        foreach (var gone in existing.Where(r => !keptIds.Contains(r.Id)))
            await DeleteAsync(schoolId, gone.Id);

        var existingIds = existing.Select(r => r.Id).ToHashSet();
        foreach (var rule in kept)
        {
            // A positive Id that is not among the loaded active rules is treated as new.
            // InsertAsync then replaces it with a generated Id rather than updating that row.
            if (rule.Id > 0 && existingIds.Contains(rule.Id))
                await UpdateAsync(schoolId, rule);
            else
                await InsertAsync(schoolId, rule);
        }
    }

    private async Task<long> InsertAsync(long schoolId, PromotionRule rule)
    {
        rule.SchoolId = schoolId;
        // The Id comes from the generator for this table and school, not from the database. It is
        // written back onto the rule object, so the caller sees it.
        rule.Id = await _idGenerator.NextIdAsync("promotionrules", schoolId);
        const string sql = @"INSERT INTO promotionrules
                        (Id, SchoolId, ClassId, RuleOrder, MinAverage, MinSubjectsPassed, Combine, Outcome, Comment, IsActive)
                    VALUES
                        (@Id, @SchoolId, @ClassId, @RuleOrder, @MinAverage, @MinSubjectsPassed, @Combine, @Outcome, @Comment, @IsActive);";
        await _dataAccess.SaveDataAsync(sql, rule, ConnName);
        // Logging runs only after the row is written, and any exception from it is discarded, so
        // the method's result depends only on the SQL.
        try { await _syncTracker.LogChangeAsync("promotionrules", "INSERT", schoolId, rule.Id, rule); } catch { }
        return rule.Id;
    }

    private async Task UpdateAsync(long schoolId, PromotionRule rule)
    {
        // SchoolId is in the WHERE clause and not in the SET list, so a rule keeps its school, and
        // an Id belonging to another school matches no row.
        const string sql = @"UPDATE promotionrules
                       SET ClassId = @ClassId,
                           RuleOrder = @RuleOrder,
                           MinAverage = @MinAverage,
                           MinSubjectsPassed = @MinSubjectsPassed,
                           Combine = @Combine,
                           Outcome = @Outcome,
                           Comment = @Comment,
                           IsActive = @IsActive
                     WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, rule, ConnName);
        try { await _syncTracker.LogChangeAsync("promotionrules", "UPDATE", schoolId, rule.Id, rule); } catch { }
    }

    private async Task DeleteAsync(long schoolId, long id)
    {
        const string sql = "DELETE FROM promotionrules WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        // The delete log carries only the Id, since the row is gone.
        try { await _syncTracker.LogChangeAsync("promotionrules", "DELETE", schoolId, id, new { Id = id }); } catch { }
    }
}
