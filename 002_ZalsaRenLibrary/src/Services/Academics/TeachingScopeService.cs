/*
 * Turns a user's permission codes and staff record into a TeachingScope, then works out which
 * classes, subjects or class–subject pairs that scope covers and whether a set of enrollments may
 * be changed. GetScopeAsync is called first, and its result is passed into every other method.
 * Each of those methods returns early for unrestricted or reach-less scopes before it runs a
 * query. Department reach reads active subject registrations whose option belongs to the
 * department, while assigned-subject reach reads the employee's subjectteachers rows for the year.
 * EnsureCanActOnEnrollmentsAsync reuses GetAllowedSubjectIdsAsync for each class and refuses by
 * throwing UnauthorizedAccessException instead of returning a value.
 */
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// Resolves how much teaching data a signed-in user may see and act on, then turns that scope
/// into class IDs / subject IDs the existing repositories can filter by.
/// </summary>
/// <remarks>
/// <para>Precedence: school-wide wins, then department, then assigned subjects.
/// Each read returns three cases — unrestricted (<c>null</c>), restricted-to-these (a concrete
/// set), or nothing-at-all (an empty set) — because an empty set must never be confused with
/// "no filter applied".</para>
/// </remarks>
public sealed class TeachingScopeService : ITeachingScopeService
{
    private readonly IDataAccess _dataAccess;
    private const string ConnName = "Default";

    /// <summary>
    /// Permission codes are looked up with Contains against the caller's set, so matching follows
    /// that set's comparer. SchoolWide alone lifts every class and subject filter.
    /// </summary>
    public const string ManageMarks      = "MANAGE_MARKS";
    public const string ManageEnrollment = "MANAGE_COURSE_ENROLLMENT";
    public const string ApproveMarks     = "APPROVE_MARKS";
    public const string SchoolWide       = "MANAGE_ALL_ACADEMICS";

    public TeachingScopeService(IDataAccess dataAccess)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
    }

    /// <summary>
    /// Picks the widest reach the caller qualifies for, checking school-wide first, then department
    /// head, then any staff record. Example: codes {MANAGE_MARKS, APPROVE_MARKS} and an active
    /// employee in department 4 give Department reach with approval for requiredPermission
    /// MANAGE_MARKS. Without APPROVE_MARKS the same employee gets AssignedSubjects with no
    /// approval.
    /// </summary>
    public async Task<TeachingScope> GetScopeAsync(long schoolId, long academicYearId, long userId,
        IReadOnlySet<string> permissionCodes, string requiredPermission)
    {
        // No permission, no data. Returning Nothing (not throwing) lets a page still render its
        // empty state instead of erroring.
        if (permissionCodes == null || !permissionCodes.Contains(requiredPermission))
            return TeachingScope.Nothing;

        // This is computed before the reach is chosen because the school-wide and assigned-subject
        // scopes carry it through unchanged.
        bool canApprove = permissionCodes.Contains(ApproveMarks);

        // Even an admin might also be a teacher, so their employee/department IDs are surfaced too.
        var staff = await LoadStaffAsync(schoolId, userId);

        // Tested before the department rule, so a school-wide holder who also heads a department
        // keeps School reach.
        if (permissionCodes.Contains(SchoolWide))
            return new TeachingScope(TeachingReach.School, canApprove, staff?.EmployeeId, staff?.DepartmentId);

        // Head of department: approval comes from the position, not from MANAGE_ALL_ACADEMICS.
        if (canApprove && staff?.DepartmentId is > 0)
            return new TeachingScope(TeachingReach.Department, true, staff.EmployeeId, staff.DepartmentId);

        // Reached by staff who lack APPROVE_MARKS or whose DepartmentId is null or not positive;
        // their reach comes only from subjectteachers rows.
        if (staff is not null)
            return new TeachingScope(TeachingReach.AssignedSubjects, canApprove, staff.EmployeeId, staff.DepartmentId);

        // A permission holder with no staff record (e.g. a non-teaching support account) sees
        // nothing in the teacher routes rather than defaulting to everything.
        return TeachingScope.Nothing;
    }

    /// <summary>
    /// Returns null for unrestricted scopes, an empty set for scopes without reach, and otherwise
    /// the distinct class IDs from the query below. Callers must treat null and empty differently.
    /// </summary>
    public async Task<HashSet<long>?> GetAllowedClassIdsAsync(TeachingScope scope,
        long schoolId, long academicYearId)
    {
        if (scope.IsUnrestricted) return null;
        if (!scope.HasReach)      return [];

        // Department reach takes every class with an active registration of a subject whose option
        // belongs to the department, with no academic-year condition. Other reaches take the
        // classes the employee is listed against in subjectteachers for the given year.
        string sql = scope.Reach == TeachingReach.Department
            ? @"SELECT DISTINCT sr.ClassId
                  FROM subjectregistration sr
                  JOIN subjects s ON s.Id = sr.SubjectId
                  JOIN options  o ON o.Id = s.OptionId
                 WHERE sr.SchoolId = @SchoolId
                   AND sr.IsActive = 1
                   AND o.DepartmentId = @DepartmentId;"
            : @"SELECT DISTINCT st.ClassId
                  FROM subjectteachers st
                 WHERE st.SchoolId       = @SchoolId
                   AND st.AcademicYearId = @AcademicYearId
                   AND st.EmployeeId     = @EmployeeId;";

        // Both queries share this parameter object, and null IDs are sent as 0.
        var rows = await _dataAccess.LoadDataAsync<long, object>(sql, new
        {
            SchoolId       = schoolId,
            AcademicYearId = academicYearId,
            EmployeeId     = scope.EmployeeId ?? 0L,
            DepartmentId   = scope.DepartmentId ?? 0L,
        }, ConnName);

        // Collects the rows into a HashSet; no rows gives an empty set, which denies everything
        // rather than lifting the filter.
        return [.. rows];
    }

    /// <summary>
    /// Gives the same three-way result as the class lookup, narrowed to one class. Department reach
    /// matches active registrations in that class, and assigned reach joins subjectteachers to
    /// subjectregistration to find the subject behind each assignment.
    /// </summary>
    public async Task<HashSet<long>?> GetAllowedSubjectIdsAsync(TeachingScope scope,
        long schoolId, long academicYearId, long classId)
    {
        if (scope.IsUnrestricted) return null;
        if (!scope.HasReach)      return [];

        string sql = scope.Reach == TeachingReach.Department
            ? @"SELECT DISTINCT sr.SubjectId
                  FROM subjectregistration sr
                  JOIN subjects s ON s.Id = sr.SubjectId
                  JOIN options  o ON o.Id = s.OptionId
                 WHERE sr.SchoolId = @SchoolId
                   AND sr.ClassId  = @ClassId
                   AND sr.IsActive = 1
                   AND o.DepartmentId = @DepartmentId;"
            : @"SELECT DISTINCT sr.SubjectId
                  FROM subjectteachers   st
                  JOIN subjectregistration sr ON sr.Id = st.SubjectRegistrationId
                 WHERE st.SchoolId       = @SchoolId
                   AND st.AcademicYearId = @AcademicYearId
                   AND st.EmployeeId     = @EmployeeId
                   AND st.ClassId        = @ClassId;";

        var rows = await _dataAccess.LoadDataAsync<long, object>(sql, new
        {
            SchoolId       = schoolId,
            AcademicYearId = academicYearId,
            ClassId        = classId,
            EmployeeId     = scope.EmployeeId ?? 0L,
            DepartmentId   = scope.DepartmentId ?? 0L,
        }, ConnName);

        return [.. rows];
    }

    /// <summary>
    /// Returns pairs so that a caller can check class and subject together. A teacher of subject 10
    /// in class 1 and subject 20 in class 2 gets {(1,10),(2,20)}, not the (1,20) and (2,10) that a
    /// separate class set and subject set would also allow.
    /// </summary>
    public async Task<HashSet<(long ClassId, long SubjectId)>?> GetAllowedClassSubjectsAsync(TeachingScope scope,
        long schoolId, long academicYearId)
    {
        if (scope.IsUnrestricted) return null;
        if (!scope.HasReach)      return [];

        string sql = scope.Reach == TeachingReach.Department
            ? @"SELECT DISTINCT sr.ClassId, sr.SubjectId
                  FROM subjectregistration sr
                  JOIN subjects s ON s.Id = sr.SubjectId
                  JOIN options  o ON o.Id = s.OptionId
                 WHERE sr.SchoolId = @SchoolId
                   AND sr.IsActive = 1
                   AND o.DepartmentId = @DepartmentId;"
            : @"SELECT DISTINCT st.ClassId, sr.SubjectId
                  FROM subjectteachers     st
                  JOIN subjectregistration sr ON sr.Id = st.SubjectRegistrationId
                 WHERE st.SchoolId       = @SchoolId
                   AND st.AcademicYearId = @AcademicYearId
                   AND st.EmployeeId     = @EmployeeId;";

        // Rows land in ClassSubjectPair, whose properties match the selected column names, and are
        // then turned into tuples.
        var rows = await _dataAccess.LoadDataAsync<ClassSubjectPair, object>(sql, new
        {
            SchoolId       = schoolId,
            AcademicYearId = academicYearId,
            EmployeeId     = scope.EmployeeId ?? 0L,
            DepartmentId   = scope.DepartmentId ?? 0L,
        }, ConnName);

        return [.. rows.Select(r => (r.ClassId, r.SubjectId))];
    }

    /// <summary>
    /// Checks one class and subject. A scope without reach is refused before the unrestricted test,
    /// and only a restricted scope runs a query, through GetAllowedSubjectIdsAsync for that class.
    /// </summary>
    public async Task<bool> CanActOnAsync(TeachingScope scope,
        long schoolId, long academicYearId, long classId, long subjectId)
    {
        if (!scope.HasReach)       return false;
        if (scope.IsUnrestricted)  return true;

        var allowed = await GetAllowedSubjectIdsAsync(scope, schoolId, academicYearId, classId);
        return allowed is null || allowed.Contains(subjectId);
    }

    /// <summary>
    /// Throws UnauthorizedAccessException unless every enrollment ID exists in this school and its
    /// class and subject fall inside the scope; otherwise it returns normally.
    /// </summary>
    public async Task EnsureCanActOnEnrollmentsAsync(TeachingScope scope,
        long schoolId, IReadOnlyCollection<long> enrollmentIds)
    {
        if (scope.IsUnrestricted)             return;
        // An empty or null ID list passes for any scope, even one with no reach, because this test
        // comes before the reach test.
        if (enrollmentIds is null or { Count: 0 }) return;

        if (!scope.HasReach)
            throw new UnauthorizedAccessException(
                "You are not assigned to teach any subject, so there is nothing you can change here.");

        // Loads class, subject and year for each requested enrollment in this school, with IN @Ids
        // expanding the collection into a list. The left joins and COALESCE keep a row even when
        // its subject or class record is missing, giving blank names.
        var rows = await _dataAccess.LoadDataAsync<EnrollmentRow, object>(@"
            SELECT ce.Id, ce.ClassId, ce.SubjectId, ce.AcademicYearId,
                   COALESCE(sub.SubjectTitle, '') AS SubjectTitle,
                   COALESCE(c.ClassName, '')      AS ClassName
              FROM courseenrollment ce
              LEFT JOIN subjects sub ON sub.Id = ce.SubjectId
              LEFT JOIN classes  c   ON c.Id   = ce.ClassId
             WHERE ce.SchoolId = @SchoolId
               AND ce.Id IN @Ids;",
            new { SchoolId = schoolId, Ids = enrollmentIds }, ConnName);

        // Duplicate IDs are removed before comparing, so IDs {5, 5, 9} expect 2 rows. Any
        // shortfall means an ID is unknown or belongs to another school, and the whole request is
        // refused.
        if (rows.Count != enrollmentIds.Distinct().Count())
            throw new UnauthorizedAccessException(
                "Some of those records no longer exist, or do not belong to this school.");

        // Resolve allowed subjects once per class, not once per row.
        var allowedByClass = new Dictionary<long, HashSet<long>?>();
        foreach (var row in rows)
        {
            // Caches results by ClassId, so ten enrollments in two classes cost two subject
            // lookups. Each lookup uses the academic year of the first row seen for that class.
            if (!allowedByClass.TryGetValue(row.ClassId, out var allowed))
            {
                allowed = await GetAllowedSubjectIdsAsync(scope, schoolId, row.AcademicYearId, row.ClassId);
                allowedByClass[row.ClassId] = allowed;
            }

            // null means unrestricted (school-wide), which never reaches here.
            if (allowed is not null && !allowed.Contains(row.SubjectId))
            {
                // Blank names from the COALESCE fallbacks are replaced so that the message still
                // reads as a sentence.
                string subject = string.IsNullOrWhiteSpace(row.SubjectTitle) ? "that subject" : row.SubjectTitle;
                string cls     = string.IsNullOrWhiteSpace(row.ClassName)    ? "that class"   : row.ClassName;
                throw new UnauthorizedAccessException(
                    $"You are not assigned to teach {subject} in {cls}.");
            }
        }
    }

    /// <summary>
    /// Finds the caller's active employee row in this school through userschools. It takes the
    /// first row returned, or null when there is none, and GetScopeAsync turns null into Nothing
    /// unless the caller is school-wide.
    /// </summary>
    private async Task<StaffRow?> LoadStaffAsync(long schoolId, long userId)
        => (await _dataAccess.LoadDataAsync<StaffRow, object>(@"
            SELECT e.Id AS EmployeeId, e.DepartmentId
              FROM employees  e
              JOIN userschools us ON us.Id = e.UserSchoolId
             WHERE e.SchoolId = @SchoolId
               AND us.UserId  = @UserId
               AND e.IsActive = 1;",
            new { SchoolId = schoolId, UserId = userId }, ConnName)).FirstOrDefault();

    /// <summary>
    /// Receives EmployeeId and DepartmentId by column alias. DepartmentId is nullable, so an
    /// employee without a department maps cleanly and fails the department-head test.
    /// </summary>
    private sealed class StaffRow
    {
        public long   EmployeeId   { get; set; }
        public long?  DepartmentId { get; set; }
    }

    /// <summary>
    /// Holds one enrollment along with the names used in refusal messages; the strings default to
    /// empty.
    /// </summary>
    private sealed class EnrollmentRow
    {
        public long   Id             { get; set; }
        public long   ClassId        { get; set; }
        public long   SubjectId      { get; set; }
        public long   AcademicYearId { get; set; }
        public string SubjectTitle   { get; set; } = string.Empty;
        public string ClassName      { get; set; } = string.Empty;
    }

    /// <summary>
    /// A two-column row for the pair query, filled from the selected ClassId and SubjectId columns.
    /// </summary>
    private sealed class ClassSubjectPair
    {
        public long ClassId   { get; set; }
        public long SubjectId { get; set; }
    }
}
