/*
 * Declares school-scoped storage for study options. It covers listing, lookup by id, filtering by
 * department, insert, update, upsert, delete, and existence checks by id and by code.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for the major study options a school manages.
    /// Implementation: OptionRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface IOptionRepository
    {
        // ---- Options ----
        Task<IEnumerable<Option>> GetOptionsAsync(long schoolId);
        Task<Option?> GetOptionByIdAsync(long schoolId, long optionId);

        /// <summary>Active options under one department. IMPLEMENTATION CONTRACT.</summary>
        Task<IEnumerable<Option>> GetOptionsByDepartmentAsync(long schoolId, long departmentId);
        Task<long> InsertOptionAsync(long schoolId, Option option);
        Task<bool> UpdateOptionAsync(long schoolId, Option option);
        Task<long> UpsertOptionAsync(long schoolId, Option option);
        Task<bool> DeleteOptionAsync(long schoolId, long optionId);
        Task<bool> OptionExistsAsync(long schoolId, long optionId);
        /// <summary>
        /// excludeOptionId lets an edit check code uniqueness without matching the option's own
        /// row. Left null, the code is checked against all of the school's options.
        /// </summary>
        Task<bool> OptionCodeExistsAsync(long schoolId, string optionCode, long? excludeOptionId = null);
    }
}
