/*
 * Captures what the deadline check needs about the writer: the employee id that extensions may
 * name, and whether late entry is allowed.
 */
namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// Who is asking, for the purpose of the deadline.
///
/// <para>An employee id is what an extension may name, and a writer who may write late has a
/// mark entered after the deadline recorded as late rather than refused.</para>
/// </summary>
public sealed record MarkWriter(long UserId, long? EmployeeId, bool MayWriteLate)
{
    /// <summary>For the person we have just authenticated.</summary>
    public static MarkWriter From(TeachingScope scope, long userId)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Late entry is allowed exactly when the scope is unrestricted.
        return new MarkWriter(userId, scope.EmployeeId, scope.IsUnrestricted);
    }
}
