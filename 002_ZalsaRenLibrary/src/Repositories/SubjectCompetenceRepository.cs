/*
 * Stores the free-text competence lines teachers write against a subject registration in
 * subjectcompetences, each optionally tied to one session. One read lists every row for a
 * registration. The other collapses many registrations into one line each for a report card, where
 * a session-specific line overrides a shared one. Writes take their Id from IIdGenerator, scope
 * every statement by school, and then notify ISyncTracker while ignoring its failures.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Repository implementation for subject competence operations
/// </summary>
public class SubjectCompetenceRepository : ISubjectCompetenceRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public SubjectCompetenceRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>
    /// All competence rows for one subject registration, across every session.
    /// </summary>
    /// <remarks>
    /// Returns session-less (shared) rows too - the caller decides whether to
    /// filter to the current session or show the whole year.
    /// </remarks>
    public async Task<List<SubjectCompetence>> GetByRegistrationIdAsync(long schoolId, long subjectRegistrationId)
    {
        // MySQL sorts NULL first in ascending order, so the shared, session-less rows lead the
        // list, followed by each session's rows.
        var sql = @"
            SELECT Id, SchoolId, SubjectRegistrationId, SessionId, Competence
            FROM subjectcompetences
            WHERE SchoolId = @SchoolId
              AND SubjectRegistrationId = @SubjectRegistrationId
            -- Grouped by session, then insertion order WITHIN the session.
            -- Competence is free text the teacher wrote in a deliberate order, so
            -- sorting it alphabetically would scramble their intent; grouping by
            -- session is the improvement worth making here.
            ORDER BY SessionId, Id;";

        return await _dataAccess.LoadDataAsync<SubjectCompetence, dynamic>(
            sql,
            new { SchoolId = schoolId, SubjectRegistrationId = subjectRegistrationId },
            ConnName);
    }

    public async Task<long> InsertAsync(long schoolId, SubjectCompetence competence)
    {
        // Id and SchoolId are written onto the caller's object, which then serves as both the
        // insert parameter and the logged payload.
        competence.Id = await _idGenerator.NextIdAsync("subjectcompetences", schoolId);
        competence.SchoolId = schoolId;

        var sql = @"
            INSERT INTO subjectcompetences (Id, SchoolId, SubjectRegistrationId, SessionId, Competence)
            VALUES (@Id, @SchoolId, @SubjectRegistrationId, @SessionId, @Competence);";

        // The sync log runs only after the insert returns. A failed insert throws first and leaves
        // nothing logged, although an Id has already been drawn from the generator.
        await _dataAccess.SaveDataAsync(sql, competence, ConnName);
        try { await _syncTracker.LogChangeAsync("subjectcompetences", "INSERT", schoolId, competence.Id, competence); }
        catch { /* sync tracking must never fail the main operation */ }
        return competence.Id;
    }

    public async Task<bool> UpdateAsync(long schoolId, SubjectCompetence competence)
    {
        var sql = "UPDATE subjectcompetences SET Competence = @Competence, SessionId = @SessionId " +
                  "WHERE Id = @Id AND SchoolId = @SchoolId;";

        // Only the four named values are bound, so a line can move to another session or to null
        // (shared). SubjectRegistrationId cannot change here, and the passed object is left
        // unmodified.
        await _dataAccess.SaveDataAsync(sql,
            new { competence.Competence, competence.SessionId, competence.Id, SchoolId = schoolId },
            ConnName);
        try { await _syncTracker.LogChangeAsync("subjectcompetences", "UPDATE", schoolId, competence.Id, competence); }
        catch { /* sync tracking must never fail the main operation */ }
        // Returns true even when no row with this Id exists in the school.
        return true;
    }

    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        var sql = "DELETE FROM subjectcompetences WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        try { await _syncTracker.LogChangeAsync("subjectcompetences", "DELETE", schoolId, id); }
        catch { /* sync tracking must never fail the main operation */ }
        return true;
    }

    /// <summary>
    /// One competence line per subject registration, ready to merge into the report
    /// card's subject collections.
    /// </summary>
    /// <param name="sessionId">
    /// The final selected session (or null for an annual card). On a per-session
    /// card a session-specific line wins over a shared one for the same subject;
    /// on an annual card only the shared (session-less) lines apply.
    /// </param>
    public async Task<Dictionary<long, string>> GetCompetenceMapAsync(
        long schoolId, long? sessionId, IEnumerable<long> subjectRegIds)
    {
        // The list is materialised so it can be counted and bound; an empty set returns an empty
        // map without running a query.
        var ids = subjectRegIds.ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<long, string>();
        }

        // Dapper expands IN @SubjectRegIds into one parameter per id. When sessionId is null,
        // SessionId = NULL is never true in SQL, so only shared rows match, as an annual card
        // needs. The CASE then sorts session rows ahead of shared ones within each registration.
        var sql = @"
            SELECT SubjectRegistrationId, Competence, SessionId
            FROM subjectcompetences
            WHERE SchoolId = @SchoolId
              AND SubjectRegistrationId IN @SubjectRegIds
              AND (SessionId = @SessionId OR SessionId IS NULL)
            ORDER BY SubjectRegistrationId,
                     CASE WHEN SessionId IS NOT NULL THEN 0 ELSE 1 END;";

        // Example: registration 7 with a shared line A and a session-5 line B maps to B when
        // sessionId is 5 and to A when it is null. A registration with no matching row is simply
        // absent from the map.
        var rows = await _dataAccess.LoadDataAsync<CompetenceMapRow, dynamic>(
            sql,
            new { SchoolId = schoolId, SessionId = sessionId, SubjectRegIds = ids },
            ConnName);

        // Because we order so that a session-specific line sorts first, taking
        // the first row per registration is enough to get that precedence.
        return rows
            .GroupBy(r => r.SubjectRegistrationId)
            .ToDictionary(g => g.Key, g => g.First().Competence);
    }

    /// <summary>
    /// Projection row used only by GetCompetenceMapAsync - deliberately not the
    /// full SubjectCompetence model since we don't need Id/SchoolId here.
    /// </summary>
    private record CompetenceMapRow(long SubjectRegistrationId, string Competence, long? SessionId);
}
