/*
 * Reads mark-entry progress for a school, academic year and session through the shared data-access
 * layer, as four independent queries that keep no state between calls. The completion rows and the
 * scope totals apply the same pupil filters: an active registration in the class, an active
 * student record, and no exemption from the subject. Because of that shared filter, a screen's
 * headline figure and its list count the same slots. A null exam id is sent as zero, which every
 * session-scoped query reads as all exams in the session. Teacher assignments are scoped to the
 * year only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using ZalsaRen.Library.Models.DTOs.MarkCompletion;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services.MarkCompletion;

public sealed class MarkCompletionService : IMarkCompletionService
{
    private readonly IDataAccess _dataAccess;
    /// <summary>
    /// Passed as the connection id to every query, so all four read through the same configured
    /// connection.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>
    /// Fails at construction on a null data-access object, so no method has to check it later.
    /// </summary>
    public MarkCompletionService(IDataAccess dataAccess) =>
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));

    /// <summary>
    /// Returns one row per class, subject and exam in the session, ordered by class code, subject
    /// title and exam code. A group with no remaining pupils after the filters yields no row at all
    /// rather than a zero row. Expected counts every eligible slot, Entered those with a mark, and
    /// Approved those with a mark and status Approved, so Approved never exceeds Entered, which
    /// never exceeds Expected.
    /// </summary>
    public async Task<IReadOnlyList<MarkCompletionRow>> GetCompletionAsync(
        long schoolId, long academicYearId, long sessionId, long? examId = null, CancellationToken ct = default)
    {
        // Example: a class of 30 where two pupils left and three are exempt from the subject gives
        // Expected 25 for that subject and exam. With 20 marks entered and 12 of them approved,
        // the row carries Entered 20 and Approved 12. The latest entry time comes back as text in
        // LastEnteredAtText, taken from the group's maximum EnteredAt.
        return await _dataAccess.LoadDataAsync<MarkCompletionRow, object>(sqlStatement: @"
            SELECT
                ce.ClassId,
                c.ClassCode,
                c.ClassName,
                ce.SubjectId,
                s.SubjectCode,
                s.SubjectTitle,
                e.SessionId,
                ses.SessionName,
                ce.ExamId,
                e.ExamCode,
                e.ExamName,
                COUNT(*)                                                      AS Expected,
                SUM(CASE WHEN ce.StudentMark IS NOT NULL THEN 1 ELSE 0 END)   AS Entered,
                SUM(CASE WHEN ce.StudentMark IS NOT NULL
                          AND ce.MarkStatus = 'Approved' THEN 1 ELSE 0 END)   AS Approved,
                -- Read as text and converted in the model, not by the mapper. The column
                -- is TEXT in SQLite and DATETIME in MySQL, written by two tiers that do
                -- not agree on a format, and a value the mapper will not take fails the
                -- whole report rather than one timestamp. CAST(... AS CHAR) is accepted by
                -- both: MySQL names the type, and SQLite reads CHAR as text affinity.
                CAST(MAX(ce.EnteredAt) AS CHAR)                               AS LastEnteredAtText
            FROM courseenrollment ce
            INNER JOIN classes      c   ON c.Id   = ce.ClassId
            INNER JOIN subjects     s   ON s.Id   = ce.SubjectId
            INNER JOIN examinations e   ON e.Id   = ce.ExamId
            INNER JOIN sessions     ses ON ses.Id = e.SessionId

            -- STILL IN THE CLASS. A pupil who left in October keeps their mark slots,
            -- and counting them means the teacher can never reach the end of the list.
            -- Joined rather than filtered with EXISTS so a slot whose registration has
            -- gone entirely drops out too.
            INNER JOIN studentregistration streg
                    ON  streg.SchoolId       = ce.SchoolId
                    AND streg.AcademicYearId = ce.AcademicYearId
                    AND streg.ClassId        = ce.ClassId
                    AND streg.StudentId      = ce.StudentId
                    AND streg.IsActive       = 1
            INNER JOIN students stu
                    ON  stu.Id       = ce.StudentId
                    AND stu.SchoolId = ce.SchoolId
                    AND stu.IsActive = 1

            WHERE ce.SchoolId       = @SchoolId
              AND ce.AcademicYearId = @AcademicYearId
              AND e.SessionId       = @SessionId

              -- AND ACTUALLY TAKES THE SUBJECT. Enrolment ticks the whole class, so a
              -- pupil who does not offer Further Maths still has an empty cell in it.
              -- Without this the teacher who has marked everybody who sits the paper
              -- reads as permanently behind -- which is the whole reason the table
              -- exists. See subjectexemptions.
              AND NOT EXISTS (
                    SELECT 1 FROM subjectexemptions ex
                     WHERE ex.SchoolId       = ce.SchoolId
                       AND ex.AcademicYearId = ce.AcademicYearId
                       AND ex.ClassId        = ce.ClassId
                       AND ex.SubjectId      = ce.SubjectId
                       AND ex.StudentId      = ce.StudentId)
              -- Zero means every exam in the session, which is what these reports did
              -- before an exam could be chosen. Written this way rather than built into
              -- the string so the statement stays one cached plan either way.
              AND (@ExamId = 0 OR ce.ExamId = @ExamId)
            GROUP BY ce.ClassId, c.ClassCode, c.ClassName,
                     ce.SubjectId, s.SubjectCode, s.SubjectTitle,
                     e.SessionId, ses.SessionName,
                     ce.ExamId, e.ExamCode, e.ExamName
            ORDER BY c.ClassCode, s.SubjectTitle, e.ExamCode;",
            parameters: new { SchoolId = schoolId, AcademicYearId = academicYearId,
                              SessionId = sessionId, ExamId = examId ?? 0 },
            connectionStringName: ConnName,
            isStoredProcedure: false);
    }

    /// <summary>
    /// Returns the headline totals for the same scope as GetCompletionAsync, and both counting
    /// subqueries repeat its registration, student and exemption filters. Entered is the Enrolments
    /// count narrowed to slots that have a mark, so it never exceeds Enrolments.
    /// </summary>
    public async Task<MarkReportScope> GetScopeAsync(
        long schoolId, long academicYearId, long sessionId, long? examId = null, CancellationToken ct = default)
    {
        // TeachersAssigned ignores the session and exam, so it stays the same across every session
        // of a year. It counts people rather than assignments: three assignments held by two
        // employees give 2.
        var row = await _dataAccess.LoadDataAsync<MarkReportScope, object>(sqlStatement: @"
            SELECT
                -- COUNTED THE SAME WAY AS THE ROWS. This is the figure a screen shows
                -- beside the list, and the two disagreeing is worse than either being
                -- wrong: it reads as the page being broken. Pupils who have left and
                -- pupils who do not offer the subject are left out of both.
                (SELECT COUNT(*)
                   FROM courseenrollment ce
                   INNER JOIN examinations e ON e.Id = ce.ExamId
                   INNER JOIN studentregistration streg
                           ON  streg.SchoolId       = ce.SchoolId
                           AND streg.AcademicYearId = ce.AcademicYearId
                           AND streg.ClassId        = ce.ClassId
                           AND streg.StudentId      = ce.StudentId
                           AND streg.IsActive       = 1
                   INNER JOIN students stu
                           ON stu.Id = ce.StudentId AND stu.SchoolId = ce.SchoolId AND stu.IsActive = 1
                  WHERE ce.SchoolId       = @SchoolId
                    AND ce.AcademicYearId = @AcademicYearId
                    AND e.SessionId       = @SessionId
                    AND (@ExamId = 0 OR ce.ExamId = @ExamId)
                    AND NOT EXISTS (
                          SELECT 1 FROM subjectexemptions ex
                           WHERE ex.SchoolId = ce.SchoolId AND ex.AcademicYearId = ce.AcademicYearId
                             AND ex.ClassId = ce.ClassId AND ex.SubjectId = ce.SubjectId
                             AND ex.StudentId = ce.StudentId))            AS Enrolments,

                (SELECT COUNT(*)
                   FROM courseenrollment ce
                   INNER JOIN examinations e ON e.Id = ce.ExamId
                   INNER JOIN studentregistration streg
                           ON  streg.SchoolId       = ce.SchoolId
                           AND streg.AcademicYearId = ce.AcademicYearId
                           AND streg.ClassId        = ce.ClassId
                           AND streg.StudentId      = ce.StudentId
                           AND streg.IsActive       = 1
                   INNER JOIN students stu
                           ON stu.Id = ce.StudentId AND stu.SchoolId = ce.SchoolId AND stu.IsActive = 1
                  WHERE ce.SchoolId        = @SchoolId
                    AND ce.AcademicYearId  = @AcademicYearId
                    AND e.SessionId        = @SessionId
                    AND (@ExamId = 0 OR ce.ExamId = @ExamId)
                    AND ce.StudentMark IS NOT NULL
                    AND NOT EXISTS (
                          SELECT 1 FROM subjectexemptions ex
                           WHERE ex.SchoolId = ce.SchoolId AND ex.AcademicYearId = ce.AcademicYearId
                             AND ex.ClassId = ce.ClassId AND ex.SubjectId = ce.SubjectId
                             AND ex.StudentId = ce.StudentId))            AS Entered,

                -- Year-scoped, not session-scoped: who teaches a subject is decided for
                -- the year, so a session with no assignments is not a different state.
                -- DISTINCT PEOPLE, not assignments. COUNT(*) here reported a teacher
                -- holding four subjects as four teachers, so a one-teacher school read
                -- as fully staffed.
                (SELECT COUNT(DISTINCT st.EmployeeId)
                   FROM subjectteachers st
                  WHERE st.SchoolId       = @SchoolId
                    AND st.AcademicYearId = @AcademicYearId)             AS TeachersAssigned",
            parameters: new { SchoolId = schoolId, AcademicYearId = academicYearId,
                              SessionId = sessionId, ExamId = examId ?? 0 },
            connectionStringName: ConnName,
            isStoredProcedure: false);

        // The statement is a single SELECT of scalar subqueries with no FROM, so it yields one
        // row, and the all-zero fallback only covers an empty result.
        return row.FirstOrDefault() ?? new MarkReportScope(0, 0, 0);
    }

    /// <summary>
    /// Lists every subject assignment for the year, one row per assignment. A teacher holding
    /// several classes or subjects therefore appears several times, and all rows are ordered by the
    /// resolved name.
    /// </summary>
    public async Task<IReadOnlyList<MarkCompletionTeacher>> GetTeachersAsync(
        long schoolId, long academicYearId, CancellationToken ct = default)
    {
        // Name example: first name Ann with last name Lee gives Ann Lee, and a null or empty last
        // name gives just Ann. With no user record both parts are empty, NULLIF turns the empty
        // trimmed text into null, and COALESCE falls back to Staff # followed by the employee id.
        // Email and Telephone stay null for such staff. Only the subject registration and employee
        // joins are inner, so an assignment whose registration or employee row is missing drops
        // out.
        return await _dataAccess.LoadDataAsync<MarkCompletionTeacher, object>(sqlStatement: @"
            SELECT
                st.ClassId,
                sr.SubjectId,
                st.EmployeeId,
                -- A name even without a login. Staff carry no name of their own -- it
                -- lives on the user record -- so one with no login is named by their
                -- staff number rather than printed as an empty row nobody can act on.
                COALESCE(
                    NULLIF(TRIM(COALESCE(u.FirstName, '') ||
                        CASE WHEN u.LastName IS NOT NULL AND u.LastName != ''
                             THEN ' ' || u.LastName ELSE '' END), ''),
                    'Staff #' || CAST(e.Id AS CHAR))                     AS TeacherName,
                u.Email,
                u.Telephone,
                st.IsMainTeacher
            FROM subjectteachers st
            INNER JOIN subjectregistration sr ON sr.Id = st.SubjectRegistrationId
            INNER JOIN employees   e  ON e.Id  = st.EmployeeId
            -- LEFT, not INNER. employees.UserSchoolId is nullable and often null: a
            -- member of staff with no login had no row here at all, so their subjects
            -- fell into the nobody-assigned bucket and the office chased nobody. They
            -- now appear, named by their staff record, and the chase reports that it
            -- could not reach them -- which is true, and useful, where silence was not.
            LEFT  JOIN userschools us ON us.Id = e.UserSchoolId
            LEFT  JOIN users       u  ON u.Id  = us.UserId
            WHERE st.SchoolId       = @SchoolId
              AND st.AcademicYearId = @AcademicYearId
            ORDER BY TeacherName;",
            parameters: new { SchoolId = schoolId, AcademicYearId = academicYearId },
            connectionStringName: ConnName,
            isStoredProcedure: false);
    }

    /// <summary>
    /// Flags groups of entered marks, per class, subject and exam, that look implausible, as rows
    /// from the two halves of a UNION ALL. Results are ordered by class name, subject title and
    /// exam name, which are ORDER BY positions 2, 4 and 6. TeacherNames comes back empty from both
    /// halves.
    /// </summary>
    public async Task<IReadOnlyList<SuspiciousMarkRow>> GetSuspiciousMarksAsync(
        long schoolId, long academicYearId, long sessionId, long? examId = null, CancellationToken ct = default)
    {
        // The first half marks a group AboveTotal when any mark is above its row's TotalMark or
        // below zero, counting only the offending marks: marks 55 and 52 against a total of 50
        // give Affected 2, Value 55 and ExamTotal 50. The second half needs at least five marks
        // that are all equal. Six zeros give AllZero with Value 0, seven marks of 40 give
        // AllIdentical with Value 40, and four equal marks give nothing. A group can appear under
        // both findings, for example five marks of 60 against a total of 50.
        return await _dataAccess.LoadDataAsync<SuspiciousMarkRow, object>(sqlStatement: @"
            SELECT
                ce.ClassId, c.ClassName,
                ce.SubjectId, s.SubjectTitle,
                ce.ExamId, e.ExamName,
                'AboveTotal' AS Finding,
                COUNT(*)     AS Affected,
                MAX(ce.StudentMark) AS Value,
                MAX(ce.TotalMark) AS ExamTotal,
                '' AS TeacherNames
            FROM courseenrollment ce
            INNER JOIN classes      c ON c.Id = ce.ClassId
            INNER JOIN subjects     s ON s.Id = ce.SubjectId
            INNER JOIN examinations e ON e.Id = ce.ExamId
            WHERE ce.SchoolId = @SchoolId AND ce.AcademicYearId = @AcademicYearId
              AND e.SessionId = @SessionId
              AND (@ExamId = 0 OR ce.ExamId = @ExamId)
              AND ce.StudentMark IS NOT NULL
              -- Out of the subject's own total, the one mark entry checks against.
              AND (ce.StudentMark > ce.TotalMark OR ce.StudentMark < 0)
            GROUP BY ce.ClassId, c.ClassName, ce.SubjectId, s.SubjectTitle,
                     ce.ExamId, e.ExamName

            UNION ALL

            SELECT
                ce.ClassId, c.ClassName,
                ce.SubjectId, s.SubjectTitle,
                ce.ExamId, e.ExamName,
                CASE WHEN MIN(ce.StudentMark) = 0 THEN 'AllZero' ELSE 'AllIdentical' END AS Finding,
                COUNT(*) AS Affected,
                MIN(ce.StudentMark) AS Value,
                MAX(ce.TotalMark) AS ExamTotal,
                '' AS TeacherNames
            FROM courseenrollment ce
            INNER JOIN classes      c ON c.Id = ce.ClassId
            INNER JOIN subjects     s ON s.Id = ce.SubjectId
            INNER JOIN examinations e ON e.Id = ce.ExamId
            WHERE ce.SchoolId = @SchoolId AND ce.AcademicYearId = @AcademicYearId
              AND e.SessionId = @SessionId
              AND (@ExamId = 0 OR ce.ExamId = @ExamId)
              AND ce.StudentMark IS NOT NULL
            GROUP BY ce.ClassId, c.ClassName, ce.SubjectId, s.SubjectTitle,
                     ce.ExamId, e.ExamName
            HAVING COUNT(*) >= 5
               AND MIN(ce.StudentMark) = MAX(ce.StudentMark)

            ORDER BY 2, 4, 6;",
            parameters: new { SchoolId = schoolId, AcademicYearId = academicYearId,
                              SessionId = sessionId, ExamId = examId ?? 0 },
            connectionStringName: ConnName,
            isStoredProcedure: false);
    }
}
