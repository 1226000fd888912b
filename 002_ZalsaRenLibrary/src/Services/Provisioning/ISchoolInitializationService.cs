using System.Threading.Tasks;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>
/// School initialization (GeneralForm-Class): the old Form1 splash's SchoolName /
/// SA_SchoolName counts and SA_SchoolID id load, used at exactly two
/// points — startup routing and the post-license-activation re-init inside the registration
/// flow (<see cref="ISchoolRegistrationService"/>).
/// </summary>
public interface ISchoolInitializationService
{
    /// <summary>The old check "Count(*) > 0": does at least one school exist —
    /// the single input of startup first-run routing. False on an empty meta DB, which
    /// is not an error.</summary>
    Task<bool> AnySchoolExistsAsync();

    /// <summary>The old id lookup (SA_SchoolID or SchoolName * where SA_SchoolID = @id):
    /// SA_* columns are the naming-only era of a decommissioned form and are dropped from the
    /// schema, so the single School row <see cref="AnySchoolExistsAsync"/> saw is the school.
    /// Null when no row has that id (or the meta DB is not yet provisioned).</summary>
    Task<School?> GetSchoolByIdAsync(long schoolId);
}
