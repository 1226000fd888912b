/*
 * Stores and reads grade-level classes for one school at a time, sending every query and command
 * through the shared data-access layer on the "Default" connection. Reads return plain class rows,
 * rows joined with their option, or per-class counts and fee sums computed in SQL. Single inserts
 * and updates validate the entity, check for an existing row or a clashing code through
 * ClassExistsAsync and ClassCodeExistsAsync, write the row, and then log the change to the sync
 * tracker. Bulk insert and delete hold one connection and transaction for their SQL, and write
 * their sync log entries only after commit; failures in that logging are swallowed.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using System.Data.Common;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Class (Grade Level) Repository implementation
/// Handles all database operations for classes/grade levels
/// </summary>
public class ClassRepository : IClassRepository
{
    /// <summary>
    /// Every SQL statement here goes through this abstraction; only BatchInsertClassesAsync and
    /// DeleteClassAsync ask it for a raw connection, so they can run Dapper calls under their own
    /// transaction.
    /// </summary>
    private readonly IDataAccess _dataAccess;
    /// <summary>
    /// Supplies new class ids per table and school; it is called before the INSERT so the id is
    /// known both for the row and for the sync log.
    /// </summary>
    private readonly IIdGenerator _idGenerator;
    /// <summary>
    /// Receives one change record per written row after the database write has finished; every call
    /// to it is wrapped so its exceptions never reach the caller.
    /// </summary>
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name passed to every data-access call, so all reads and writes in this repository
    /// target the same configured database.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>
    /// The three dependencies are checked here, so a missing one fails at construction rather than
    /// at the first query.
    /// </summary>
    public ClassRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>
    /// Get all classes for a school
    /// </summary>
    public async Task<IEnumerable<Class>> GetClassesAsync(long schoolId)
    {
        // Returns active and inactive classes alike; only the school filter applies.
        const string sql = @"
                SELECT Id, SchoolId, OptionId, ClassCode, ClassName, NextClassId, IsActive
                FROM classes
                WHERE SchoolId = @SchoolId
                ORDER BY ClassCode;";

        // An anonymous object carries the parameters; Dapper binds its property names to the
        // @-placeholders.
        return await _dataAccess.LoadDataAsync<Class, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    /// <summary>
    /// Get a specific class by ID
    /// </summary>
    public async Task<Class?> GetClassByIdAsync(long schoolId, long classId)
    {
        // Filtering by both Id and SchoolId means an id that belongs to another school yields no
        // row.
        const string sql = @"
                SELECT Id, SchoolId, OptionId, ClassCode, ClassName, NextClassId, IsActive
                FROM classes
                WHERE Id = @Id AND SchoolId = @SchoolId;";

        var results = await _dataAccess.LoadDataAsync<Class, object>(sql, new { Id = classId, SchoolId = schoolId }, ConnName);
        // Null when no row matched, either because the id is unknown or because it belongs to a
        // different school.
        return results.FirstOrDefault();
    }

    /// <summary>
    /// Get classes by option ID
    /// </summary>
    public async Task<IEnumerable<Class>> GetClassesByOptionAsync(long schoolId, long optionId)
    {
        // The option must match as well as the school; a class whose OptionId is NULL never
        // matches this filter.
        const string sql = @"
                SELECT Id, SchoolId, OptionId, ClassCode, ClassName, NextClassId, IsActive
                FROM classes
                WHERE SchoolId = @SchoolId AND OptionId = @OptionId
                ORDER BY ClassCode;";

        return await _dataAccess.LoadDataAsync<Class, object>(sql, new { SchoolId = schoolId, OptionId = optionId }, ConnName);
    }

    /// <summary>
    /// Get all classes with option information (joined), ordered by class code.
    /// IsActive is carried on the row.
    /// </summary>
    public async Task<List<ClassesWithOptions>> GetAllClassesWithOptionsAsync(long schoolId)
    {
        // The INNER JOIN drops any class whose OptionId has no matching options row, so this list
        // can be shorter than GetClassesAsync for the same school; Id is aliased to ClassId to fit
        // the DTO.
        const string sql = @"
                SELECT c.Id AS ClassId, c.ClassCode, c.ClassName, c.IsActive, c.OptionId, c.SchoolId,
                       o.OptionCode, o.OptionName
                FROM classes c
                INNER JOIN options o ON c.OptionId = o.Id
                WHERE c.SchoolId = @SchoolId
                ORDER BY c.ClassCode;";

        return await _dataAccess.LoadDataAsync<ClassesWithOptions, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    /// <summary>
    /// Get classes with option information by option ID
    /// </summary>
    public async Task<List<ClassesWithOptions>> GetClassesWithOptionsByOptionAsync(long schoolId, long optionId)
    {
        // Filtering on o.Id is equivalent to filtering on c.OptionId, because the join requires
        // the two to be equal.
        const string sql = @"
                SELECT c.Id AS ClassId, c.ClassCode, c.ClassName, c.IsActive, c.OptionId, c.SchoolId,
                       o.OptionCode, o.OptionName
                FROM classes c
                INNER JOIN options o ON c.OptionId = o.Id
                WHERE c.SchoolId = @SchoolId AND o.Id = @OptionId
                ORDER BY c.ClassCode;";

        return await _dataAccess.LoadDataAsync<ClassesWithOptions, object>(sql, new { SchoolId = schoolId, OptionId = optionId }, ConnName);
    }

    /// <summary>
    /// Get all classes with enrollment and subject statistics in a single query (performance optimized).
    /// Ordered by option name, then class code.
    /// </summary>
    public async Task<List<ClassWithStatsDto>> GetClassesWithStatsAsync(long schoolId, long academicYearId)
    {
        // Each figure is a correlated subquery run once per class row. SubjectCount is not limited
        // to the academic year, while StudentCount and TotalCompulsoryFee are; only fees with
        // IsCompulsory = 1 are summed, and COALESCE turns a class with no such fees into 0 rather
        // than NULL. The LEFT JOIN keeps classes without a matching option with a NULL OptionName,
        // which MySQL sorts first in ascending order.
        const string sql = @"
                SELECT c.Id,
                       c.OptionId,
                       c.ClassCode,
                       c.ClassName,
                       o.OptionName,
                       (SELECT COUNT(1) FROM subjectregistration sr WHERE sr.SchoolId = @SchoolId AND sr.ClassId = c.Id) AS SubjectCount,
                       (SELECT COUNT(1) FROM studentregistration sreg WHERE sreg.SchoolId = @SchoolId AND sreg.ClassId = c.Id AND sreg.AcademicYearId = @AcademicYearId) AS StudentCount,
                       (SELECT COALESCE(SUM(FeeAmount),0) FROM schoolfees sf WHERE sf.SchoolId = @SchoolId AND sf.ClassId = c.Id AND sf.AcademicYearId = @AcademicYearId AND sf.IsCompulsory = 1) AS TotalCompulsoryFee,
                       c.IsActive
                FROM classes c
                LEFT JOIN options o ON c.OptionId = o.Id
                WHERE c.SchoolId = @SchoolId
                -- Ordered by name, not Id. Each device mints Ids from its own slice
                -- of the school's range, so ordering by Id groups classes by which
                -- machine created them rather than by anything the user recognises.
                ORDER BY o.OptionName, c.ClassCode;";

        // Inactive classes are included; the IsActive column is returned so callers can tell them
        // apart.
        return await _dataAccess.LoadDataAsync<ClassWithStatsDto, object>(sql, new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// Get classes enriched with department, subject, student, enrollment, and teacher counts
    /// for the requested academic year. Uses LEFT JOINs so every active class is returned even
    /// when downstream tables have no rows yet.
    /// </summary>
    public async Task<List<ClassEnrollmentStatsDto>> GetClassesWithEnrollmentStatsAsync(long schoolId, long academicYearId)
    {
        // Each child table is aggregated in its own derived table before joining, so every class
        // meets at most one row from each. Joining the raw tables instead would multiply rows: 3
        // subjects and 20 students would give 60 rows per class and inflate both counts. Options
        // and departments are also matched on SchoolId, and COALESCE turns missing names into
        // empty strings and missing counts into 0.
        const string sql = @"
                SELECT c.Id                              AS ClassId,
                       c.ClassCode,
                       c.ClassName,
                       c.OptionId,
                       COALESCE(o.OptionName, '')        AS OptionName,
                       COALESCE(d.DepartmentName, '')    AS DepartmentName,
                       COALESCE(sub.SubjectCount, 0)     AS SubjectCount,
                       COALESCE(stu.StudentCount, 0)     AS StudentCount,
                       COALESCE(enr.EnrollmentCount, 0)  AS EnrollmentCount,
                       COALESCE(tch.TeacherCount, 0)     AS TeacherCount
                FROM classes c
                LEFT JOIN options     o ON o.Id = c.OptionId     AND o.SchoolId = @SchoolId
                LEFT JOIN departments d ON d.Id = o.DepartmentId AND d.SchoolId = @SchoolId

                LEFT JOIN (SELECT ClassId, COUNT(*) AS SubjectCount
                             FROM subjectregistration
                            WHERE SchoolId = @SchoolId
                              AND IsActive = 1
                            GROUP BY ClassId) sub ON sub.ClassId = c.Id

                LEFT JOIN (SELECT ClassId, COUNT(DISTINCT StudentId) AS StudentCount
                             FROM studentregistration
                            WHERE SchoolId       = @SchoolId
                              AND AcademicYearId = @AcademicYearId
                              AND IsActive       = 1
                            GROUP BY ClassId) stu ON stu.ClassId = c.Id

                LEFT JOIN (SELECT ClassId, COUNT(*) AS EnrollmentCount
                             FROM courseenrollment
                            WHERE SchoolId       = @SchoolId
                              AND AcademicYearId = @AcademicYearId
                            GROUP BY ClassId) enr ON enr.ClassId = c.Id

                LEFT JOIN (SELECT ClassId, COUNT(DISTINCT EmployeeId) AS TeacherCount
                             FROM subjectteachers
                            WHERE SchoolId       = @SchoolId
                              AND AcademicYearId = @AcademicYearId
                            GROUP BY ClassId) tch ON tch.ClassId = c.Id

                WHERE c.SchoolId = @SchoolId
                  AND c.IsActive = 1
                ORDER BY d.DepartmentName, o.OptionName, c.ClassCode;";

        // Unlike GetClassesWithStatsAsync, inactive classes are left out, subject and student
        // counts include only IsActive rows, and students are counted distinct: two active
        // registrations of one student in the year give StudentCount 1.
        return await _dataAccess.LoadDataAsync<ClassEnrollmentStatsDto, object>(
            sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId },
            ConnName);
    }

    /// <summary>
    /// Get dependency counts for a class.
    /// Mirrors the DELETE cascade in DeleteClassAsync so the admin and the dependency
    /// review screen can tell users exactly what they are about to lose.
    /// </summary>
    public async Task<ClassDependencies> GetClassDependenciesAsync(long schoolId, long classId)
    {
        // Ten independent scalar subqueries in one SELECT, so the query yields exactly one row.
        // None of the counts is limited to an academic year or to active rows, so they include
        // every year's records for the class.
        const string sql = @"
                SELECT
                  (SELECT COUNT(1) FROM studentregistration  WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS Students,
                  (SELECT COUNT(1) FROM subjectregistration  WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS Subjects,
                  (SELECT COUNT(1) FROM examregistration     WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS Exams,
                  (SELECT COUNT(1) FROM courseenrollment     WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS Marks,
                  (SELECT COUNT(1) FROM schoolfees           WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS SchoolFees,
                  (SELECT COUNT(1) FROM discounts            WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS Discounts,
                  (SELECT COUNT(1) FROM collections          WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS Payments,
                  (SELECT COUNT(1) FROM serviceregistration  WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS Services,
                  (SELECT COUNT(1) FROM graderemarks         WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS GradeRemarks,
                  (SELECT COUNT(1) FROM teachinggroupmembers WHERE SchoolId = @SchoolId AND ClassId = @ClassId) AS TeachingGroups;";

        var results = await _dataAccess.LoadDataAsync<ClassDependencies, object>(sql, new { SchoolId = schoolId, ClassId = classId }, ConnName);
        // Falls back to ClassDependencies.None if the data layer returns no row, so callers never
        // receive null.
        return results.FirstOrDefault() ?? ClassDependencies.None;
    }

    /// <summary>
    /// Get student gender and fee statistics for a class in a specific academic year.
    /// </summary>
    public async Task<ClassStudentStatsDto> GetClassStudentStatsAsync(long schoolId, long classId, long academicYearId)
    {
        // COUNT without GROUP BY returns one row even when no student matches, giving
        // TotalStudents 0. Gender is compared in lower case, so 'Male' and 'MALE' both count as
        // boys, while any other value counts only towards TotalStudents. TotalFees sums every fee
        // of the class for the year, compulsory or not, and does not depend on the student rows;
        // both the registration and the student must be active.
        const string sql = @"
                SELECT
                    COUNT(sr.Id)                                                                   AS TotalStudents,
                    CAST(SUM(CASE WHEN LOWER(s.Gender) = 'male'   THEN 1 ELSE 0 END) AS SIGNED)  AS Boys,
                    CAST(SUM(CASE WHEN LOWER(s.Gender) = 'female' THEN 1 ELSE 0 END) AS SIGNED)  AS Girls,
                    COALESCE(
                        (SELECT SUM(FeeAmount) FROM schoolfees
                         WHERE SchoolId = @SchoolId AND ClassId = @ClassId AND AcademicYearId = @AcademicYearId),
                        0)                                                                         AS TotalFees
                FROM studentregistration sr
                INNER JOIN students s ON s.Id = sr.StudentId
                WHERE sr.SchoolId       = @SchoolId
                  AND sr.ClassId        = @ClassId
                  AND sr.AcademicYearId = @AcademicYearId
                  AND sr.IsActive       = 1
                  AND s.IsActive        = 1;";

        var results = await _dataAccess.LoadDataAsync<ClassStudentStatsDto, object>(sql, new { SchoolId = schoolId, ClassId = classId, AcademicYearId = academicYearId }, ConnName);
        // Returns a default DTO if no row comes back, so the result is never null.
        return results.FirstOrDefault() ?? new ClassStudentStatsDto();
    }

    /// <summary>
    /// Get classes by keyword (searches across class code and class name)
    /// </summary>
    public async Task<List<ClassesWithOptions>> GetClassesByKeywordAsync(long schoolId, string keyword)
    {
        // The keyword is wrapped for a contains match: "S1" becomes "%S1%" and matches codes such
        // as "S1A" or "PS1". Any % or _ inside the keyword is passed through unchanged and acts as
        // a LIKE wildcard.
        var kw = $"%{keyword}%";
        // Code and name are searched with the same parameter; as in GetAllClassesWithOptionsAsync,
        // classes without a matching option are left out.
        const string sql = @"
                SELECT c.Id AS ClassId, c.ClassCode, c.ClassName, c.IsActive, c.OptionId, c.SchoolId,
                       o.OptionCode, o.OptionName
                FROM classes c
                INNER JOIN options o ON c.OptionId = o.Id
                WHERE c.SchoolId = @SchoolId AND (c.ClassCode LIKE @Kw OR c.ClassName LIKE @Kw)
                ORDER BY c.ClassCode;";

        return await _dataAccess.LoadDataAsync<ClassesWithOptions, object>(sql, new { SchoolId = schoolId, Kw = kw }, ConnName);
    }

    /// <summary>
    /// Insert a new class into the database
    /// </summary>
    public async Task<long> InsertClassAsync(long schoolId, Class classEntity)
    {
        // The checks run in this order and throw before any database access: null entity, blank
        // code, blank name, then a code longer than 10 characters, so an 11-character code fails
        // even when the name is valid.
        if (classEntity == null)
            throw new ArgumentNullException(nameof(classEntity));

        if (string.IsNullOrWhiteSpace(classEntity.ClassCode))
            throw new ArgumentException("Class code is required.", nameof(classEntity));

        if (string.IsNullOrWhiteSpace(classEntity.ClassName))
            throw new ArgumentException("Class name is required.", nameof(classEntity));

        if (classEntity.ClassCode.Length > 10)
            throw new ArgumentException("Class code must not exceed 10 characters.", nameof(classEntity));

        // Check for duplicate
        var exists = await ClassCodeExistsAsync(schoolId, classEntity.ClassCode);
        // A matching code in the same school aborts the insert with InvalidOperationException
        // before any id is drawn.
        if (exists)
            throw new InvalidOperationException($"Class with code '{classEntity.ClassCode}' already exists in this school.");

        // The schoolId argument overrides whatever SchoolId the entity carried, so the stored row
        // and the duplicate check refer to the same school.
        classEntity.SchoolId = schoolId;

        // Any Id already on the entity is replaced; UpsertClassAsync relies on this when it was
        // given an id that does not exist.
        classEntity.Id = await _idGenerator.NextIdAsync("classes", schoolId);

        const string insertSql = @"
                INSERT INTO classes (Id, SchoolId, OptionId, ClassCode, ClassName, NextClassId, IsActive)
                VALUES (@Id, @SchoolId, @OptionId, @ClassCode, @ClassName, @NextClassId, @IsActive);";

        // The entity itself is the parameter object, so its property names must match the
        // placeholders in the INSERT.
        await _dataAccess.SaveDataAsync(insertSql, classEntity, ConnName);

        // Log sync change for cloud/LAN sync (non-fatal if it fails)
        try { await _syncTracker.LogChangeAsync("classes", "INSERT", schoolId, classEntity.Id, classEntity); } catch { }

        // The new id is both returned and left on the caller's entity.
        return classEntity.Id;
    }

    /// <summary>
    /// Insert many classes in a single transaction. Used by the SaaS Setup Wizard, which
    /// can be pushing 20-40 classes at a time.
    ///
    /// All inserts share one transaction so a single bad row (e.g. a duplicate ClassCode
    /// colliding with an existing one) rolls back the whole batch instead of leaving the
    /// registry half-populated. This matters because the wizard commits atomically per
    /// step on the SaaS server: a partial-success here would leak partial state that the
    /// SaaS-side guard can't distinguish from healthy data.
    /// </summary>
    public async Task<int> BatchInsertClassesAsync(long schoolId, IReadOnlyList<Class> classes)
    {
        // A null list throws; an empty list returns 0 without opening a connection.
        ArgumentNullException.ThrowIfNull(classes);
        if (classes.Count == 0) return 0;

        // Validate every row up front, before we touch the DB. The wizard's form-level
        // validation already enforces this, but a defensive re-check here stops a bulk
        // smart-paste preview bug from leaking half-filled rows into the registry.
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The whole list is validated with the same rules as InsertClassAsync before any SQL runs,
        // so one bad row stops the batch with nothing written.
        foreach (var c in classes)
        {
            if (string.IsNullOrWhiteSpace(c.ClassCode))
                throw new ArgumentException("Class code is required.", nameof(classes));
            if (string.IsNullOrWhiteSpace(c.ClassName))
                throw new ArgumentException("Class name is required.", nameof(classes));
            if (c.ClassCode.Length > 10)
                throw new ArgumentException($"Class code '{c.ClassCode}' exceeds 10 characters.", nameof(classes));
            // Codes within the batch are compared ignoring case, so if "s1" and "S1" both appear,
            // the second one is rejected.
            if (!seenCodes.Add(c.ClassCode))
                throw new ArgumentException($"Class code '{c.ClassCode}' appears twice in the same batch.", nameof(classes));
            // Each entity is changed in place, so the caller's objects carry the school id and any
            // assigned id afterwards.
            c.SchoolId = schoolId;
            // Rows that already have a positive Id keep it and the rest get a fresh one. Because
            // ids are drawn inside this loop, the earlier rows already hold drawn ids when a later
            // row fails validation.
            if (c.Id <= 0)
                 c.Id = await _idGenerator.NextIdAsync("classes", schoolId);
        }

        const string sql = @"
                INSERT INTO classes (Id, SchoolId, OptionId, ClassCode, ClassName, NextClassId, IsActive)
                VALUES (@Id, @SchoolId, @OptionId, @ClassCode, @ClassName, @NextClassId, @IsActive);";

        // Hold ONE connection + transaction for the whole batch so the transaction
        // rolls back as one atomic group.
        using var conn = (DbConnection)await _dataAccess.OpenConnectionAsync(ConnName);
        using var tx = conn.BeginTransaction();

        try
        {
            // Given a list, Dapper runs the INSERT once per element, all on this connection and
            // under tx.
            await conn.ExecuteAsync(sql, classes, transaction: tx);
            // Commit is reached only after every row has been inserted.
            tx.Commit();
        }
        catch
        {
            // Rollback errors are swallowed so that the rethrow below reports the insert failure,
            // not the rollback one.
            try { tx.Rollback(); } catch { /* surface original error */ }
            throw;
        }

        // Per-row sync log entries. Kept outside the transaction: the sync queue is
        // best-effort (its own write failing must not undo a successful insert), and
        // LogChangeAsync opens its own connection / uses a different table.
        foreach (var item in classes)
        {
            // Reached only after a successful commit; there is one entry per class, and each
            // failure is ignored on its own.
            try { await _syncTracker.LogChangeAsync("classes", "INSERT", schoolId, item.Id, item); } catch { }
        }

        // Returns the list size, which equals the number of rows inserted once the commit has
        // succeeded.
        return classes.Count;
    }

    /// <summary>
    /// Update an existing class
    /// </summary>
    public async Task<bool> UpdateClassAsync(long schoolId, Class classEntity)
    {
        // Validation matches InsertClassAsync plus a positive-Id check, and all of it runs before
        // the existence lookups.
        if (classEntity == null)
            throw new ArgumentNullException(nameof(classEntity));

        if (classEntity.Id <= 0)
            throw new ArgumentException("Invalid class ID.", nameof(classEntity));

        if (string.IsNullOrWhiteSpace(classEntity.ClassCode))
            throw new ArgumentException("Class code is required.", nameof(classEntity));

        if (string.IsNullOrWhiteSpace(classEntity.ClassName))
            throw new ArgumentException("Class name is required.", nameof(classEntity));

        if (classEntity.ClassCode.Length > 10)
            throw new ArgumentException("Class code must not exceed 10 characters.", nameof(classEntity));

        // Check if class exists
        var exists = await ClassExistsAsync(schoolId, classEntity.Id);
        // A class id from another school counts as missing and raises KeyNotFoundException.
        if (!exists)
            throw new KeyNotFoundException($"Class with ID {classEntity.Id} not found in school {schoolId}.");

        // Check for duplicate (exclude current)
        var duplicateExists = await ClassCodeExistsAsync(schoolId, classEntity.ClassCode, classEntity.Id);
        // Passing the class's own Id excludes it, so keeping the current code is not a clash:
        // class 7 saved with its own code "S1" counts only other rows holding "S1".
        if (duplicateExists)
            throw new InvalidOperationException($"Class with code '{classEntity.ClassCode}' already exists in this school.");

        // Both the WHERE clause and the SET clause use this value, so the update cannot move the
        // row to another school.
        classEntity.SchoolId = schoolId;

        const string updateSql = @"
                UPDATE classes
                SET ClassCode = @ClassCode,
                    ClassName = @ClassName,
                    OptionId = @OptionId,
                    NextClassId = @NextClassId,
                    IsActive = @IsActive,
                    SchoolId = @SchoolId
                WHERE Id = @Id AND SchoolId = @SchoolId;";

        // The number of affected rows is not inspected.
        await _dataAccess.SaveDataAsync(updateSql, classEntity, ConnName);

        // Log sync change for cloud/LAN sync
        try { await _syncTracker.LogChangeAsync("classes", "UPDATE", schoolId, classEntity.Id, classEntity); } catch { }

        // Always true once the statements above complete; failures surface as exceptions instead.
        return true;
    }

    /// <summary>
    /// Upsert a class — insert if new, update if exists
    /// </summary>
    public async Task<long> UpsertClassAsync(long schoolId, Class classEntity)
    {
        if (classEntity == null)
            throw new ArgumentNullException(nameof(classEntity));

        // A non-positive Id skips the lookup and goes straight to insert.
        var isExist = classEntity.Id > 0 && await ClassExistsAsync(schoolId, classEntity.Id);

        if (isExist)
        {
            // UpdateClassAsync runs its own validation and existence check again before writing.
            await UpdateClassAsync(schoolId, classEntity);
            return classEntity.Id;
        }
        else
        {
            // An entity with Id 0, or with Id 42 when no row in this school has that id, is
            // inserted with a newly generated id, and that id is returned in place of 42.
            return await InsertClassAsync(schoolId, classEntity);
        }
    }

    /// <summary>
    /// Delete a class from the database and log deletions of its child records for cross-machine sync
    /// </summary>
    public async Task<bool> DeleteClassAsync(long schoolId, long classId)
    {
        // Zero or negative ids throw before anything is read.
        if (classId <= 0)
            throw new ArgumentException("Invalid class ID.", nameof(classId));

        // Capture doomed child ids BEFORE the cascade so the UI can list what vanishes.
        var doomed = await LoadDoomedChildIdsAsync(schoolId, classId);

        // The child ids were read through the data layer before this connection opened, so they
        // reflect the data just before the delete.
        using var conn = (DbConnection)await _dataAccess.OpenConnectionAsync(ConnName);
        using var tx = conn.BeginTransaction();

        try
        {
            var args = new { SchoolId = schoolId, ClassId = classId };

            // Both DELETE statements share tx, so the collections rows and the class row are
            // either removed together or both restored by the rollback.
            await conn.ExecuteAsync("DELETE FROM collections WHERE SchoolId = @SchoolId AND ClassId = @ClassId;", args, transaction: tx);
            // Scoped by school as well as id, so an id from another school deletes no class row.
            await conn.ExecuteAsync("DELETE FROM classes WHERE Id = @ClassId AND SchoolId = @SchoolId;", args, transaction: tx);

            tx.Commit();
        }
        catch
        {
            // Rollback errors are swallowed so the original exception is rethrown unchanged.
            try { tx.Rollback(); } catch { /* surface original error */ }
            throw;
        }

        // Per-child log first (so the UI can list concrete record types) then the parent.
        // Outside the SQL transaction because the sync queue is best-effort.
        foreach (var (table, ids) in doomed)
        {
            // Entries are written table by table in the order LoadDoomedChildIdsAsync produced,
            // and the class row is logged last.
            foreach (var childId in ids)
            {
                // Child deletes carry no payload, only the table, school and id.
                try { await _syncTracker.LogChangeAsync(table, "DELETE", schoolId, childId, null); } catch { }
            }
        }
        try { await _syncTracker.LogChangeAsync("classes", "DELETE", schoolId, classId, null); } catch { }

        // Returns true whenever no exception was thrown, including when no class row matched.
        return true;
    }

    /// <summary>
    /// Load the ids of every child record that goes with the class being deleted.
    /// Returned as a list of (table, ids) tuples — only tables with at least one row are included.
    /// </summary>
    private async Task<List<(string Table, List<long> Ids)>> LoadDoomedChildIdsAsync(long schoolId, long classId)
    {
        // Every query takes the same two parameters; subjectcompetences has no ClassId filter of
        // its own and is reached through the ids of the class's subjectregistration rows.
        var args = new { SchoolId = schoolId, ClassId = classId };

        // Order is the order the confirmation dialog lists them, top-down.
        (string Table, string Sql)[] queries =
        {
            ("subjectcompetences",    @"SELECT Id FROM subjectcompetences
                                          WHERE SchoolId = @SchoolId AND SubjectRegistrationId IN
                                                (SELECT Id FROM subjectregistration
                                                 WHERE SchoolId = @SchoolId AND ClassId = @ClassId);"),
            ("subjectteachers",       "SELECT Id FROM subjectteachers     WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("serviceenrollment",     "SELECT Id FROM serviceenrollment   WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("courseenrollment",      "SELECT Id FROM courseenrollment    WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("collections",           "SELECT Id FROM collections         WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("discounts",             "SELECT Id FROM discounts           WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("graderemarks",          "SELECT Id FROM graderemarks        WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("teachinggroupmembers",  "SELECT Id FROM teachinggroupmembers WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("schoolfees",            "SELECT Id FROM schoolfees          WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("examregistration",      "SELECT Id FROM examregistration    WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("subjectregistration",   "SELECT Id FROM subjectregistration WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("serviceregistration",   "SELECT Id FROM serviceregistration WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
            ("studentregistration",   "SELECT Id FROM studentregistration WHERE SchoolId = @SchoolId AND ClassId = @ClassId;"),
        };

        // Each query is its own round trip, so a full pass costs thirteen reads; the capacity
        // matches the number of queries.
        var result = new List<(string, List<long>)>(queries.Length);
        foreach (var (table, sql) in queries)
        {
            var ids = await _dataAccess.LoadDataAsync<long, object>(sql, args, ConnName);
            // Tables without rows are omitted, so an empty result means only the class itself gets
            // a DELETE entry.
            if (ids.Count > 0) result.Add((table, ids));
        }
        return result;
    }

    /// <summary>
    /// Scoped by school: an id that exists only in another school returns false.
    /// </summary>
    public async Task<bool> ClassExistsAsync(long schoolId, long classId)
    {
        const string sql = "SELECT COUNT(1) FROM classes WHERE Id = @Id AND SchoolId = @SchoolId;";
        var count = await _dataAccess.LoadDataAsync<int, object>(sql, new { Id = classId, SchoolId = schoolId }, ConnName);
        // FirstOrDefault gives 0 if no row comes back, which reads as not existing.
        return count.FirstOrDefault() > 0;
    }

    /// <summary>
    /// When excludeClassId is null the exclusion clause is left out of the SQL, so the ExcludeId
    /// parameter has no effect.
    /// </summary>
    public async Task<bool> ClassCodeExistsAsync(long schoolId, string classCode, long? excludeClassId = null)
    {
        const string sqlBase = @"SELECT COUNT(1) FROM classes WHERE SchoolId = @SchoolId AND ClassCode = @ClassCode";
        var sql = excludeClassId.HasValue ? sqlBase + " AND Id != @ExcludeId;" : sqlBase + ";";
        // Whether the code comparison ignores case is decided by the database collation, not by
        // this method.
        var count = await _dataAccess.LoadDataAsync<int, object>(sql, new { SchoolId = schoolId, ClassCode = classCode, ExcludeId = excludeClassId }, ConnName);
        return count.FirstOrDefault() > 0;
    }
}
