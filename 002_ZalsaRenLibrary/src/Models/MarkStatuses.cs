namespace ZalsaRen.Library.Models;

/// <summary>
/// Review state of an exam mark. Stored as plain text so the SQL layer,
/// whose queries read and write <c>Mark.MarkStatus</c> directly, stays
/// readable and needs no enum mapping.
/// </summary>
public static class MarkStatuses
{
    /// <summary>Typed but not yet signed off. The default for new marks.</summary>
    public const string Pending = "Pending";

    /// <summary>Signed off by a Marks Approver. Approved marks are locked.</summary>
    public const string Approved = "Approved";
}
