/*
 * Declares school storage. It covers platform-wide counts, full and registered-only listings, and
 * lookups by id or code, with a public-only variant for the guest page. It also has CRUD,
 * existence checks by id and code, and logo updates.
 */
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for schools. Implementation: SchoolRepository.cs
    /// (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface ISchoolRepository
    {
        Task<int> GetTotalSchoolCountAsync();
        /// <summary>
        /// Student counts per school across the whole platform, with no school filter.
        /// </summary>
        Task<IEnumerable<SchoolStudentCountDto>> GetSchoolStudentCountsAsync();
        Task<IEnumerable<Models.School>> GetAllSchoolsAsync();

        /// <summary>The sign-in picker's list: only schools flagged <c>is_registered</c>.
        /// IMPLEMENTATION CONTRACT.</summary>
        Task<IEnumerable<Models.School>> GetRegisteredSchoolsAsync();
        Task<Models.School?> GetSchoolByIdAsync(long schoolId);
        Task<Models.School?> GetSchoolByCodeAsync(string schoolCode);

        /// <summary>The public guest page's lookup: <c>GetSchoolByCodeAsync</c> + the
        /// school must also be public. A private school's code does NOT open the page.</summary>
        Task<Models.School?> GetPublicSchoolByCodeAsync(string schoolCode);
        Task<long> InsertSchoolAsync(Models.School school);
        Task<bool> UpdateSchoolAsync(Models.School school);
        Task<bool> DeleteSchoolAsync(long schoolId);
        Task<bool> SchoolExistsAsync(long schoolId);
        /// <summary>
        /// excludeSchoolId lets an edit keep its own code. Left null, the code is checked against
        /// every school.
        /// </summary>
        Task<bool> SchoolCodeExistsAsync(string schoolCode, long? excludeSchoolId = null);
        /// <summary>
        /// Records only the logo's file name against the school and returns a bool.
        /// </summary>
        Task<bool> UpdateLogoAsync(long schoolId, string fileName);
    }
}
