/*
 * A single credential check whose outcome comes back as a SuperAdminVerifyResult.
 */
using System.Threading.Tasks;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>Verifies a super-admin's user-name and password.</summary>
public interface ISuperAdminAuthenticationService
{
    Task<SuperAdminVerifyResult> VerifyAsync(string userName, string password);
}
