/*
 * Declares the grading-scale store. Bands can be read for the whole school, or for one class,
 * where the class's own bands are used and the school scale is the fallback. A scale can also be
 * replaced as a whole, and single bands can be inserted, updated or deleted. Every method takes
 * schoolId.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces
{
    /// <summary>
    /// Data access behind the Remark bands (NECTA grade band + remark).
    /// Bands are per-school; an optional class overlay is "every class sees one
    /// scale" until a class defines its own. IMPLEMENTATION CONTRACT.
    /// </summary>
    public interface IGradeRemarkRepository
    {
        /// <summary>All bands across the school (register-export path).</summary>
        Task<List<GradeRemark>> GetAllBySchoolAsync(long schoolId);

        /// <summary>The scale that applies to a class: the class's own bands if any,
        /// otherwise the whole-school bands.</summary>
        Task<List<GradeRemark>> GetByClassAsync(long schoolId, long classId);

        /// <summary>
        /// The classId is nullable, as in ReplaceScaleAsync, where null stands for the school-level
        /// bands and a value stands for that class's own bands.
        /// </summary>
        Task<List<GradeRemark>> GetScaleAsync(long schoolId, long? classId);

        /// <summary>Replace a scale wholesale: delete the <paramref name="classId"/>
        /// (or school-level) bands, insert the given ones in one transaction.</summary>
        Task ReplaceScaleAsync(long schoolId, long? classId, IReadOnlyList<GradeRemark> bands);

        /// <summary>
        /// Single-band edits take schoolId next to the band itself. Insert returns the new id;
        /// update and delete return whether they applied.
        /// </summary>
        Task<long> InsertAsync(long schoolId, GradeRemark remark);
        Task<bool> UpdateAsync(long schoolId, GradeRemark remark);
        Task<bool> DeleteAsync(long schoolId, long id);
    }
}
