/*
 * Reads the mark change log for one school, joined to student, subject, class, exam and user names
 * for display. Every public query appends its own filters and ordering to one shared SELECT whose
 * WHERE already pins the school, then hands the SQL to QueryAsync, which runs it on the "Default"
 * connection. GetLossesAsync narrows the log to changes that removed a mark or took it out of
 * Approved. The two time-window queries cap their row count through Ceiling.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Repositories
{
    public class MarkHistoryRepository : IMarkHistoryRepository
    {
        private readonly IDataAccess _dataAccess;
        private const string ConnName = "Default";

        // One projection shared by every query below, so they all return the same MarkHistoryRowDto.
        //
        // Joined names are COALESCEd so a history row whose joined record is missing still shows
        // up with blanks instead of nulls.
        private const string BaseSelect = @"
        SELECT  mh.EnrollmentId,
                mh.StudentId,
                COALESCE(stu.StudentCode, '')                                   AS StudentCode,
                COALESCE(stu.FirstName || ' ' || COALESCE(stu.LastName, ''), '') AS StudentName,
                COALESCE(sub.SubjectCode, '')                                   AS SubjectCode,
                COALESCE(sub.SubjectTitle, '')                                  AS SubjectTitle,
                COALESCE(cls.ClassName, '')                                     AS ClassName,
                COALESCE(exm.ExamName, '')                                      AS ExamName,
                mh.OldMark,
                mh.NewMark,
                mh.OldStatus,
                mh.NewStatus,
                mh.ChangedBy,
                COALESCE(usr.FirstName || ' ' || COALESCE(usr.LastName, ''), '') AS ChangedByName,
                mh.ChangedAt,
                mh.Source,
                mh.BatchId
          FROM  markhistory mh
          LEFT  JOIN students     stu ON stu.Id = mh.StudentId
          LEFT  JOIN subjects     sub ON sub.Id = mh.SubjectId
          LEFT  JOIN classes      cls ON cls.Id = mh.ClassId
          LEFT  JOIN examinations exm ON exm.Id = mh.ExamId
          LEFT  JOIN users        usr ON usr.Id = mh.ChangedBy
         WHERE  mh.SchoolId = @SchoolId";

        public MarkHistoryRepository(IDataAccess dataAccess)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        }

        public Task<List<MarkHistoryRowDto>> GetForEnrollmentAsync(long schoolId, long enrollmentId)
        {
            // Newest change comes first; mh.Id breaks ties between changes stamped with the same
            // ChangedAt so the order stays stable.
            const string sql = BaseSelect + @"
               AND mh.EnrollmentId = @EnrollmentId
             ORDER BY mh.ChangedAt DESC, mh.Id DESC;";
            return QueryAsync(sql, new { SchoolId = schoolId, EnrollmentId = enrollmentId });
        }

        public Task<List<MarkHistoryRowDto>> GetForStudentAsync(long schoolId, long academicYearId, long studentId)
        {
            // Filters by academic year and student together, so the same student's changes from
            // another year are left out.
            const string sql = BaseSelect + @"
               AND mh.AcademicYearId = @AcademicYearId
               AND mh.StudentId      = @StudentId
             ORDER BY mh.ChangedAt DESC, mh.Id DESC;";
            return QueryAsync(sql, new { SchoolId = schoolId, AcademicYearId = academicYearId, StudentId = studentId });
        }

        public Task<List<MarkHistoryRowDto>> GetForGroupAsync(long schoolId, long academicYearId, long classId, long subjectId, long examId)
        {
            const string sql = BaseSelect + @"
               AND mh.AcademicYearId = @AcademicYearId
               AND mh.ClassId        = @ClassId
               AND mh.SubjectId      = @SubjectId
               AND mh.ExamId         = @ExamId
             ORDER BY mh.ChangedAt DESC, mh.Id DESC;";
            return QueryAsync(sql, new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, SubjectId = subjectId, ExamId = examId });
        }

        public Task<List<MarkHistoryRowDto>> GetBatchAsync(long schoolId, string batchId)
        {
            // A null, empty or whitespace batch id returns an empty list without touching the
            // database.
            if (string.IsNullOrWhiteSpace(batchId))
            {
                return Task.FromResult(new List<MarkHistoryRowDto>());
            }

            // Lists a batch alphabetically by student rather than by time, with mh.Id ordering
            // each student's rows.
            const string sql = BaseSelect + @"
               AND mh.BatchId = @BatchId
             ORDER BY stu.FirstName, stu.LastName, mh.Id;";
            return QueryAsync(sql, new { SchoolId = schoolId, BatchId = batchId });
        }

        public Task<List<MarkHistoryRowDto>> GetRecentAsync(long schoolId, DateTime since, int limit = 200)
        {
            // Since is inclusive (>=), and the cap is applied after sorting, so the newest rows
            // are the ones kept.
            const string sql = BaseSelect + @"
               AND mh.ChangedAt >= @Since
             ORDER BY mh.ChangedAt DESC, mh.Id DESC
             LIMIT @Limit;";
            return QueryAsync(sql, new { SchoolId = schoolId, Since = since, Limit = Ceiling(limit) });
        }

        public Task<List<MarkHistoryRowDto>> GetLossesAsync(long schoolId, DateTime since, int limit = 200)
        {
            // Approved is passed as a parameter rather than inlined. A change to a NULL NewStatus
            // does not satisfy the second branch, since NULL <> 'Approved' is not true in SQL.
            const string sql = BaseSelect + @"
               AND mh.ChangedAt >= @Since
               AND (
                     -- A mark that existed and no longer does.
                     (mh.OldMark IS NOT NULL AND mh.NewMark IS NULL)
                     -- Or one pushed back out of Approved, which quietly drops it from
                     -- report cards without the mark itself changing at all.
                  OR (mh.OldStatus = @Approved AND mh.NewStatus <> @Approved)
                   )
             ORDER BY mh.ChangedAt DESC, mh.Id DESC
             LIMIT @Limit;";
            return QueryAsync(sql, new { SchoolId = schoolId, Since = since, Limit = Ceiling(limit), Approved = "Approved" });
        }

        // Keeps every pull bounded; out-of-range limits fall back to the default.
        private static int Ceiling(int limit)
        {
            // For example, 0 or -5 becomes 200, 6000 becomes 200, and 50 or 5000 pass through
            // unchanged.
            return limit <= 0 || limit > 5000 ? 200 : limit;
        }

        private async Task<List<MarkHistoryRowDto>> QueryAsync(string sql, object args)
        {
            // Rows map onto MarkHistoryRowDto by column alias. A student with FirstName "Ana" and
            // no LastName comes back as "Ana " with a trailing space, and one with no matching
            // student row comes back as an empty string.
            return await _dataAccess.LoadDataAsync<MarkHistoryRowDto, object>(
                sql, args, ConnName);
        }
    }
}
