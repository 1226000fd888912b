namespace ZalsaRen.Library.Models;

/// <summary>
/// Review state of a teaching request (a subject proposal or a timetable
/// extra). These records were informational before the approval gate existed,
/// so Approved is the default — a row written without a status never looks
/// pending by accident. Stored as plain text, like MarkStatus, so the SQL
/// layer that reads and writes <c>TeachingRequests.Status</c> stays readable.
/// </summary>
public static class TeachingRequestStatus
{
    /// <summary>Submitted but not yet signed off, so not binding yet.</summary>
    public const string Pending = "Pending";

    /// <summary>Signed off and in force.</summary>
    public const string Approved = "Approved";

    /// <summary>Declined. Stays on record rather than being deleted.</summary>
    public const string Rejected = "Rejected";
}
