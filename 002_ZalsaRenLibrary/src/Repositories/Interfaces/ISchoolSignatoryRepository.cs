using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Repositories.Interfaces;

/// <summary>
/// Data access for school_signatories: the per-school SIGNATORIES and the SCHOOL
/// STAMP. A row is either a named signatory ('sig') or the stamp ('stp', at most
/// one); a signature image may be attached.
/// </summary>
public interface ISchoolSignatoryRepository
{
    /// <summary>
    /// One school's stamp + signatories. IMPLEMENTATION CONTRACT.
    /// </summary>
    Task<IReadOnlyList<SchoolSignatory>> GetAllAsync(long schoolId);

    /// <summary>All named SIGNATORIES (kind 'sig'). IMPLEMENTATION CONTRACT.</summary>
    Task<IReadOnlyList<SchoolSignatory>> GetSignaturesAsync(long schoolId);

    /// <summary>The school's STAMP (kind 'stp'), or null. IMPLEMENTATION CONTRACT.</summary>
    Task<SchoolSignatory?> GetStampAsync(long schoolId);

    /// <summary>One row by id, or null if missing.</summary>
    Task<SchoolSignatory?> GetAsync(long schoolId, long id);

    /// <summary>Insert (Id == 0) or update (Id &gt; 0) one signatory. Returns the row id.</summary>
    Task<long> SaveAsync(long schoolId, SchoolSignatory signatory);

    /// <summary>Delete one row (signatory or stamp), but only for the given school.</summary>
    Task<bool> DeleteAsync(long schoolId, long id);
}
