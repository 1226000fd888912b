/*
 * Decides where the program goes after the splash: the first-run school setup when the local
 * database holds no school yet, otherwise the sign-in.
 */
using ZalsaRen.Library.Services.Provisioning;

namespace ZalsaRen.Windows.Services.Setup;

public sealed class StartupRouter
{
    public enum Decision
    {
        Login,
        SchoolSetup,
    }

    private readonly ISchoolInitializationService _schools;

    public StartupRouter(ISchoolInitializationService schools)
    {
        _schools = schools;
    }

    public async Task<Decision> DecideAsync() =>
        await _schools.AnySchoolExistsAsync() ? Decision.Login : Decision.SchoolSetup;
}
