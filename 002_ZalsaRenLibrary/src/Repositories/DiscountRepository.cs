/*
 * Stores per-student fee discounts for a school and academic year, each row tying a class, student
 * and school fee to a discount amount. Reads return lists scoped by school plus year, student or
 * class, in a fixed order. Writes set the school and a generated id, then log the change to the
 * sync tracker, ignoring any logging failure. Values are written as given, and update and delete
 * report true without checking whether a row matched.
 */
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class DiscountRepository : IDiscountRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    private const string ConnName = "Default";
    /// <summary>
    /// Shared column list spliced into every SELECT so each query maps the same Discount fields.
    /// </summary>
    private const string SelectColumns = "Id, SchoolId, AcademicYearId, ClassId, StudentId, SchoolFeeId, DiscountAmount";

    public DiscountRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    /// <summary>
    /// Ordered by class then student, so a school-wide list groups each class's discounts together.
    /// </summary>
    public async Task<List<Discount>> GetBySchoolAsync(long schoolId, long academicYearId)
    {
        string sql = $@"SELECT {SelectColumns} FROM discounts
                     WHERE SchoolId = @SchoolId AND AcademicYearId = @AcademicYearId
                     ORDER BY ClassId, StudentId;";
        return await _dataAccess.LoadDataAsync<Discount, object>(sql,
            new { SchoolId = schoolId, AcademicYearId = academicYearId }, ConnName);
    }

    public async Task<List<Discount>> GetByStudentAsync(long schoolId, long studentId, long academicYearId)
    {
        string sql = $@"SELECT {SelectColumns} FROM discounts
                     WHERE SchoolId = @SchoolId AND StudentId = @StudentId
                       AND AcademicYearId = @AcademicYearId
                     ORDER BY SchoolFeeId;";
        return await _dataAccess.LoadDataAsync<Discount, object>(sql,
            new { SchoolId = schoolId, StudentId = studentId, AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// Sorting by student then fee keeps each student's discounts adjacent within the class.
    /// </summary>
    public async Task<List<Discount>> GetByClassAsync(long schoolId, long classId, long academicYearId)
    {
        string sql = $@"SELECT {SelectColumns} FROM discounts
                     WHERE SchoolId = @SchoolId AND ClassId = @ClassId
                       AND AcademicYearId = @AcademicYearId
                     ORDER BY StudentId, SchoolFeeId;";
        return await _dataAccess.LoadDataAsync<Discount, object>(sql,
            new { SchoolId = schoolId, ClassId = classId, AcademicYearId = academicYearId }, ConnName);
    }

    /// <summary>
    /// A row from another school is not returned even when the id matches, yielding null.
    /// </summary>
    public async Task<Discount?> GetByIdAsync(long schoolId, long id)
    {
        string sql = $@"SELECT {SelectColumns} FROM discounts
                     WHERE Id = @Id AND SchoolId = @SchoolId;";
        var list = await _dataAccess.LoadDataAsync<Discount, object>(sql,
            new { Id = id, SchoolId = schoolId }, ConnName);
        return list.FirstOrDefault();
    }

    /// <summary>
    /// Overwrites discount.SchoolId with schoolId and replaces any existing Id with a generated
    /// one, so the caller's object holds the stored key on return.
    /// </summary>
    public async Task<long> InsertAsync(long schoolId, Discount discount)
    {
        discount.SchoolId = schoolId;
        discount.Id = await _idGenerator.NextIdAsync("discounts", schoolId);

        string sql = @"INSERT INTO discounts
                        (Id, SchoolId, AcademicYearId, ClassId, StudentId, SchoolFeeId, DiscountAmount)
                    VALUES
                        (@Id, @SchoolId, @AcademicYearId, @ClassId, @StudentId, @SchoolFeeId, @DiscountAmount);";

        await _dataAccess.SaveDataAsync(sql, discount, ConnName);
        try { await _syncTracker.LogChangeAsync("discounts", "INSERT", schoolId, discount.Id, discount); } catch { }
        return discount.Id;
    }

    /// <summary>
    /// Only the amount changes, and the sync log receives just Id and the new DiscountAmount rather
    /// than the full row.
    /// </summary>
    public async Task<bool> UpdateAmountAsync(long schoolId, long id, long newAmount)
    {
        string sql = @"UPDATE discounts SET DiscountAmount = @Amount WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Amount = newAmount, Id = id, SchoolId = schoolId }, ConnName);
        try { await _syncTracker.LogChangeAsync("discounts", "UPDATE", schoolId, id, new { Id = id, DiscountAmount = newAmount }); } catch { }
        return true;
    }

    /// <summary>
    /// Scoped by SchoolId, so an id from another school deletes nothing yet still returns true and
    /// logs a DELETE.
    /// </summary>
    public async Task<bool> DeleteAsync(long schoolId, long id)
    {
        string sql = @"DELETE FROM discounts WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = id, SchoolId = schoolId }, ConnName);
        try { await _syncTracker.LogChangeAsync("discounts", "DELETE", schoolId, id, null); } catch { }
        return true;
    }
}
