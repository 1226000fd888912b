/*
 * Manages a school's subject catalogue. It reads subjects by school, id, option or category,
 * sorted by title where more than one row can match. The single insert and update require a code
 * and a title and reject a code that another subject in the school already uses; the update also
 * requires the subject to exist. The batch insert assigns ids and saves rows one at a time. Every
 * write then reports to the sync tracker and ignores failures there.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;


public class SubjectRepository : ISubjectRepository
{

    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name used by every data access call in this class.
    /// </summary>
    private const string ConnName = "Default";

    public SubjectRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IEnumerable<Subject>> GetSubjectsAsync(long schoolId)
    {
        const string sql = @"
            SELECT Id, SchoolId, OptionId, CategoryId, SubjectCode, SubjectTitle,
                   GceCode, Coefficient, TotalMark, IsActive
            FROM subjects
            WHERE SchoolId = @SchoolId
            ORDER BY SubjectTitle;";

        return await _dataAccess.LoadDataAsync<Subject, dynamic>(sql, new { SchoolId = schoolId }, ConnName, isStoredProcedure: false);
    }

    /// <summary>
    /// Returns null when the id does not exist or belongs to another school.
    /// </summary>
    public async Task<Subject?> GetSubjectByIdAsync(long schoolId, long subjectId)
    {
        const string sql = @"
            SELECT Id, SchoolId, OptionId, CategoryId, SubjectCode, SubjectTitle,
                   GceCode, Coefficient, TotalMark, IsActive
            FROM subjects
            WHERE Id = @Id AND SchoolId = @SchoolId;";

        var rows = await _dataAccess.LoadDataAsync<Subject, dynamic>(
            sql,
            new { Id = subjectId, SchoolId = schoolId },
            ConnName,
            isStoredProcedure: false);

        return rows.FirstOrDefault();
    }

    public async Task<IEnumerable<Subject>> GetSubjectsByOptionAsync(long schoolId, long optionId)
    {
        const string sql = @"
            SELECT Id, SchoolId, OptionId, CategoryId, SubjectCode, SubjectTitle,
                   GceCode, Coefficient, TotalMark, IsActive
            FROM subjects
            WHERE SchoolId = @SchoolId AND OptionId = @OptionId
            ORDER BY SubjectTitle;";

        return await _dataAccess.LoadDataAsync<Subject, dynamic>(
            sql,
            new { SchoolId = schoolId, OptionId = optionId },
            ConnName,
            isStoredProcedure: false);
    }

    public async Task<IEnumerable<Subject>> GetSubjectsByCategoryAsync(long schoolId, long categoryId)
    {
        const string sql = @"
            SELECT Id, SchoolId, OptionId, CategoryId, SubjectCode, SubjectTitle,
                   GceCode, Coefficient, TotalMark, IsActive
            FROM subjects
            WHERE SchoolId = @SchoolId AND CategoryId = @CategoryId
            ORDER BY SubjectTitle;";

        return await _dataAccess.LoadDataAsync<Subject, dynamic>(
            sql,
            new { SchoolId = schoolId, CategoryId = categoryId },
            ConnName,
            isStoredProcedure: false);
    }

    /// <summary>
    /// Checks run in order: null, blank code, blank title, then a code query. No id is drawn until
    /// all of them pass.
    /// </summary>
    public async Task<long> InsertSubjectAsync(long schoolId, Subject subject)
    {
        if (subject is null)
            throw new ArgumentNullException(nameof(subject));

        // IsNullOrWhiteSpace rejects null, empty and whitespace-only codes.
        if (string.IsNullOrWhiteSpace(subject.SubjectCode))
            throw new ArgumentException("Subject code is required.", nameof(subject));

        if (string.IsNullOrWhiteSpace(subject.SubjectTitle))
            throw new ArgumentException("Subject title is required.", nameof(subject));

        // Business rule: subject codes must be unique within a school
        if (await SubjectCodeExistsAsync(schoolId, subject.SubjectCode))
            throw new InvalidOperationException($"Subject with code '{subject.SubjectCode}' already exists.");

        // Overwrites the caller's SchoolId and Id before the row is saved.
        subject.SchoolId = schoolId;
        subject.Id = await _idGenerator.NextIdAsync("subjects", schoolId);

        const string sql = @"
            INSERT INTO subjects (Id, SchoolId, OptionId, CategoryId, SubjectCode, SubjectTitle,
                                  GceCode, Coefficient, TotalMark, IsActive)
            VALUES (@Id, @SchoolId, @OptionId, @CategoryId, @SubjectCode, @SubjectTitle,
                    @GceCode, @Coefficient, @TotalMark, @IsActive);";

        await _dataAccess.SaveDataAsync(sql, subject, ConnName, isStoredProcedure: false);

        try { await _syncTracker.LogChangeAsync("subjects", "INSERT", schoolId, subject.Id, subject); } catch { }

        return subject.Id;
    }

    /// <summary>
    /// Checks run in order: null, then an Id of zero or less, blank code, blank title, whether the
    /// subject exists, and whether another subject uses the code. A missing subject raises
    /// KeyNotFoundException, not InvalidOperationException.
    /// </summary>
    public async Task<bool> UpdateSubjectAsync(long schoolId, Subject subject)
    {
        if (subject is null)
            throw new ArgumentNullException(nameof(subject));

        if (subject.Id <= 0)
            throw new ArgumentException("Invalid subject ID.", nameof(subject));

        if (string.IsNullOrWhiteSpace(subject.SubjectCode))
            throw new ArgumentException("Subject code is required.", nameof(subject));

        if (string.IsNullOrWhiteSpace(subject.SubjectTitle))
            throw new ArgumentException("Subject title is required.", nameof(subject));

        // Business rule: subject must exist before update
        if (!await SubjectExistsAsync(schoolId, subject.Id))
            throw new KeyNotFoundException($"That subject no longer exists.");

        // Business rule: subject codes must be unique within a school
        if (await SubjectCodeExistsAsync(schoolId, subject.SubjectCode, subject.Id))
            throw new InvalidOperationException($"Subject with code '{subject.SubjectCode}' already exists.");

        // The WHERE clause reads @SchoolId from the subject, so this assignment limits the update
        // to the given school.
        subject.SchoolId = schoolId;

        const string sql = @"
            UPDATE subjects
            SET OptionId = @OptionId, CategoryId = @CategoryId,
                SubjectCode = @SubjectCode, SubjectTitle = @SubjectTitle,
                GceCode = @GceCode, Coefficient = @Coefficient,
                TotalMark = @TotalMark, IsActive = @IsActive
            WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(sql, subject, ConnName, isStoredProcedure: false);

        try { await _syncTracker.LogChangeAsync("subjects", "UPDATE", schoolId, subject.Id, subject); } catch { }

        return true;
    }

    /// <summary>
    /// Inserts subjects one by one, assigning each a new ID and the given SchoolId
    /// right before its insert.
    /// </summary>
    public async Task<int> BatchInsertSubjectsAsync(long schoolId, List<Subject> subjects)
    {
        // Returns 0 for null or empty input without any database call.
        if (subjects == null || subjects.Count == 0) return 0;

        const string sql = @"
            INSERT INTO subjects (Id, SchoolId, OptionId, CategoryId, SubjectCode, SubjectTitle,
                                  GceCode, Coefficient, TotalMark, IsActive)
            VALUES (@Id, @SchoolId, @OptionId, @CategoryId, @SubjectCode, @SubjectTitle,
                    @GceCode, @Coefficient, @TotalMark, @IsActive);";

        // Assign schoolId first (callers may not have set it).
        foreach (Subject subject in subjects)
        {
            subject.SchoolId = schoolId;
            subject.Id = await _idGenerator.NextIdAsync("subjects", schoolId);
            // Each row is its own SaveDataAsync call with no shared transaction. An exception ends
            // the loop and propagates before the sync log is written.
            await _dataAccess.SaveDataAsync(sql, subject, ConnName, isStoredProcedure: false);
        }

        try { await _syncTracker.LogBatchChangeAsync("subjects", "INSERT", schoolId, subjects); } catch { }
        // Returns the size of the input list, since every item is inserted or an exception ends
        // the method.
        return subjects.Count;
    }

    public async Task<bool> DeleteSubjectAsync(long schoolId, long subjectId)
    {
        const string sql = @"DELETE FROM subjects WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(
            sql,
            new { Id = subjectId, SchoolId = schoolId },
            ConnName,
            isStoredProcedure: false);

        // As with the other deletes, the sync entry carries only the id.
        try { await _syncTracker.LogChangeAsync("subjects", "DELETE", schoolId, subjectId); } catch { }

        return true;
    }

    public async Task<bool> SubjectExistsAsync(long schoolId, long subjectId)
    {
        const string sql = @"SELECT COUNT(1) FROM subjects WHERE Id = @Id AND SchoolId = @SchoolId;";

        var rows = await _dataAccess.LoadDataAsync<int, dynamic>(
            sql,
            new { Id = subjectId, SchoolId = schoolId },
            ConnName,
            isStoredProcedure: false);

        return rows.FirstOrDefault() > 0;
    }

    /// <summary>
    /// Chooses one of two statements. Exclude is always bound, as 0 when excludeSubjectId is null,
    /// and only the first statement uses it.
    /// </summary>
    public async Task<bool> SubjectCodeExistsAsync(long schoolId, string subjectCode, long? excludeSubjectId = null)
    {
        string sql = excludeSubjectId.HasValue
            ? @"SELECT COUNT(1) FROM subjects WHERE SchoolId = @SchoolId AND SubjectCode = @Code AND Id <> @Exclude;"
            : @"SELECT COUNT(1) FROM subjects WHERE SchoolId = @SchoolId AND SubjectCode = @Code;";

        var rows = await _dataAccess.LoadDataAsync<int, dynamic>(
            sql,
            new { SchoolId = schoolId, Code = subjectCode, Exclude = excludeSubjectId ?? 0L },
            ConnName,
            isStoredProcedure: false);

        // COUNT(1) returns a single row, so any count above zero means the code is taken.
        return rows.FirstOrDefault() > 0;
    }
}
