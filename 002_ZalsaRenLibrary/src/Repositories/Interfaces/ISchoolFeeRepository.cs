/*
 * Declares school-scoped storage for an academic year's fee structure. Fees are read for the whole
 * school or for one class within a year, and single fees can be inserted, updated or deleted.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access for the per-academic-year school fee structure (school_fees).
    /// Each row is a chargeable fee (Tuition, Activity, Bed...) the school sets for a
    /// Class — GLOBAL fees apply to every student of the class; non-global fees are chosen
    /// per student via student_fees (academic-year scoped).
    /// Implementation: SchoolFeeRepository.cs (Dapper.SqlMapper). No SQL outside it.
    /// </summary>
    public interface ISchoolFeeRepository
    {
        Task<List<SchoolFee>> GetAllBySchoolAsync(long schoolId, long academicYearId);
        /// <summary>
        /// Parameter order is schoolId, classId, academicYearId. The year comes last here but
        /// second in GetAllBySchoolAsync.
        /// </summary>
        Task<List<SchoolFee>> GetByClassAsync(long schoolId, long classId, long academicYearId);
        Task<long> InsertSchoolFeeAsync(long schoolId, SchoolFee fee);
        Task<bool> UpdateSchoolFeeAsync(long schoolId, SchoolFee fee);
        Task<bool> DeleteSchoolFeeAsync(long schoolId, long id);
    }
}
