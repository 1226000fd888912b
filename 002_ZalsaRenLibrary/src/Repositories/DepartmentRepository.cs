/*
 * Stores and reads a school's departments, always scoped by school id, so a row is never read or
 * changed through another school's id. Inserts and updates first validate the code and name. They
 * then check code uniqueness through DepartmentCodeExistsAsync before writing, and upsert picks
 * between them with DepartmentExistsAsync. Every write is followed by a change-log call to the
 * sync tracker whose failures are ignored, so a saved row stands even when logging fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

public class DepartmentRepository : IDepartmentRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Connection name passed to every data-access call in this repository.
    /// </summary>
    private const string ConnName = "Default";

    public DepartmentRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    public async Task<IEnumerable<Department>> GetDepartmentsAsync(long schoolId)
    {
        const string sql = @"SELECT Id, SchoolId, DepartmentCode, DepartmentName, Details, IsActive FROM departments WHERE SchoolId = @SchoolId ORDER BY DepartmentName;";
        return await _dataAccess.LoadDataAsync<Department, object>(sql, new { SchoolId = schoolId }, ConnName);
    }

    /// <summary>
    /// Filtering on both Id and SchoolId means an id belonging to another school yields null, the
    /// same as a missing row.
    /// </summary>
    public async Task<Department?> GetDepartmentByIdAsync(long schoolId, long departmentId)
    {
        const string sql = @"SELECT Id, SchoolId, DepartmentCode, DepartmentName, Details, IsActive FROM departments WHERE Id = @Id AND SchoolId = @SchoolId;";
        var result = await _dataAccess.LoadDataAsync<Department, object>(sql, new { Id = departmentId, SchoolId = schoolId }, ConnName);
        return result.FirstOrDefault();
    }

    /// <summary>
    /// Mutates the passed department: SchoolId is overwritten with schoolId and Id is replaced by a
    /// freshly generated value, so the caller's object carries the stored key afterwards.
    /// </summary>
    public async Task<long> InsertDepartmentAsync(long schoolId, Department department)
    {
        if (department == null)
            throw new ArgumentNullException(nameof(department));

        if (string.IsNullOrWhiteSpace(department.DepartmentCode))
            throw new ArgumentException("Department code is required.", nameof(department));

        if (string.IsNullOrWhiteSpace(department.DepartmentName))
            throw new ArgumentException("Department name is required.", nameof(department));

        // Check if code already exists for this school
        if (await DepartmentCodeExistsAsync(schoolId, department.DepartmentCode))
        {
            throw new InvalidOperationException($"Department with code '{department.DepartmentCode}' already exists in this school.");
        }

        department.SchoolId = schoolId;
        // The id comes from the generator keyed by table and school rather than from the database,
        // so it is known before the INSERT and can be logged with the row.
        department.Id = await _idGenerator.NextIdAsync("departments", schoolId);
        const string sql = @"INSERT INTO departments (Id, SchoolId, DepartmentCode, DepartmentName, Details, IsActive) VALUES (@Id, @SchoolId, @DepartmentCode, @DepartmentName, @Details, @IsActive);";

        await _dataAccess.SaveDataAsync(sql, department, ConnName);
        
        try { await _syncTracker.LogChangeAsync("departments", "INSERT", schoolId, department.Id, department); } catch { }
        
        return department.Id;
    }

    public async Task<bool> UpdateDepartmentAsync(long schoolId, Department department)
    {
        if (department == null)
            throw new ArgumentNullException(nameof(department));

        if (department.Id <= 0)
            throw new ArgumentException("Invalid department ID.", nameof(department));

        if (string.IsNullOrWhiteSpace(department.DepartmentCode))
            throw new ArgumentException("Department code is required.", nameof(department));

        if (string.IsNullOrWhiteSpace(department.DepartmentName))
            throw new ArgumentException("Department name is required.", nameof(department));

        // The row must exist in this school, and the department code must not
        // belong to a different department in the same school.
        if (!await DepartmentExistsAsync(schoolId, department.Id))
            throw new KeyNotFoundException("That department no longer exists in this school.");
        // Passing the department's own Id excludes it from the count. Saving department 7 with its
        // unchanged code "SCI" finds no clash, while another department already holding "SCI"
        // makes the count 1 and throws.
        if (await DepartmentCodeExistsAsync(schoolId, department.DepartmentCode, excludeDepartmentId: department.Id))
            throw new InvalidOperationException($"Department with code '{department.DepartmentCode}' already exists in this school.");

        department.SchoolId = schoolId;

        // SchoolId appears in both SET and WHERE with the same value, so the update cannot move a
        // department to another school, and a row outside this school matches nothing.
        const string sql = @"UPDATE departments SET DepartmentCode = @DepartmentCode, DepartmentName = @DepartmentName,     Details = @Details, IsActive = @IsActive, SchoolId = @SchoolId WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(sql, department, ConnName);
        
        try { await _syncTracker.LogChangeAsync("departments", "UPDATE", schoolId, department.Id, department); } catch { }
        
        // Returns true whenever the statement runs; the existence check above is what reports a
        // missing department.
        return true;
    }

    public async Task<long> UpsertDepartmentAsync(long schoolId, Department department)
    {
        if (department == null)
            throw new ArgumentNullException(nameof(department));

        // Example: Id 42 that does not exist in this school falls to the insert branch, which
        // assigns a new generated id, so the returned id may differ from 42; Id 0 always inserts.
        if (department.Id > 0 && await DepartmentExistsAsync(schoolId, department.Id))
        {
            await UpdateDepartmentAsync(schoolId, department);
            return department.Id;
        }
        else
        {
            return await InsertDepartmentAsync(schoolId, department);
        }
    }

    public async Task<bool> DeleteDepartmentAsync(long schoolId, long departmentId)
    {
        if (departmentId <= 0)
            throw new ArgumentException("Invalid department ID.", nameof(departmentId));

        const string sql = @"DELETE FROM departments WHERE Id = @Id AND SchoolId = @SchoolId;";

        // No existence check is made, so deleting an id that matches nothing still logs a DELETE
        // and returns true.
        await _dataAccess.SaveDataAsync(sql, new { Id = departmentId, SchoolId = schoolId }, ConnName);
        
        try { await _syncTracker.LogChangeAsync("departments", "DELETE", schoolId, departmentId, null); } catch { }
        
        return true;
    }

    public async Task<bool> DepartmentExistsAsync(long schoolId, long departmentId)
    {
        const string sql = @"SELECT COUNT(1) FROM departments WHERE Id = @Id AND SchoolId = @SchoolId;";
        var result = await _dataAccess.LoadDataAsync<int, object>(sql, new { Id = departmentId, SchoolId = schoolId }, ConnName);
        // FirstOrDefault on an empty result gives 0, which reads as "does not exist".
        return result.FirstOrDefault() > 0;
    }

    /// <summary>
    /// excludeDepartmentId lets an update ignore its own row; without it any row holding the code
    /// counts.
    /// </summary>
    public async Task<bool> DepartmentCodeExistsAsync(long schoolId, string departmentCode, long? excludeDepartmentId = null)
    {
        // The Id != @ExcludeId clause is added only when a value is given; otherwise ExcludeId is
        // still sent as a null parameter that the SQL never references.
        string sql = excludeDepartmentId.HasValue 
            ? @"SELECT COUNT(1) FROM departments WHERE SchoolId = @SchoolId AND DepartmentCode = @DepartmentCode AND Id != @ExcludeId;"
            : @"SELECT COUNT(1) FROM departments WHERE SchoolId = @SchoolId AND DepartmentCode = @DepartmentCode;";

        var result = await _dataAccess.LoadDataAsync<int, object>(
            sql, 
            new { SchoolId = schoolId, DepartmentCode = departmentCode, ExcludeId = excludeDepartmentId }, 
            ConnName);
        
        return result.FirstOrDefault() > 0;
    }
}
