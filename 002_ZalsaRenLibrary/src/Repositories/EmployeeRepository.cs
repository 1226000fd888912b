/*
 * Reads, writes and soft-deletes employee rows for one school, and bulk-imports staff by creating
 * each person's user account, school link, role and employee row in one database transaction.
 * Every query is scoped by school, and the list and statistics queries also keep only active rows.
 * After each successful write, a change entry is handed to the sync tracker. Failures there are
 * swallowed, so a saved change is never undone because logging failed. IDs come from the injected
 * generator per table and school, except when a single insert already carries a positive Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories;

/// <summary>
/// Repository for <c>employees</c>.
/// </summary>
public class EmployeeRepository : IEmployeeRepository
{
    private readonly IDataAccess _dataAccess;
    private readonly IIdGenerator _idGenerator;
    private readonly ISyncTracker _syncTracker;
    /// <summary>
    /// Every query and the bulk-import connection use this one connection name.
    /// </summary>
    private const string ConnName = "Default";

    /// <summary>
    /// Unqualified column list, used only where employees is the sole table in the query.
    /// </summary>
    private const string Cols = @"
        Id, SchoolId, UserSchoolId, DepartmentId,
        AcademicYearId, GradeId, EmploymentTypeId, DateOfRecruitment, IsActive";

    /// <summary>
    /// Alias-qualified copy of the same columns for joined queries. Names such as Id and IsActive
    /// also exist on userschools, so they would be ambiguous without the prefix.
    /// </summary>
    private const string QualifiedCols = @"
        e.Id, e.SchoolId, e.UserSchoolId, e.DepartmentId,
        e.AcademicYearId, e.GradeId, e.EmploymentTypeId, e.DateOfRecruitment, e.IsActive";

    /// <summary>
    /// Each dependency is required; a null argument throws here rather than failing later inside a
    /// query.
    /// </summary>
    public EmployeeRepository(IDataAccess dataAccess, IIdGenerator idGenerator, ISyncTracker syncTracker)
    {
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
    }

    // ---------------------------------------------------------------------
    // GetBySchoolAsync
    // ---------------------------------------------------------------------

    public async Task<List<Employee>> GetBySchoolAsync(long schoolId)
    {
        // Employees are returned even when their userschools or users row is missing, because both
        // joins are LEFT; such rows have null names for sorting. Rows are ordered by first name,
        // then last name, with e.Id breaking ties so the order is stable. Only active employees
        // are included.
        const string sql = @"
            SELECT " + QualifiedCols + @"
            FROM employees e
            LEFT JOIN userschools us ON e.UserSchoolId = us.Id
            LEFT JOIN users u        ON us.UserId = u.Id
            WHERE e.SchoolId = @SchoolId AND e.IsActive = 1
            ORDER BY u.FirstName, u.LastName, e.Id;";

        return await _dataAccess.LoadDataAsync<Employee, object>(
            sql, new { SchoolId = schoolId }, ConnName);
    }

    // ---------------------------------------------------------------------
    // GetByIdAsync
    // ---------------------------------------------------------------------

    public async Task<Employee?> GetByIdAsync(long schoolId, long employeeId)
    {
        // No IsActive filter, so soft-deleted employees are still found. An Id that belongs to
        // another school yields null.
        const string sql = "SELECT " + Cols + @" FROM employees WHERE SchoolId = @SchoolId AND Id = @Id;";

        return (await _dataAccess.LoadDataAsync<Employee, object>(
            sql, new { SchoolId = schoolId, Id = employeeId }, ConnName)).FirstOrDefault();
    }

    // ---------------------------------------------------------------------
    // GetByUserAsync
    // ---------------------------------------------------------------------

    public async Task<Employee?> GetByUserAsync(long schoolId, long userId)
    {
        // Finds the active employee row whose school link points at the given user. With no ORDER
        // BY, LIMIT 1 keeps whichever matching row the database returns first if there are
        // several.
        const string sql = @"
            SELECT " + QualifiedCols + @"
            FROM employees e
            INNER JOIN userschools us ON e.UserSchoolId = us.Id
            WHERE e.SchoolId = @SchoolId AND us.UserId = @UserId AND e.IsActive = 1
            LIMIT 1;";

        return (await _dataAccess.LoadDataAsync<Employee, object>(
            sql, new { SchoolId = schoolId, UserId = userId }, ConnName)).FirstOrDefault();
    }

    // ---------------------------------------------------------------------
    // InsertAsync
    // ---------------------------------------------------------------------

    public async Task<long> InsertAsync(long schoolId, Employee employee)
    {
        if (employee == null) throw new ArgumentNullException(nameof(employee));

        // The school argument overwrites whatever SchoolId the caller set on the object, so the
        // row always lands in that school.
        employee.SchoolId = schoolId; // enforce context

        // An Id of zero or less means a new one is drawn. It is written back onto the passed
        // object, so the caller sees the Id that was used.
        if (employee.Id <= 0)
            employee.Id = await _idGenerator.NextIdAsync("employees", schoolId);

        const string sql = @"
            INSERT INTO employees
                (Id, SchoolId, UserSchoolId, DepartmentId,
                 AcademicYearId, GradeId, EmploymentTypeId, DateOfRecruitment, IsActive)
            VALUES
                (@Id, @SchoolId, @UserSchoolId, @DepartmentId,
                 @AcademicYearId, @GradeId, @EmploymentTypeId, @DateOfRecruitment, @IsActive);";

        await _dataAccess.SaveDataAsync(sql, employee, ConnName);
        // Logged only after the save returns. A failing save throws before this line, and a
        // failing log is ignored.
        try { await _syncTracker.LogChangeAsync("employees", "INSERT", schoolId, employee.Id, employee); } catch { }

        return employee.Id;
    }

    // ---------------------------------------------------------------------
    // BatchInsertEmployeesAsync — single transaction, four-table insert path
    // (users → userschools → userschoolroles → employees).
    // ---------------------------------------------------------------------

    public async Task<int> BatchInsertEmployeesAsync(
        long schoolId,
        long academicYearId,
        long roleId,
        IReadOnlyList<EmployeeImportRecord> records)
    {
        // A null list throws. An empty list returns 0 without drawing IDs or opening a connection.
        if (records is null) throw new ArgumentNullException(nameof(records));
        if (records.Count == 0) return 0;

        var userRows = new List<object>(records.Count);
        var usRows = new List<object>(records.Count);
        var roleRows = new List<object>(records.Count);
        var employees = new List<Employee>(records.Count);

        // All records are validated and their rows built before any database work. A single
        // invalid record therefore throws before anything is inserted.
        foreach (var rec in records)
        {
            if (string.IsNullOrWhiteSpace(rec.FirstName))
                throw new ArgumentException("First name is required for every imported employee.", nameof(records));
            if (string.IsNullOrWhiteSpace(rec.UserName))
                throw new ArgumentException("UserName must be pre-generated.", nameof(records));
            if (string.IsNullOrWhiteSpace(rec.PasswordHash))
                throw new ArgumentException("PasswordHash must be pre-computed.", nameof(records));

            // Four IDs per record, each awaited in turn; 50 records means 200 generator calls
            // before the first insert.
            var userId = await _idGenerator.NextIdAsync("users", schoolId);
            var userSchoolId = await _idGenerator.NextIdAsync("userschools", schoolId);
            var userSchoolRoleId = await _idGenerator.NextIdAsync("userschoolroles", schoolId);
            var employeeId = await _idGenerator.NextIdAsync("employees", schoolId);

            // The password hash and salt are stored as given. ImageUrl starts null and the account
            // starts active.
            userRows.Add(new
            {
                Id = userId, rec.UserName, rec.PasswordHash, rec.PasswordSalt,
                rec.FirstName, rec.LastName, rec.Email, rec.Telephone,
                Gender = rec.Gender, ImageUrl = (string?)null, IsActive = true
            });

            // Links the new user to this school for the given academic year, never as the user's
            // default school.
            usRows.Add(new
            {
                Id = userSchoolId, UserId = userId,
                SchoolId = schoolId, AcademicYearId = academicYearId,
                IsActive = true, IsDefaultSchool = false
            });

            // Every imported person gets the same single role.
            roleRows.Add(new
            {
                Id = userSchoolRoleId, UserSchoolId = userSchoolId, RoleId = roleId
            });

            // GradeId and DateOfRecruitment are always left null on import; department and
            // employment type come from the record.
            employees.Add(new Employee
            {
                Id = employeeId,
                SchoolId = schoolId,
                UserSchoolId = userSchoolId,
                DepartmentId = rec.DepartmentId,
                AcademicYearId = academicYearId,
                GradeId = null,
                EmploymentTypeId = rec.EmploymentTypeId,
                DateOfRecruitment = null,
                IsActive = true
            });
        }

        // The opened connection is cast to DbConnection, and an InvalidCastException is thrown if
        // it is not one. The transaction is disposed before the connection.
        using (var conn = (System.Data.Common.DbConnection)await _dataAccess.OpenConnectionAsync(ConnName))
        using (var tx = conn.BeginTransaction())
        {
            try
            {
                // Dapper runs each statement once per element of the list passed to it. The order
                // matters because each table's rows refer to IDs inserted just before: userschools
                // to users, roles to userschools, employees to userschools.
                await conn.ExecuteAsync(
                    @"
            INSERT INTO users (Id, UserName, PasswordHash, PasswordSalt, FirstName, LastName,
                               Email, Telephone, Gender, ImageUrl, IsActive)
            VALUES (@Id, @UserName, @PasswordHash, @PasswordSalt, @FirstName, @LastName,
                    @Email, @Telephone, @Gender, @ImageUrl, @IsActive);",
                    userRows, tx);

                await conn.ExecuteAsync(
                    @"
            INSERT INTO userschools (Id, UserId, SchoolId, AcademicYearId, IsActive, IsDefaultSchool)
            VALUES (@Id, @UserId, @SchoolId, @AcademicYearId, @IsActive, @IsDefaultSchool);",
                    usRows, tx);

                await conn.ExecuteAsync(
                    @"
            INSERT INTO userschoolroles (Id, UserSchoolId, RoleId)
            VALUES (@Id, @UserSchoolId, @RoleId);",
                    roleRows, tx);

                await conn.ExecuteAsync(
                    @"
            INSERT INTO employees
                (Id, SchoolId, UserSchoolId, DepartmentId,
                 AcademicYearId, GradeId, EmploymentTypeId, DateOfRecruitment, IsActive)
            VALUES
                (@Id, @SchoolId, @UserSchoolId, @DepartmentId,
                 @AcademicYearId, @GradeId, @EmploymentTypeId, @DateOfRecruitment, @IsActive);",
                    employees, tx);

                // Commit happens only after all four inserts succeed; any exception before it
                // leaves nothing committed.
                tx.Commit();
            }
            catch
            {
                // A failing rollback is ignored so that the original insert exception, rethrown
                // below with its stack intact, reaches the caller.
                try { tx.Rollback(); } catch { /* swallow rollback noise */ }
                throw;
            }

            // Runs only after a successful commit. The four lists were filled in the same loop, so
            // index i names the same person in each. The rows are anonymous objects, so dynamic is
            // used to read their Id. Each log call is wrapped on its own, so one failure does not
            // skip the rest.
            for (var i = 0; i < records.Count; i++)
            {
                try { await _syncTracker.LogChangeAsync("users", "INSERT", schoolId, ((dynamic)userRows[i]).Id, userRows[i]); } catch { }
                try { await _syncTracker.LogChangeAsync("userschools", "INSERT", schoolId, ((dynamic)usRows[i]).Id, usRows[i]); } catch { }
                try { await _syncTracker.LogChangeAsync("userschoolroles", "INSERT", schoolId, ((dynamic)roleRows[i]).Id, roleRows[i]); } catch { }
                try { await _syncTracker.LogChangeAsync("employees", "INSERT", schoolId, employees[i].Id, employees[i]); } catch { }
            }
        }

        // Returns the number of records imported, with four rows written per record.
        return records.Count;
    }

    // ---------------------------------------------------------------------
    // UpdateAsync
    // ---------------------------------------------------------------------

    public async Task<bool> UpdateAsync(long schoolId, Employee employee)
    {
        if (employee == null) throw new ArgumentNullException(nameof(employee));

        // The school argument overwrites whatever SchoolId the caller set on the object, so only
        // a row of that school is updated.
        employee.SchoolId = schoolId; // enforce context

        const string sql = @"
            UPDATE employees
            SET UserSchoolId = @UserSchoolId, DepartmentId = @DepartmentId,
                AcademicYearId = @AcademicYearId, GradeId = @GradeId,
                EmploymentTypeId = @EmploymentTypeId, DateOfRecruitment = @DateOfRecruitment,
                IsActive = @IsActive
            WHERE Id = @Id AND SchoolId = @SchoolId;";

        await _dataAccess.SaveDataAsync(sql, employee, ConnName);
        try { await _syncTracker.LogChangeAsync("employees", "UPDATE", schoolId, employee.Id, employee); } catch { }

        // Returns true whether or not any row matched the Id and school.
        return true;
    }

    // ---------------------------------------------------------------------
    // DeleteAsync (soft)
    // ---------------------------------------------------------------------

    public async Task<bool> DeleteAsync(long schoolId, long employeeId)
    {
        // A soft delete that keeps the row. List, user-lookup and statistics queries skip it, but
        // GetByIdAsync still returns it.
        const string sql = "UPDATE employees SET IsActive = 0 WHERE Id = @Id AND SchoolId = @SchoolId;";
        await _dataAccess.SaveDataAsync(sql, new { Id = employeeId, SchoolId = schoolId }, ConnName);
        // The sync payload carries only the Id and the new IsActive value, not the full row.
        try { await _syncTracker.LogChangeAsync("employees", "UPDATE", schoolId, employeeId, new { Id = employeeId, IsActive = false }); } catch { }

        return true;
    }

    // ---------------------------------------------------------------------
    // GetEmployeesWithUserAsync
    // ---------------------------------------------------------------------

        public async Task<IEnumerable<EmployeeWithUserDto>> GetEmployeesWithUserAsync(long schoolId,long academicYearId)
        {
            // The INNER joins drop employees with no linked user. The LEFT joins keep employees
            // without a department or grade, leaving those name columns null. A grade only matches
            // if it belongs to the same school. Both the employee and the user must be active,
            // within the given academic year.
            const string sql = @"
            SELECT
                e.Id            AS EmployeeId,
                e.UserSchoolId,
                e.DepartmentId,
                e.AcademicYearId,
                e.GradeId,
                e.EmploymentTypeId,
                e.DateOfRecruitment,
                u.Id            AS UserId,
                u.FirstName,
                u.LastName,
                u.Gender,
                u.Email,
                u.Telephone,
                u.UserName      AS Username,
                u.ImageUrl,
                d.DepartmentName,
                pg.GradeCode,
                pg.GradeName
            FROM employees e
            INNER JOIN userschools us ON e.UserSchoolId = us.Id
            INNER JOIN users u        ON us.UserId = u.Id
            LEFT  JOIN departments d  ON e.DepartmentId = d.Id
            LEFT  JOIN payrollgrades pg ON pg.Id = e.GradeId AND pg.SchoolId = e.SchoolId
            WHERE e.SchoolId       = @SchoolId
              AND e.AcademicYearId = @AcademicYearId
              AND e.IsActive       = 1
              AND u.IsActive       = 1
            ORDER BY u.FirstName, u.LastName;";

            return await _dataAccess.LoadDataAsync<EmployeeWithUserDto, object>(
                sql,
                new { SchoolId = schoolId, AcademicYearId = academicYearId },
                ConnName);
        }

    public async Task<EmployeeWithUserDto?> GetEmployeeWithUserByIdAsync(long schoolId,long employeeId)
        {
            // Unlike the list query, this one has no active or academic-year filters, so inactive
            // employees or users are still returned. The result is null if the Id is not in this
            // school or has no linked user.
            const string sql = @"
                SELECT
                    e.Id            AS EmployeeId,
                    e.UserSchoolId,
                    e.DepartmentId,
                    e.AcademicYearId,
                    e.GradeId,
                    e.EmploymentTypeId,
                    e.DateOfRecruitment,
                    u.Id            AS UserId,
                    u.FirstName,
                    u.LastName,
                    u.Gender,
                    u.Email,
                    u.Telephone,
                    u.UserName      AS Username,
                    u.ImageUrl,
                    d.DepartmentName,
                    pg.GradeCode,
                    pg.GradeName
                FROM employees e
                INNER JOIN userschools us ON e.UserSchoolId = us.Id
                INNER JOIN users u        ON us.UserId = u.Id
                LEFT  JOIN departments d  ON e.DepartmentId = d.Id
                LEFT  JOIN payrollgrades pg ON pg.Id = e.GradeId AND pg.SchoolId = e.SchoolId
                WHERE e.SchoolId = @SchoolId
                  AND e.Id       = @EmployeeId;";

            var result = await _dataAccess.LoadDataAsync<EmployeeWithUserDto, object>(
                sql,
                new { SchoolId = schoolId, EmployeeId = employeeId },
                ConnName);

            return result.FirstOrDefault();
        }

    public async Task<EmployeeSummaryStatsDto> GetEmployeeSummaryStatsAsync(long schoolId,long academicYearId)
    {
            // Gender is lowercased before comparison, so "Male" and "MALE" both count as male.
            // Other values and nulls add to Total only; for rows with Male, female and null, the
            // result is Total 3, Male 1, Female 1.
            const string sql = @"
            SELECT
                CAST(COUNT(e.Id) AS SIGNED) AS Total,
                CAST(SUM(CASE WHEN LOWER(u.Gender) = 'male'   THEN 1 ELSE 0 END) AS SIGNED) AS Male,
                CAST(SUM(CASE WHEN LOWER(u.Gender) = 'female' THEN 1 ELSE 0 END) AS SIGNED) AS Female
            FROM employees e
            INNER JOIN userschools us ON e.UserSchoolId = us.Id
            INNER JOIN users u        ON us.UserId = u.Id
            WHERE e.SchoolId       = @SchoolId
              AND e.AcademicYearId = @AcademicYearId
              AND e.IsActive       = 1
              AND u.IsActive       = 1;";

            var result = await _dataAccess.LoadDataAsync<EmployeeSummaryStatsDto, object>(
                sql,
                new { SchoolId = schoolId, AcademicYearId = academicYearId },
                ConnName);

            // An aggregate with no GROUP BY gives one row. The new DTO only covers an empty result
            // coming back from the data layer.
            return result.FirstOrDefault() ?? new EmployeeSummaryStatsDto();
        }
}
