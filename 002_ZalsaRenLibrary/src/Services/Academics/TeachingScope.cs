/*
 * Describes what a role may do: how far its reach over classes extends, whether it may approve
 * others' requests, and which employee and department it belongs to, if any.
 */
namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// What a role is allowed to teach and approve.
///
/// <list type="bullet">
/// <item><see cref="Reach"/> — which classes a person may write a request for.</item>
/// <item><see cref="CanApprove"/> — whether another teacher's request may be signed off.</item>
/// <item><see cref="EmployeeId"/> — the employee the scope belongs to, if any.</item>
/// </list>
/// </summary>
public sealed record TeachingScope(
    TeachingReach Reach,
    bool CanApprove,
    long? EmployeeId,
    long? DepartmentId)
{
    /// <summary>
    /// Any reach other than None lets the role file requests.
    /// </summary>
    public bool HasReach => Reach != TeachingReach.None;

    public bool IsUnrestricted => Reach == TeachingReach.School;

    /// <summary>
    /// The empty scope: no reach, no approval and no owner.
    /// </summary>
    public static readonly TeachingScope Nothing =
        new(TeachingReach.None, false, null, null);
}
