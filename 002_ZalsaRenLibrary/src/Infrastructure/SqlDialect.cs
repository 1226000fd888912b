/*
 * Decides whether a connection is MySQL from the provider connection's type name, unwrapping an
 * enlisted connection first so the answer is the same inside and outside a transaction.
 */
using System.Data;
using System.Data.Common;

namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Provider detection for the bulk-copy fast path.
///
/// <para>
/// The provider is recognised by the type name of the open connection;
/// centralised so repositories don't hardcode the check.
/// </para>
///
/// <para>
/// An ambient <see cref="EnlistedConnection"/> would hide the name, so it is
/// unwrapped first — otherwise work inside a transaction would silently fall
/// off the bulk-copy fast path.
/// </para>
/// </summary>
public static class SqlDialect
{
    public static bool IsMySql(IDbConnection connection)
    {
        var inner = Unwrap(connection);
        // Case-insensitive substring match: any connection type whose name contains "mysql"
        // counts, and every other provider, SQLite included, reports false.
        return inner.GetType().Name.Contains("MySql", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The provider connection behind an ambient wrapper, or the
    /// connection itself when it isn't one.</summary>
    public static IDbConnection Unwrap(IDbConnection connection)
        => connection is EnlistedConnection e ? e.Inner : connection;
}
