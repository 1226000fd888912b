/*
 * Orders a term's exams for listing and defines the rows the exam setup screen works with. Sorted
 * numbers each term by where it first appears, then sorts exams by that term number, then by code
 * and name through a digit-aware comparer, with the id as the last tie-break. The screen records
 * carry exam and term rows, where a term sums its active exams' ratios. They also carry a ratio
 * plan judged against a fixed tolerance around 1, and the results of creating an exam and
 * registering classes for it.
 */
namespace ZalsaRen.Library.Services.Academics;

using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;

/// <summary>Puts exams into the one order in which they are listed.</summary>
public static class ExamOrder
{
    /// <summary>Compares dotted codes such as <c>"1.4"</c> or <c>"2.1.3"</c> by their numbers, so 1.2, 1.4, 1.10 sort in that order rather than as the strings 1.10, 1.2, 1.4.</summary>
    public static IComparer<string> Natural { get; } = new NaturalComparer();

    /// <summary>Every exam in one list, one order: by term, then by its own code, then by its name, then by its id.</summary>
    /// <remarks>Terms keep the order in which they first appear in <paramref name="exams"/>; a term's code is only unique inside its own year, so it is not used to order terms.</remarks>
    public static List<Examination> Sorted(IEnumerable<Examination> exams)
    {
        ArgumentNullException.ThrowIfNull(exams);
        // The input is read into a list once because it is walked twice, first to number the terms
        // and then to sort.
        var list = exams.ToList();
        var termOrder = new Dictionary<long, int>();
        foreach (var exam in list)
        {
            // The map's current size is the next free position, so the first term met gets 0 and
            // the next new one gets 1, while a term seen again keeps its first number.
            if (!termOrder.ContainsKey(exam.SessionId)) { termOrder[exam.SessionId] = termOrder.Count; }
        }
        return list
            .OrderBy(e => termOrder[e.SessionId])
            .ThenBy(e => e.ExamCode ?? string.Empty, Natural)
            .ThenBy(e => e.ExamName ?? string.Empty, Natural)
            .ThenBy(e => e.Id)
            .ToList();
    }

    /// <summary>Compares runs of digits as numbers and every other character on its own, ignoring case.</summary>
    private sealed class NaturalComparer : IComparer<string>
    {
        public int Compare(string? left, string? right)
        {
            // This check also covers two nulls, so null sorts before every string.
            if (ReferenceEquals(left, right)) { return 0; }
            if (left is null) { return -1; }
            if (right is null) { return 1; }
            var li = 0;
            var ri = 0;
            while (li < left.Length && ri < right.Length)
            {
                if (char.IsDigit(left[li]) && char.IsDigit(right[ri]))
                {
                    // All of the left's digits against all of the right's, as numbers — "10" against "9" is 10 against 9.
                    var l = DigitsFrom(left, ref li);
                    var r = DigitsFrom(right, ref ri);
                    var numbers = l.CompareTo(r);
                    if (numbers != 0) { return numbers; }
                    // Both indexes already sit past their digit runs, so the loop resumes at the
                    // next character; "01" and "1" count as equal here.
                    continue;
                }
                // Non-digit characters, and a digit facing a non-digit, compare by their
                // upper-cased character codes, so "a" and "A" tie.
                var letters = char.ToUpperInvariant(left[li]).CompareTo(char.ToUpperInvariant(right[ri]));
                if (letters != 0) { return letters; }
                li++;
                ri++;
            }

            // Once one side runs out, the remaining lengths decide: after "1.2" is consumed from
            // both "1.2" and "1.2.3", 0 characters remain against 2, so the shorter code sorts
            // first.
            return (left.Length - li).CompareTo(right.Length - ri);
        }

        private static double DigitsFrom(string text, ref int index)
        {
            double number = 0;
            while (index < text.Length && char.IsDigit(text[index]))
            {
                // Builds the value digit by digit, so "10" gives 1 and then 1×10+0 = 10.
                number = (number * 10) + (text[index] - '0');
                index++;
            }

            return number;
        }
    }
}

/// <summary>One exam as the setup screen sees it: its code, its name, its total, its weight, whether it is active and how many classes take it.</summary>
public sealed record ExamSetupExam(long Id, string ExamCode, string ExamName, int ExamTotal, double ExamRatio, bool IsActive, int Classes);

/// <summary>One term as the setup screen sees it: its own fields and its exams in the order they are shown — never a <see cref="Session"/>.</summary>
public sealed record ExamSetupSession(long Id, string SessionName, string SessionCode, double SessionRatio, DateTime SessionStart, DateTime SessionEnd, bool IsActive, IReadOnlyList<ExamSetupExam> Exams)
{
    /// <summary>The sum of the ratios of the term's active exams.</summary>
    public double RatioSum => Exams.Where(e => e.IsActive).Sum(e => e.ExamRatio);
}

/// <summary>A proposed ratio next to the current one, with the even share per exam and how many exams it covers.</summary>
public sealed record ExamRatioPlan(double Current, double Proposed, double EvenShare, int ExamCount)
{
    /// <summary>How far from 1 the proposed ratio may be and still count as balanced.</summary>
    public const double Tolerance = 0.001;

    /// <summary>Balanced, or no exams at all — nothing to report.</summary>
    public bool NothingToSay => IsBalanced || ExamCount == 0;

    /// <summary>Whether the proposed ratio lies within <see cref="Tolerance"/> of 1.</summary>
    public bool IsBalanced => Math.Abs(Proposed - 1d) <= Tolerance;
}

/// <summary>The outcome of creating an exam: the new exam's id, or the problem that stopped it.</summary>
public sealed record ExamCreateResult(long ExamId, ExamSetupProblem Problem)
{
    /// <summary>True when there was no problem and the exam got an id.</summary>
    public bool Created => Problem == ExamSetupProblem.None && ExamId > 0;

    /// <summary>A result for an exam that was not created, carrying the problem that stopped it.</summary>
    public static ExamCreateResult Refused(ExamSetupProblem problem) => new(0, problem);
}

/// <summary>How many classes were just registered for an exam (<c>Registered</c>) and how many already had it (<c>AlreadyThere</c>).</summary>
public sealed record ExamRegisterResult(int Registered, int AlreadyThere)
{
    /// <summary>
    /// A shared zero result; because records compare by value, it equals any new(0, 0).
    /// </summary>
    public static ExamRegisterResult Nothing { get; } = new(0, 0);
}
