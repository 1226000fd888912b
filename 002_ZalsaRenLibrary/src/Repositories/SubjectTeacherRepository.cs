/*
 * Reads and writes the subjectteachers rows that tie an employee to a subject registration in a
 * class and academic year, and builds the read models that screens use from those rows. Every read
 * is one parameterised SQL statement handed to IDataAccess, with Dapper mapping result columns
 * onto DTO properties by name, and every query is scoped by school. Teacher names come from the
 * chain employees to userschools to users. Writes first take a fresh ID from IIdGenerator, then
 * run the statement, then report the change to ISyncTracker. Logging failures are swallowed, so a
 * saved row stays saved even when its change is not recorded.
 */
using Dapper;

using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Holds no state beyond its three injected services and the connection name, which every call
/// passes to IDataAccess.
/// </summary>
public class SubjectTeacherRepository : ISubjectTeacherRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name handed to every IDataAccess call, so all statements here go through the same
    /// named connection.
    /// </summary>
    private const string ConnName = "Default";

    public SubjectTeacherRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        // The null guards fail at construction, so the methods never need to check their services.
        _dataAccess = dataAccess  ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    // ---------------------------------------------------------------
    // All teachers assigned to a subject registration, enriched with
    // their user account name (employee -> userschool -> user).
    // Sorted main-teacher-first then alphabetically.
    // ---------------------------------------------------------------
    public async Task<List<SubjectTeacherDetailDto>> GetByRegistrationIdAsync(
        long schoolId, long subjectRegistrationId)
    {
        // Inner joins drop any assignment whose employee has no userschools or users row.
        // IsMainTeacher DESC puts main teachers (1) ahead of the others (0) before the name sort.
        // LastName is coalesced but the result is not trimmed, so a teacher without a last name
        // gets a trailing space, e.g. 'Ana '.
        const string sql = @"
            SELECT st.Id, st.EmployeeId, st.IsMainTeacher,
                   (u.FirstName || ' ' || COALESCE(u.LastName, '')) AS FullName,
                   u.Email,
                   u.Telephone
            FROM subjectteachers st
            INNER JOIN employees   e  ON e.Id    = st.EmployeeId
            INNER JOIN userschools us ON us.Id   = e.UserSchoolId
            INNER JOIN users       u  ON u.Id    = us.UserId
            WHERE st.SchoolId = @SchoolId
              AND st.SubjectRegistrationId = @SubjectRegistrationId
            ORDER BY st.IsMainTeacher DESC, FullName;";

        return await _dataAccess.LoadDataAsync<SubjectTeacherDetailDto, dynamic>(
            sql, new { SchoolId = schoolId, SubjectRegistrationId = subjectRegistrationId },
            ConnName, false);
    }

    // ---------------------------------------------------------------
    // Every teacher assignment in a school, denormalised with the
    // teacher's display name. Single query so the page can group by
    // SubjectRegistrationId in memory rather than fan out per subject.
    // ---------------------------------------------------------------
    public async Task<IReadOnlyList<SubjectTeacherAssignmentDto>> GetAllForSchoolAsync(long schoolId)
    {
        // Ordering by SubjectRegistrationId first keeps each registration's teachers together,
        // with the main teacher leading, so the caller can group them in one pass. TRIM strips the
        // separator left when a half is missing: FirstName 'Ana' with LastName NULL gives 'Ana '
        // and then 'Ana'.
        const string sql = @"
            SELECT st.Id,
                   st.SubjectRegistrationId,
                   st.EmployeeId,
                   st.IsMainTeacher,
                   -- COALESCE each half, never the joined result: concatenation
                   -- propagates NULL, so one missing half wipes out the whole name.
                   TRIM(COALESCE(u.FirstName, '') || ' ' || COALESCE(u.LastName, '')) AS TeacherName
            FROM subjectteachers st
            INNER JOIN employees   e  ON e.Id  = st.EmployeeId
            INNER JOIN userschools us ON us.Id = e.UserSchoolId
            INNER JOIN users       u  ON u.Id  = us.UserId
            WHERE st.SchoolId = @SchoolId
            ORDER BY st.SubjectRegistrationId, st.IsMainTeacher DESC, TeacherName;";

        return await _dataAccess.LoadDataAsync<SubjectTeacherAssignmentDto, dynamic>(
            sql, new { SchoolId = schoolId },
            ConnName, false);
    }

    // ---------------------------------------------------------------
    // Every teacher already assigned to a subject, across the selected
    // classes. One query for the whole selection so the timetable can
    // intersect the qualified teachers of the group rather than
    // asking each class in turn.
    // ---------------------------------------------------------------
    public async Task<IReadOnlyList<QualifiedTeacherDto>> GetQualifiedForClassesAsync(
        long schoolId, long academicYearId, long subjectId,
        IReadOnlyCollection<long> classIds)
    {
        // Returns an empty result without touching the database when there is nothing to match: no
        // classes, or a subjectId of zero or less. This also keeps an empty list out of the IN
        // clause.
        if (classIds is null || classIds.Count == 0 || subjectId <= 0)
        {
            return Array.Empty<QualifiedTeacherDto>();
        }

        // The subject is matched through the registration (sr.SubjectId), while class and year
        // come from the assignment row itself. The user joins are LEFT, so an employee with no
        // linked user still appears, with TeacherName '' after TRIM. Dapper expands IN @ClassIds
        // into one parameter per class id.
        const string sql = @"
            SELECT st.ClassId,
                   st.EmployeeId,
                   st.IsMainTeacher,
                   -- COALESCE each half, never the joined result: concatenation
                   -- propagates NULL, so one missing half wipes out the whole name.
                   TRIM(COALESCE(u.FirstName, '') || ' ' || COALESCE(u.LastName, '')) AS TeacherName
            FROM subjectteachers st
            INNER JOIN subjectregistration sr ON sr.Id = st.SubjectRegistrationId
            INNER JOIN employees   e  ON e.Id  = st.EmployeeId
            LEFT  JOIN userschools us ON us.Id = e.UserSchoolId
            LEFT  JOIN users       u  ON u.Id  = us.UserId
            WHERE st.SchoolId       = @SchoolId
              AND st.AcademicYearId = @YearId
              AND sr.SubjectId      = @SubjectId
              AND st.ClassId       IN @ClassIds
            ORDER BY st.ClassId, st.IsMainTeacher DESC, TeacherName;";

        // Materialises the rows so callers get an IReadOnlyList.
        return (await _dataAccess.LoadDataAsync<QualifiedTeacherDto, dynamic>(sql, new
        {
            SchoolId = schoolId,
            YearId = academicYearId,
            SubjectId = subjectId,
            ClassIds = classIds,
        }, ConnName, false)).ToList();
    }

    // ---------------------------------------------------------------
    // All active employees for the team, with user name enrichment.
    // ---------------------------------------------------------------
    public async Task<List<EmployeeWithUserDto>> GetEmployeesAsync(long schoolId)
    {
        // Lists only employees with IsActive = 1, and because of the inner joins, only those with
        // a linked user.
        const string sql = @"
            SELECT e.Id AS EmployeeId,
                   u.FirstName,
                   u.LastName,
                   u.Email
            FROM employees   e
            INNER JOIN userschools us ON us.Id = e.UserSchoolId
            INNER JOIN users       u  ON u.Id  = us.UserId
            WHERE e.SchoolId = @SchoolId AND e.IsActive = 1
            ORDER BY u.FirstName, u.LastName;";

        return await _dataAccess.LoadDataAsync<EmployeeWithUserDto, dynamic>(
            sql, new { SchoolId = schoolId }, ConnName, false);
    }

    // ---------------------------------------------------------------
    // Active subject registrations for a school, with the optional
    // teacher-assignment checkbox state if the employee is already
    // assigned.
    // ---------------------------------------------------------------
    public async Task<IEnumerable<SubjectRegistrationForTeacherDto>>
        GetRegistrationsWithAssignmentAsync(long schoolId, long employeeId)
    {
        // The employee and school filters sit in the LEFT JOIN's ON clause rather than in WHERE,
        // so every active registration is returned whether or not this employee teaches it.
        // SubjectTeacherId is NULL when the employee is not assigned, and that value drives the
        // checkbox state. Moving the filters into WHERE would hide unassigned registrations.
        // Subjects are joined on both Id and SchoolId.
        const string sql = @"
            SELECT sr.Id          AS RegistrationId,
                   sr.ClassId,
                   sr.Coefficient,
                   cl.ClassName,
                   cl.ClassCode,
                   s.SubjectTitle,
                   s.SubjectCode,
                   st.Id          AS SubjectTeacherId
            FROM   subjectregistration sr
            INNER JOIN subjects  s  ON s.Id  = sr.SubjectId AND s.SchoolId = sr.SchoolId
            INNER JOIN classes   cl ON cl.Id = sr.ClassId
            LEFT  JOIN subjectteachers st
                    ON st.SubjectRegistrationId = sr.Id
                   AND st.EmployeeId            = @EmployeeId
                   AND st.SchoolId              = @SchoolId
            WHERE  sr.SchoolId = @SchoolId
              AND  sr.IsActive = 1
            ORDER  BY cl.ClassName, s.SubjectTitle;";

        return await _dataAccess.LoadDataAsync<SubjectRegistrationForTeacherDto, dynamic>(
            sql, new { SchoolId = schoolId, EmployeeId = employeeId },
            ConnName, false);
    }

    // ---------------------------------------------------------------
    // Insert a new teacher-subject assignment and return its new ID.
    // ---------------------------------------------------------------
    public async Task<long> InsertAsync(long schoolId, SubjectTeacher teacher)
    {
        // The ID is taken before the insert and written onto the caller's object. That object is
        // then the parameter source, so its property names must match the @ placeholders. The
        // row's SchoolId comes from teacher.SchoolId; the schoolId argument feeds only the ID
        // generator and the change log.
        teacher.Id = await _idGenerator.NextIdAsync("subjectteachers", schoolId);

        const string sql = @"
            INSERT INTO subjectteachers
                (Id, SchoolId, AcademicYearId, ClassId, SubjectRegistrationId, EmployeeId, IsMainTeacher)
            VALUES
                (@Id, @SchoolId, @AcademicYearId, @ClassId, @SubjectRegistrationId, @EmployeeId, @IsMainTeacher);";

        await _dataAccess.SaveDataAsync(sql, teacher, ConnName, false);

        try
        {
            // Logging runs after the insert; if it throws, the row stays saved but no change is
            // recorded.
            await _syncTracker.LogChangeAsync("subjectteachers", "INSERT", schoolId, teacher.Id, teacher);
        }
        catch { /* Never fail commit */ }

        return teacher.Id;
    }

    // ---------------------------------------------------------------
    // Remove a teacher-subject assignment (hard delete, school-scoped).
    // ---------------------------------------------------------------
    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        // Scoping by SchoolId means an Id belonging to another school deletes nothing.
        const string sql = "DELETE FROM subjectteachers WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName, false);

        try
        {
            // Logged with a null payload, and logged even when no row matched.
            await _syncTracker.LogChangeAsync("subjectteachers", "DELETE", schoolId, id, null);
        }
        catch { /* Never fail commit */ }

        // Always true, including when the Id did not exist.
        return true;
    }

    // ---------------------------------------------------------------
    // Check whether a specific (registration, employee) pair exists.
    // ---------------------------------------------------------------
    public async Task<bool> ExistsAsync(long schoolId, long subjectRegistrationId, long employeeId)
    {
        const string sql = @"
            SELECT COUNT(1) FROM subjectteachers
            WHERE SchoolId = @SchoolId
              AND SubjectRegistrationId = @SubjectRegistrationId
              AND EmployeeId = @EmployeeId;";

        // COUNT(1) yields exactly one row; FirstOrDefault turns an empty result into 0, which
        // reads as not found.
        var rows = await _dataAccess.LoadDataAsync<int, dynamic>(sql,
            new { SchoolId = schoolId,
                  SubjectRegistrationId = subjectRegistrationId,
                  EmployeeId = employeeId },
            ConnName, false);

        return rows.FirstOrDefault() > 0;
    }

    /// <summary>
    /// Lists one employee's assignments for one academic year with class and subject details,
    /// without name joins since the teacher is already known. The class comes from st.ClassId, not
    /// from the registration. Inner joins drop any assignment whose registration, subject or class
    /// row is missing.
    /// </summary>
    public async Task<IReadOnlyList<TeachingAssignmentDto>> GetAssignmentsForEmployeeAsync(
        long schoolId, long academicYearId, long employeeId)
    {
        const string sql = @"
            SELECT st.ClassId,
                   c.ClassCode,
                   c.ClassName,
                   sr.SubjectId,
                   sub.SubjectCode,
                   sub.SubjectTitle,
                   sr.Coefficient,
                   st.IsMainTeacher
              FROM subjectteachers st
              JOIN subjectregistration sr ON sr.Id = st.SubjectRegistrationId
              JOIN subjects sub          ON sub.Id = sr.SubjectId
              JOIN classes  c            ON c.Id   = st.ClassId
             WHERE st.SchoolId       = @SchoolId
               AND st.AcademicYearId = @AcademicYearId
               AND st.EmployeeId     = @EmployeeId
             ORDER BY c.ClassCode, sub.SubjectTitle;";

        var rows = await _dataAccess.LoadDataAsync<TeachingAssignmentDto, dynamic>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, EmployeeId = employeeId },
            ConnName, false);
        return rows.ToList();
    }
    // ---------------------------------------------------------------
    // Whole-school per-teacher overview of current assignments.
    // ---------------------------------------------------------------
    public async Task<IReadOnlyList<TeacherSubjectOverviewDto>> GetSchoolOverviewAsync(
        long schoolId, long academicYearId)
    {
        // Ordered by teacher name, then class code, then subject title, so a page can group rows
        // per teacher in one pass. Group on EmployeeId, since two teachers with the same name
        // would otherwise merge. Unlike the qualified-teacher query, inner joins here drop
        // teachers without a linked user.
        const string sql = @"
            SELECT st.EmployeeId,
                   TRIM(COALESCE(u.FirstName, '') || ' ' || COALESCE(u.LastName, '')) AS TeacherName,
                   st.ClassId,
                   c.ClassCode,
                   c.ClassName,
                   sr.SubjectId,
                   sub.SubjectCode,
                   sub.SubjectTitle,
                   sr.Coefficient,
                   st.IsMainTeacher
              FROM subjectteachers st
              JOIN subjectregistration sr ON sr.Id = st.SubjectRegistrationId
              JOIN subjects    sub ON sub.Id = sr.SubjectId
              JOIN classes     c   ON c.Id   = st.ClassId
              JOIN employees   e   ON e.Id   = st.EmployeeId
              JOIN userschools us  ON us.Id  = e.UserSchoolId
              JOIN users       u   ON u.Id   = us.UserId
             WHERE st.SchoolId       = @SchoolId
               AND st.AcademicYearId = @AcademicYearId
             ORDER BY TeacherName, c.ClassCode, sub.SubjectTitle;";

        var rows = await _dataAccess.LoadDataAsync<TeacherSubjectOverviewDto, dynamic>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId },
            ConnName, false);
        // Copied into a list to fit the IReadOnlyList return type.
        return rows.ToList();
    }
}
