/*
 * Manages a school's study options: listing them, looking one up, and inserting, updating,
 * upserting and deleting them. Every write checks its input first, with code uniqueness within the
 * school enforced through OptionCodeExistsAsync. It then runs the SQL and afterwards records the
 * change with the sync tracker under the "options" table name. Every read and write filters by
 * SchoolId, so rows of other schools are never returned or changed.
 */
using Dapper;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;

namespace ZalsaRen.Library.Repositories
{
    public class OptionRepository : IOptionRepository
    {
        private readonly IDataAccess _dataAccess;
        private readonly IIdGenerator _idGenerator;
        private readonly ISyncTracker _syncTracker;
        private const string ConnName = "Default";

        public OptionRepository(
            IDataAccess dataAccess,
            IIdGenerator idGenerator,
            ISyncTracker syncTracker)
        {
            _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        }

        public async Task<IEnumerable<Option>> GetOptionsAsync(long schoolId)
        {
            // Ordered by name for display; inactive options are included.
            const string sql = "SELECT Id, SchoolId, DepartmentId, OptionCode, OptionName, IsActive FROM options WHERE SchoolId = @SchoolId ORDER BY OptionName;";
            return await _dataAccess.LoadDataAsync<Option, object>(sql, new { SchoolId = schoolId }, ConnName);
        }

        public async Task<Option?> GetOptionByIdAsync(long schoolId, long optionId)
        {
            const string sql = "SELECT Id, SchoolId, DepartmentId, OptionCode, OptionName, IsActive FROM options WHERE Id = @Id AND SchoolId = @SchoolId;";
            // Returns null when the id is missing or belongs to another school.
            return (await _dataAccess.LoadDataAsync<Option, object>(sql, new { Id = optionId, SchoolId = schoolId }, ConnName)).FirstOrDefault();
        }

        public async Task<IEnumerable<Option>> GetOptionsByDepartmentAsync(long schoolId, long departmentId)
        {
            const string sql = "SELECT Id, SchoolId, DepartmentId, OptionCode, OptionName, IsActive FROM options WHERE SchoolId = @SchoolId AND DepartmentId = @DepartmentId ORDER BY OptionName;";
            return await _dataAccess.LoadDataAsync<Option, object>(sql, new { SchoolId = schoolId, DepartmentId = departmentId }, ConnName);
        }

        public async Task<long> InsertOptionAsync(long schoolId, Option option)
        {
            if (option == null)
            {
                throw new ArgumentNullException(nameof(option));
            }

            // Validation up front so the caller's error dialog says which rule failed,
            // rather than a bare db constraint violation.
            if (string.IsNullOrWhiteSpace(option.OptionCode))
            {
                throw new ArgumentException("Option code is required.", nameof(option));
            }
            if (string.IsNullOrWhiteSpace(option.OptionName))
            {
                throw new ArgumentException("Option name is required.", nameof(option));
            }

            // The code check spans the whole school, not just the department, so two departments
            // cannot share a code.
            if (await OptionCodeExistsAsync(schoolId, option.OptionCode))
            {
                throw new InvalidOperationException($"Option with code '{option.OptionCode}' already exists in this school.");
            }

            // Overwrites the caller's SchoolId and Id on the passed object, so after the call it
            // holds what was stored. The generator is given the school id as well as the table
            // name.
            option.SchoolId = schoolId;
            option.Id = await _idGenerator.NextIdAsync("options", schoolId);

            const string sql = @"INSERT INTO options (Id, SchoolId, DepartmentId, OptionCode, OptionName, IsActive) VALUES (@Id, @SchoolId, @DepartmentId, @OptionCode, @OptionName, @IsActive);";
            await _dataAccess.SaveDataAsync(sql, option, ConnName);
            try
            {
                // The row is already saved at this point, so a tracking failure leaves the insert
                // in place and the new id is still returned.
                await _syncTracker.LogChangeAsync("options", "INSERT", schoolId, option.Id, option);
            }
            catch
            {
                // Ignore sync tracking errors
            }

            return option.Id;
        }

        public async Task<bool> UpdateOptionAsync(long schoolId, Option option)
        {
            if (option == null)
            {
                throw new ArgumentNullException(nameof(option));
            }

            // Checks run in a fixed order (null, id, code, name, existence, duplicate code), and
            // the first failure throws its own exception type.
            if (option.Id <= 0)
            {
                throw new ArgumentException("Invalid option ID.", nameof(option));
            }

            if (string.IsNullOrWhiteSpace(option.OptionCode))
            {
                throw new ArgumentException("Option code is required.", nameof(option));
            }
            if (string.IsNullOrWhiteSpace(option.OptionName))
            {
                throw new ArgumentException("Option name is required.", nameof(option));
            }

            if (!await OptionExistsAsync(schoolId, option.Id))
            {
                throw new KeyNotFoundException("That option no longer exists in this school.");
            }

            // Passing option.Id excludes this row, so keeping the current code is not a conflict,
            // while taking another option's code is.
            if (await OptionCodeExistsAsync(schoolId, option.OptionCode, option.Id))
            {
                throw new InvalidOperationException($"Option with code '{option.OptionCode}' already exists in this school.");
            }

            // Force the keys the WHERE clause uses, whatever the caller passed in, so an
            // edit can never accidentally move a row to another school.
            option.SchoolId = schoolId;

            const string sql = @"UPDATE options SET OptionCode = @OptionCode, OptionName = @OptionName,     DepartmentId = @DepartmentId, IsActive = @IsActive, SchoolId = @SchoolId WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _dataAccess.SaveDataAsync(sql, option, ConnName);
            try
            {
                await _syncTracker.LogChangeAsync("options", "UPDATE", schoolId, option.Id, option);
            }
            catch
            {
                // Ignore sync tracking errors
            }

            // Always true when it returns; failures surface as exceptions instead.
            return true;
        }

        public async Task<long> UpsertOptionAsync(long schoolId, Option option)
        {
            if (option == null)
            {
                throw new ArgumentNullException(nameof(option));
            }

            // Id > 0 is tested first, so a new option skips the existence query. If the Id is set
            // but not found in this school, the insert path runs and replaces it: an option with
            // Id 42 unknown to the school is stored under a fresh generated id, which is what is
            // returned.
            if (option.Id > 0 && await OptionExistsAsync(schoolId, option.Id))
            {
                // UpdateOptionAsync repeats the validation and existence check itself.
                await UpdateOptionAsync(schoolId, option);
                return option.Id;
            }
            else
            {
                return await InsertOptionAsync(schoolId, option);
            }
        }

        public async Task<bool> DeleteOptionAsync(long schoolId, long optionId)
        {
            if (optionId <= 0)
            {
                throw new ArgumentException("Invalid option ID.", nameof(optionId));
            }

            // There is no existence check. Deleting an id that is absent or in another school
            // changes nothing, still logs a DELETE with a null payload, and returns true.
            const string sql = @"DELETE FROM options WHERE Id = @Id AND SchoolId = @SchoolId;";
            await _dataAccess.SaveDataAsync(sql, new { Id = optionId, SchoolId = schoolId }, ConnName);
            try
            {
                await _syncTracker.LogChangeAsync("options", "DELETE", schoolId, optionId, null);
            }
            catch
            {
                // Ignore sync tracking errors
            }

            return true;
        }

        public async Task<bool> OptionExistsAsync(long schoolId, long optionId)
        {
            const string sql = "SELECT COUNT(1) FROM options WHERE Id = @Id AND SchoolId = @SchoolId;";
            // COUNT(1) yields one row; a count above zero means the option is in this school.
            return (await _dataAccess.LoadDataAsync<int, object>(sql, new { Id = optionId, SchoolId = schoolId }, ConnName)).FirstOrDefault() > 0;
        }

        public async Task<bool> OptionCodeExistsAsync(long schoolId, string optionCode, long? excludeOptionId = null)
        {
            // The Id exclusion is appended only when excludeOptionId has a value. For example,
            // updating option 7 whose code is already "SCI" counts rows with "SCI" other than 7,
            // giving 0 and no conflict.
            var sql = "SELECT COUNT(1) FROM options WHERE SchoolId = @SchoolId AND OptionCode = @OptionCode" +
                      (excludeOptionId.HasValue ? " AND Id != @ExcludeId" : "") + ";";

            // ExcludeId is always in the parameter object; when it is null, the SQL has no
            // @ExcludeId and the value goes unused.
            var parameters = new { SchoolId = schoolId, OptionCode = optionCode, ExcludeId = excludeOptionId };
            return (await _dataAccess.LoadDataAsync<int, object>(sql, parameters, ConnName)).FirstOrDefault() > 0;
        }
    }
}
