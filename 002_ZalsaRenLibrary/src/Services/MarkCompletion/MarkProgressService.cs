/*
 * Builds the mark-progress report: it loads completion rows, teacher assignments and
 * suspicious-mark findings, narrows all three to the viewer's allowed (class, subject) pairs when
 * the scope is constrained, and then derives a per-teacher roll-up and a list of unassigned gaps
 * from the narrowed data. RollUpByTeacher and Unassigned are static and work only on the lists
 * passed to them. ChaseAsync maps each requested employee to a user account, stores one unread
 * notification per reachable teacher, and returns how many were sent and which employees could not
 * be reached.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.MarkCompletion;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services.Academics;

namespace ZalsaRen.Library.Services.MarkCompletion;

/// <summary>
/// Orchestrates the <b>MARK PROGRESS</b> reports. Pulls the raw
/// completion data from <see cref="IMarkCompletionService"/>, narrows it to
/// the caller's <see cref="TeachingScope"/>, and reshapes it for display.
/// </summary>
/// <remarks>
/// <para>
/// No migration: this is read-only over data that already exists. The roll-up
/// by teacher works off the teacher↔class↔subject assignments the school has
/// already entered, so it needs nothing the school does not have.
/// </para>
/// </remarks>
public sealed class MarkProgressService : IMarkProgressService
{
  private readonly IMarkCompletionService _completion;
  private readonly ITeachingScopeService _scopes;
  private readonly IEmployeeRepository _employees;
  private readonly INotificationRepository _notifications;

  /// <summary>Initialises the service with its dependencies.</summary>
  public MarkProgressService( IMarkCompletionService completion, ITeachingScopeService scopes, IEmployeeRepository employees, INotificationRepository notifications )
  {
    // Each dependency is rejected here if null, and the fields are readonly, so later calls never
    // find a null field.
    _completion = completion ?? throw new ArgumentNullException( nameof( completion ) );
    _scopes = scopes ?? throw new ArgumentNullException( nameof( scopes ) );
    _employees = employees ?? throw new ArgumentNullException( nameof( employees ) );
    _notifications = notifications ?? throw new ArgumentNullException( nameof( notifications ) );
  }

  /// <inheritdoc />
  public async Task<MarkProgressView> GetProgressAsync( long schoolId, long academicYearId, long sessionId, TeachingScope scope, long? examId = null, CancellationToken ct = default )
  {
    ArgumentNullException.ThrowIfNull( scope );

    // A scope with no reach returns at once with only IsWholeSchool set, and no completion data is
    // queried.
    if ( !scope.HasReach )
    {
      return new MarkProgressView { IsWholeSchool = false };
    }

    // The three loads run one after another, each awaited before the next starts.
    var rows = await _completion.GetCompletionAsync( schoolId, academicYearId, sessionId, examId, ct );
    var teachers = await _completion.GetTeachersAsync( schoolId, academicYearId, ct );
    var findings = await _completion.GetSuspiciousMarksAsync( schoolId, academicYearId, sessionId, examId, ct );
    // Cancellation is checked once more after the loads and before any filtering or reshaping.
    ct.ThrowIfCancellationRequested();

    // A constrained scope sees only its own classes; an unrestricted one sees
    // the school. The narrowing happens here so the same report serves both.
    if ( !scope.IsUnrestricted )
    {
      // The allowed set is built only from pairs that appear in the rows, so a teacher assignment
      // or finding whose pair has no row is dropped, even if the scope would permit it.
      var allowed = await AllowedPairsAsync( scope, schoolId, academicYearId, rows, ct );

      rows = rows.Where( r => allowed.Contains( (r.ClassId, r.SubjectId) ) ).ToList();
      teachers = teachers.Where( t => allowed.Contains( (t.ClassId, t.SubjectId) ) ).ToList();
      findings = findings.Where( f => allowed.Contains( (f.ClassId, f.SubjectId) ) ).ToList();
    }

    // ByTeacher and Unassigned are computed from the lists after narrowing, so a constrained
    // viewer's roll-up and gap list cover only their own pairs.
    return new MarkProgressView
    {
      Rows = rows,
      Teachers = teachers,
      Suspicious = findings,
      IsWholeSchool = scope.IsUnrestricted,
      ByTeacher = RollUpByTeacher( rows, teachers ),
      Unassigned = Unassigned( rows, teachers )
    };
  }

  /// <summary>The (class, subject) pairs a constrained scope may see.</summary>
  private async Task<HashSet<(long ClassId, long SubjectId)>> AllowedPairsAsync( TeachingScope scope, long schoolId, long academicYearId, IReadOnlyList<MarkCompletionRow> rows, CancellationToken ct )
  {
    var allowed = new HashSet<(long, long)>();

    // Only the classes the roster names are checked. Subjects are resolved
    // per class because a teacher may hold different subject sets in
    // different classes.
    var allowedClasses = await _scopes.GetAllowedClassIdsAsync( scope, schoolId, academicYearId );

    foreach ( var classId in rows.Select( r => r.ClassId ).Distinct() )
    {
      ct.ThrowIfCancellationRequested();

      // A null class list means no class restriction, so every class in the rows goes on to the
      // subject check.
      if ( allowedClasses is null || allowedClasses.Contains( classId ) )
      {
        // One subject lookup is made for each distinct class that passes, so the number of calls
        // grows with the number of classes.
        var subjects = await _scopes.GetAllowedSubjectIdsAsync( scope, schoolId, academicYearId, classId );

        foreach ( var subjectId in rows.Where( r => r.ClassId == classId ).Select( r => r.SubjectId ).Distinct() )
        {
          // A null subject list admits every subject in the class. Example: if class 7 has rows
          // for subjects 3 and 4 and the allowed subjects are {3}, only (7, 3) is added.
          if ( subjects is null || subjects.Contains( subjectId ) )
          {
            allowed.Add( (classId, subjectId) );
          }
        }
      }
    }

    return allowed;
  }

  /// <summary>
  /// Folds the heat-map into one entry per teacher.
  /// </summary>
  /// <remarks>
  /// Walks each teacher's own assignments rather than grouping the heat-map
  /// by teacher: a teacher with several assignment rows for one (class, subject)
  /// must see that pair's rows once, not once per assignment. <c>DistinctBy</c>
  /// keeps the first occurrence.
  /// </remarks>
  public static IReadOnlyList<MarkProgressTeacher> RollUpByTeacher( IReadOnlyList<MarkCompletionRow> rows, IReadOnlyList<MarkCompletionTeacher> teachers )
  {
    // A pair can own several rows, for example one per exam id, so each key maps to a list.
    var rowsByPair = rows.GroupBy( r => (r.ClassId, r.SubjectId) ).ToDictionary( g => g.Key, g => g.ToList() );

    return teachers
        .GroupBy( t => t.EmployeeId )
        .Select( group =>
        {
          // Example: a teacher with two assignment rows for (7, 3), where that pair has rows for
          // exams 1 and 2, expands to four rows, which reduce to two. An assignment with no
          // matching rows adds nothing.
          var taught = group
              .SelectMany( t => rowsByPair.TryGetValue( (t.ClassId, t.SubjectId), out var rs ) ? rs : new List<MarkCompletionRow>() )
              .DistinctBy( r => (r.ClassId, r.SubjectId, r.ExamId) )
              .ToList();

          // Name, email and telephone come from the employee's first assignment row. Values on any
          // later rows are ignored.
          var first = group.First();

          return new MarkProgressTeacher
          {
            EmployeeId = group.Key,
            TeacherName = first.TeacherName,
            Email = first.Email,
            Telephone = first.Telephone,
            Rows = taught
          };
        } )

        // Teachers with no rows are dropped; the rest sort worst-first.
        .Where( t => t.Rows.Count > 0 )
        .OrderByDescending( t => t.Missing )
        .ThenByDescending( t => t.UntouchedGroups )
        .ThenBy( t => t.TeacherName, StringComparer.CurrentCultureIgnoreCase )
        .ToList();
  }

  /// <summary>
  /// The class/subject rows no recorded teacher holds.
  /// </summary>
  /// <remarks>
  /// The orphan panel: no teacher holds that class and subject, so nobody is
  /// there to fill the rest of it. Only rows with an actual gap are listed,
  /// the largest gaps first.
  /// </remarks>
  public static IReadOnlyList<MarkCompletionRow> Unassigned( IReadOnlyList<MarkCompletionRow> rows, IReadOnlyList<MarkCompletionTeacher> teachers )
  {
    // A single assignment from any teacher is enough to mark a pair as held.
    var held = teachers.Select( t => (t.ClassId, t.SubjectId) ).ToHashSet();

    // Rows with Missing of zero or less are never listed, whether or not anyone holds them.
    return rows
        .Where( r => r.Missing > 0 && !held.Contains( (r.ClassId, r.SubjectId) ) )
        .OrderByDescending( r => r.Missing )
        .ToList();
  }

  /// <inheritdoc />
  public async Task<MarkChaseResult> ChaseAsync( long schoolId, long academicYearId, IReadOnlyCollection<MarkChaseRequest> requests, CancellationToken ct = default )
  {
    ArgumentNullException.ThrowIfNull( requests );

    // An empty request list returns before any employee lookup.
    if ( requests.Count == 0 )
    {
      return new MarkChaseResult( 0, Array.Empty<long>() );
    }

    // Employee id → the user account the notification is delivered to.
    var employees = await _employees.GetEmployeesWithUserAsync( schoolId, academicYearId );
    // If an employee appears more than once, the first UserId wins.
    var userByEmployee = employees
        .GroupBy( e => e.EmployeeId )
        .ToDictionary( g => g.Key, g => g.First().UserId );

    var sent = 0;
    var unreachable = new List<long>();

    foreach ( var request in requests )
    {
      ct.ThrowIfCancellationRequested();

      // Both a missing mapping and a user id of zero or less count as unreachable. Duplicate
      // requests are handled independently, so the same teacher can get two notifications or be
      // listed twice.
      if ( !userByEmployee.TryGetValue( request.EmployeeId, out var userId ) || userId <= 0 )
      {
        // A teacher without an account has nobody to tell.
        unreachable.Add( request.EmployeeId );
        continue;
      }

      // Inserts run one at a time. If one throws, the notifications already stored stay stored and
      // no result is returned.
      await _notifications.InsertAsync( new Notification
      {
        UserId = userId,
        SchoolId = schoolId,
        Title = request.Title,
        Message = request.Message,
        IsRead = false,
        CreatedAt = DateTime.UtcNow
      } );

      // The count includes only requests whose insert completed.
      sent++;
    }

    return new MarkChaseResult( sent, unreachable );
  }
}
