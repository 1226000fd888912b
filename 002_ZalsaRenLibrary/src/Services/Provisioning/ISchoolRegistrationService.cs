using System.Threading.Tasks;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Licensing;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>
/// The remaining post-activation hook (GeneralForm-Class). Its retired two-panel
/// predecessor — the splash's slide-back Activation page plus the inline completion panel
/// — collapsed into the full-license window's completion step.
/// </summary>
public interface ISchoolRegistrationService
{
    /// <summary>The one place the activation key is accepted: pure record/key
    /// validation (<see cref="Licensing.ILicenseValidationService"/>) and, on
    /// <see cref="ActivationResult.Success"/>, the School row
    /// timestamps, the license links and both audit events — all in one transaction in the server's own
    /// acting store, and nothing local.</summary>
    Task<ActivationResult> ActivateFromKeyAsync(string activationKey);

    /// <summary>The single entry point for everything completed after activation succeeds.
    /// Idempotent (already-provisioned rows are skipped), one transaction;
    /// returns true on success, false on failure.</summary>
    Task<bool> CompleteSchoolProfileAsync(School school);
}
