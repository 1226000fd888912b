/*
 * Decides whether the signed-in user may see fee or service finance screens. Each check needs a
 * non-null session holding one of three permissions, and VIEW_FINANCE alone grants both.
 */
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Infrastructure;

public static class FinanceVisibility
{
    public static bool CanSeeFees(IUserSessionService session)
        => session is not null
           && (session.HasPermission("MANAGE_FEES")
               || session.HasPermission("VIEW_FEE_COLLECTION")
               || session.HasPermission("VIEW_FINANCE"));

    public static bool CanSeeServices(IUserSessionService session)
        => session is not null
           && (session.HasPermission("MANAGE_CLASS_SERVICES")
               || session.HasPermission("VIEW_SERVICE_COLLECTION")
               || session.HasPermission("VIEW_FINANCE"));
}
