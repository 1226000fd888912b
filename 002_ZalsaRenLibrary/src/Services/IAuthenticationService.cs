/*
 * Signs a user in and out of the local database, creates accounts and moves the signed-in user
 * between their schools.
 */
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services;

public interface IAuthenticationService
{
    Task<AuthenticationResult> LoginAsync(string userName, string password);
    void Logout();
    Task<AuthenticationResult> SignUpAsync(SignUpRequest request);
    Task<AuthenticationResult> SwitchSchoolAsync(long schoolId);
}
