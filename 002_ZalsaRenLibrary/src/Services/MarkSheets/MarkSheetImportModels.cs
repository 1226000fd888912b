/*
 * Two enums split a rejected mark sheet into two levels: a reason the whole sheet was turned away,
 * and a problem with one row, so a caller can say either why nothing was taken or which rows need
 * fixing. Both enums give every member an explicit number, so a member keeps its value if others
 * are added or reordered.
 */
namespace ZalsaRen.Library.Services.MarkSheets;

/// <summary>Why a filled-in mark sheet was not taken, as a whole — the case the modal could report one specific
/// way. A row that is wrong is carried on the result instead, so the teacher is told which row.</summary>
public enum MarkSheetRefusal
{
    /// <summary>
    /// Zero is the default of an unset MarkSheetRefusal field, and it means the sheet was not
    /// refused. Every other member names a reason, so a check for acceptance compares against this
    /// member.
    /// </summary>
    None = 0,

    /// <summary>The file is not a mark sheet — not valid JSON, or not carrying the fields one is built from.</summary>
    Unreadable = 1,

    /// <summary>One or more rows were refused and nothing is ready to apply.</summary>
    BadRows = 2,

    /// <summary>Readable and every row is right, but it records no change — what the teacher sees again only
    /// after fixing what it complained of, so it must not read as the next mistake to find.</summary>
    NothingToApply = 3,

    /// <summary>The class's marking deadline has passed, and only those who can reopen a class may change a
    /// mark.</summary>
    DeadlinePassed = 4,

    /// <summary>The sheet is for a class that isn't this teacher's and that they may not reach on screen either.</summary>
    OutOfReach = 5,

    /// <summary>A mark that is already recorded may be moved on only by those who may reopen a class to be
    /// marked. Names the act — the case narrower than the deadline — so a refusal isn't mistaken for the next
    /// mistake to fix.</summary>
    WouldUnapprove = 6,
}

/// <summary>Why one row of the sheet was refused — the same few the editable grid's own cells report, so a
/// sheet filled in over a door that would not speak is reported the way that door would have.</summary>
public enum MarkSheetRowProblem
{
    /// <summary>The mark is not a number the grid could have taken.</summary>
    NotANumber = 0,

    /// <summary>The number is outside the range the sheet script was printed for — a mark the grader marked
    /// from another script, or a typo by one power of ten.</summary>
    OutOfRange = 1,

    /// <summary>The row names a subject or a student the class does not have — renamed or removed since the
    /// sheet was downloaded.</summary>
    NoReference = 2,
}
