namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// What a grades save was prevented from doing, and on which paper.
///
/// <para><see cref="EnrollmentIds"/> names the pupils whose marks were refused; it is empty
/// when none are named.</para>
/// </summary>
public sealed record MarkRefusal(
    long ExamId,
    DateTime ClosedAt,
    int Marks,
    IReadOnlyList<long> EnrollmentIds)
{
    /// <summary>A refusal naming no pupils.</summary>
    public MarkRefusal(long examId, DateTime closedAt, int marks)
        : this(examId, closedAt, marks, Array.Empty<long>()) { }
}
