using ZalsaRen.Library.Models.DTOs.Broadsheet;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>What the owner is dropping. Pure data.</summary>
public sealed record EnrolmentDropRequest(
    long SchoolId, long AcademicYearId, long ClassId,
    IReadOnlyCollection<long> StudentIds,
    IReadOnlyCollection<long> SubjectIds,
    IReadOnlyCollection<long> ExamIds);

/// <summary>
/// What a drop *would* do, before anything is decided.
///
/// <para>The <i>marked</i> figure names exactly which student/subject pairs
/// already carry marks and would be kept, so the owner decides with facts
/// rather than a hunch.</para>
/// </summary>
public sealed record EnrolmentDropPreview(
    int Droppable,
    int Marked,
    IReadOnlyList<(long StudentId, long SubjectId)> MarkedStudentSubjects)
{
    /// <summary>Rows that match the request at all: the droppable ones plus
    /// the marked ones.</summary>
    public int Matched => Droppable + Marked;

    /// <summary>False when nothing can be dropped.</summary>
    public bool AnythingToDo => Droppable > 0;

    /// <summary>True when some matching rows must be kept because they are
    /// marked.</summary>
    public bool AnythingBlocked => Marked > 0;

    /// <summary>
    /// The *we looked and there is nothing* value.
    /// </summary>
    public static EnrolmentDropPreview Nothing { get; } =
        new(0, 0, Array.Empty<(long, long)>());
}

/// <summary>What a performed drop did. Honest on both sides.</summary>
public sealed record EnrolmentDropOutcome(
    string BatchId,
    int Dropped,
    int LeftBecauseMarked)
{
    /// <summary>
    /// The empty outcome: no batch, nothing dropped, nothing left behind.
    /// The drop-side twin of <see cref="EnrolmentDropPreview.Nothing"/>.
    /// </summary>
    public static EnrolmentDropOutcome Nothing { get; } = new(string.Empty, 0, 0);
}

/// <summary>One past drop the owner can still undo. The tray's whole data model.</summary>
public sealed record EnrolmentDropBatch(
    string BatchId,
    long ClassId,
    string ClassName,
    int Rows,
    DateTime DroppedAt,
    long? DroppedBy,
    DateTime? RestoredAt)
{
    /// <summary>False once restored — a restore cannot itself be undone, and
    /// the tray must say so rather than offer a control that does not work.</summary>
    public bool CanRestore => !RestoredAt.HasValue;
}

/// <summary>Previews, performs and undoes drops of unmarked enrollments.</summary>
public interface ICourseEnrolmentDropService
{
    Task<EnrolmentDropPreview> PreviewAsync(EnrolmentDropRequest request, CancellationToken ct = default);

    Task<EnrolmentDropOutcome> DropAsync(EnrolmentDropRequest request, long? droppedBy, CancellationToken ct = default);

    Task<int> RestoreAsync(long schoolId, string batchId, long? restoredBy, CancellationToken ct = default);
}
