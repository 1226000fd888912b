/*
 * Records the money effect of moving one student between classes within an academic year, as lines
 * of fees that move with the student, lines that stay behind, and a count of marks left with the
 * old subjects. The totals are derived from the lines on each read. ReceivedAmount leaves out
 * Discount lines while MovingAmount and StayingAmount include them, so Moves of 50000 in fees plus
 * a 5000 discount, with no Stays, give MovingAmount 55000 and ReceivedAmount 50000. Nothing builds
 * a plan for which IsEmpty is true.
 */
namespace ZalsaRen.Library.Services.Students;

/// <summary>One amount of money that a class transfer moves or leaves behind.</summary>
public sealed record ClassTransferLine(ClassTransferKind Kind, string Name, int Count, long Amount);

/// <summary>
/// What moving a student to another class does to the money: how much of what
/// they have already paid comes with them, how much stays where it was, and how
/// many marks stay behind.
/// </summary>
public sealed record ClassTransferPlan
{
    /// <summary>
    /// These identifiers are carried unchanged by every plan, Nothing included, so the plan names
    /// its student, year and both classes even when it changes nothing.
    /// </summary>
    public required long SchoolId { get; init; }
    public required long AcademicYearId { get; init; }
    public required long StudentId { get; init; }
    public required long FromClassId { get; init; }
    /// <summary>
    /// FromClassId and ToClassId are stored as given; no check here keeps them different.
    /// </summary>
    public required long ToClassId { get; init; }

    /// <summary>Remaining fees already paid that find their equivalent in the new class.</summary>
    public required IReadOnlyList<ClassTransferLine> Moves { get; init; }

    /// <summary>Remaining fees already paid that have no equivalent in the new class.</summary>
    public required IReadOnlyList<ClassTransferLine> Stays { get; init; }

    /// <summary>Marks entered for the old subjects — they have nothing to do in the new class.</summary>
    public required int MarksStayBehind { get; init; }

    /// <summary>The account edits behind this plan.</summary>
    internal IReadOnlyList<ClassTransferEdit> Edits { get; init; } = Array.Empty<ClassTransferEdit>();

    /// <summary>The amount that moves with the student.</summary>
    public long MovingAmount => Moves.Sum(l => l.Amount);

    /// <summary>What is actually received, moving or staying, discounts left out.</summary>
    public long ReceivedAmount => Moves.Concat(Stays).Where(l => l.Kind != ClassTransferKind.Discount).Sum(l => l.Amount);

    /// <summary>The amount that stays behind.</summary>
    public long StayingAmount => Stays.Sum(l => l.Amount);

    /// <summary>True when some money moves or stays behind.</summary>
    public bool HasMoney => Moves.Count > 0 || Stays.Count > 0;

    /// <summary>True when there is nothing at all to change.</summary>
    public bool IsEmpty => !HasMoney && MarksStayBehind == 0;

    /// <summary>A plan in which nothing moves, nothing stays and no marks are left behind.</summary>
    public static ClassTransferPlan Nothing(long schoolId, long academicYearId, long studentId,
        long fromClassId, long toClassId) =>
        new()
        {
            SchoolId = schoolId,
            AcademicYearId = academicYearId,
            StudentId = studentId,
            FromClassId = fromClassId,
            ToClassId = toClassId,
            Moves = Array.Empty<ClassTransferLine>(),
            Stays = Array.Empty<ClassTransferLine>(),
            MarksStayBehind = 0,
            Edits = Array.Empty<ClassTransferEdit>()
        };
}
