/*
 * Manages which billable services a student takes in a given year and class. Each enrolment row
 * points at a serviceregistration that carries the price and compulsory flag. Reads join or filter
 * by school, year, class and student. BatchInsertAsync and BatchDeleteAsync apply ticked and
 * unticked changes inside one transaction and return how many rows actually changed. Each real
 * insert or delete is followed by a sync log call whose failure is swallowed.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class ServiceEnrollmentRepository : IServiceEnrollmentRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";

    public ServiceEnrollmentRepository(
        IDataAccess dataAccess,
        IIdGenerator idGenerator,
        ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>
    /// Given a student + class + year, returns their enrolled services
    /// with definitions joined in (for invoice generation).
    /// </summary>
    public async Task<List<ServiceEnrollmentDetailDto>> GetEnrolledDetailAsync(
        long schoolId,
        long academicYearId, 
        long classId, 
        long studentId)
    {
        // Inner joins drop any enrolment whose registration or service row is gone; compulsory
        // services sort first because DESC puts the true value ahead, then they sort by
        // ServiceName.
        const string sql = @"
            SELECT
                se.Id,
                se.ServiceRegistrationId,
                sr.ServiceId,
                s.ServiceName,
                s.Description,
                sr.ServiceAmount,
                sr.IsCompulsory
            FROM serviceenrollment se
            INNER JOIN serviceregistration sr ON sr.Id       = se.ServiceRegistrationId
            INNER JOIN services            s  ON s.Id        = sr.ServiceId
            WHERE se.SchoolId       = @SchoolId
              AND se.AcademicYearId = @AcademicYearId
              AND se.ClassId        = @ClassId
              AND se.StudentId      = @StudentId
            ORDER BY sr.IsCompulsory DESC, s.ServiceName;";

        return await _dataAccess.LoadDataAsync<ServiceEnrollmentDetailDto, object>(
            sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, StudentId = studentId },
            ConnName);
    }

    /// <summary>
    /// Returns the set of ServiceRegistrationId values a student is already
    /// enrolled in for a given year+class. Used to pre-tick the checkboxes
    /// in the enrollment UI.
    /// </summary>
    public async Task<HashSet<long>> GetEnrolledRegistrationIdsAsync(
        long schoolId,
        long academicYearId,
        long classId,
        long studentId)
    {
        const string sql = @"SELECT ServiceRegistrationId FROM serviceenrollment
              WHERE SchoolId       = @SchoolId
                AND AcademicYearId = @AcademicYearId
                AND ClassId        = @ClassId
                AND StudentId      = @StudentId;";

        var ids = await _dataAccess.LoadDataAsync<long, object>(
            sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId, ClassId = classId, StudentId = studentId },
            ConnName);

        // Duplicate registration Ids collapse in the set; an empty set means no enrolment for that
        // year and class.
        return ids.ToHashSet();
    }

    /// <summary>
    /// Check if a student is already enrolled in a specific service registration.
    /// Used to prevent duplicate enrollments.
    /// </summary>
    public async Task<bool> IsEnrolledAsync(
        long schoolId,
        long studentId,
        long serviceRegistrationId)
    {
        // Year and class are not in the filter, so an enrolment in any year or class counts. COUNT
        // returns one row; FirstOrDefault would give 0 if none came back.
        const string sql = @"SELECT COUNT(1) FROM serviceenrollment
              WHERE SchoolId             = @SchoolId
                AND StudentId            = @StudentId
                AND ServiceRegistrationId = @ServiceRegistrationId;";

        var count = await _dataAccess.LoadDataAsync<int, object>(
            sql,
            new { SchoolId = schoolId, StudentId = studentId, ServiceRegistrationId = serviceRegistrationId },
            ConnName);

        return count.FirstOrDefault() > 0;
    }

    /// <summary>
    /// Bulk insert enrollment rows inside a single transaction.
    /// Only inserts where not already enrolled (idempotent via WHERE NOT EXISTS).
    /// </summary>
    public async Task<int> BatchInsertAsync(long schoolId, List<ServiceEnrollment> rows)
    {
        // Null or empty input returns 0 before any transaction is opened.
        if (rows == null || rows.Count == 0) return 0;

        int inserted = 0;
        await using var tx = _dataAccess.BeginTransaction(ConnName);

        foreach (var row in rows)
        {
            row.SchoolId = schoolId;
            // The caller's row gets SchoolId and a fresh Id before the insert; an Id is drawn even
            // for a row the NOT EXISTS guard then skips.
            row.Id = await _idGenerator.NextIdAsync("serviceenrollment", schoolId);

            // The guard matches on StudentId and ServiceRegistrationId only, so a pair already
            // present produces 0 affected rows instead of an error.
            const string sql = @"
            INSERT INTO serviceenrollment
                (Id, SchoolId, AcademicYearId, ClassId, StudentId, ServiceRegistrationId)
            SELECT @Id, @SchoolId, @AcademicYearId, @ClassId, @StudentId, @ServiceRegistrationId
             WHERE NOT EXISTS (
                   SELECT 1 FROM serviceenrollment
                    WHERE StudentId             = @StudentId
                      AND ServiceRegistrationId = @ServiceRegistrationId);";

            var rowsAffected = await _dataAccess.SaveDataAsync(sql, row, ConnName);
            
            // Log the insert for sync
            if (rowsAffected != 0)
            {
                // Only rows actually inserted are logged, so skipped duplicates leave no sync
                // entry.
                try
                {
                    await _syncTracker.LogChangeAsync("serviceenrollment", "INSERT", schoolId, row.Id, row);
                }
                catch { }
            }
            
            // The total counts real inserts; e.g. three rows with one already enrolled return 2.
            inserted += rowsAffected;
        }

        // Commit is reached only after every row has run; an exception in the loop leaves it
        // uncommitted while await using disposes the transaction.
        await tx.CommitAsync();
        return inserted;
    }

    /// <summary>Remove enrollment rows by their Id (when unticking).</summary>
    public async Task<int> BatchDeleteAsync(long schoolId, List<long> enrollmentIds)
    {
        if (enrollmentIds == null || enrollmentIds.Count == 0) return 0;

        int deleted = 0;
        await using var tx = _dataAccess.BeginTransaction(ConnName);

        foreach (var id in enrollmentIds)
        {
            const string sql = @"DELETE FROM serviceenrollment WHERE Id = @Id AND SchoolId = @SchoolId;";
            // An Id that does not exist or belongs to another school affects 0 rows and is not
            // logged; a repeated Id in the list is counted once since the second delete finds
            // nothing.
            var rowsAffected = await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
            
            // Log the delete for sync
            if (rowsAffected != 0)
            {
                try
                {
                    await _syncTracker.LogChangeAsync("serviceenrollment", "DELETE", schoolId, id, null);
                }
                catch { }
            }
            
            deleted += rowsAffected;
        }

        await tx.CommitAsync();
        // Returns the rows actually removed, not the list length; e.g. ids 4, 4, 9 with 9 absent
        // give 1.
        return deleted;
    }
}
