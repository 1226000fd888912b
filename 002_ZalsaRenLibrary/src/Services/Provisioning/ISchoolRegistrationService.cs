using System.Threading.Tasks;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Licensing;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>
/// The remaining post-activation hook (GeneralForm-Class DB-5). Its retired two-panel
/// predecessor — the splash's slide-back Activation page plus the inline completion panel
/// — collapsed into the full-license window's completion step (v2.md §3.8; §2.30
/// activation-state matrix).
/// </summary>
public interface ISchoolRegistrationService
{
    /// <summary>The one place the activation key is accepted: pure record/key
    /// validation (<see cref="Licensing.ILicenseValidationService"/>) and, on
    /// <see cref="ActivationResult.Success"/>, the School row
    /// timestamps, the license links and both audit events — all in one transaction in the server's own
    /// acting store, and nothing local (S2.5.6, plan §3.4/§12.1).</summary>
    Task<ActivationResult> ActivateFromKeyAsync(string activationKey);

    /// <summary>The single entry point for everything completed after activation succeeds
    /// (§16.2). Idempotent (already-provisioned rows are skipped), one transaction;
    /// returns true on success, false on failure (the failure envelope of §16.2).</summary>
    Task<bool> CompleteSchoolProfileAsync(School school);
}
