/*
 * Turns loaded students, class fee levels, collections and discounts into per-student fee rows,
 * then filters, orders and totals those rows, and gives a per-fee breakdown for a single student.
 * BuildRows produces the rows, Filter narrows and reorders them, and Summarise totals whatever
 * list it is handed. BuildBreakdown works on its own from one student id and class id. Every
 * method is static and shares no state; each builds its own lookup dictionaries from its inputs on
 * every call. Payments and discounts are matched to fees by the pair of student id and SchoolFee
 * id, and collections flagged as other income are skipped in both paths.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Library.Services.Finance;

/// <summary>
/// Builds the per-student "do they owe?" view used by the Fee Control page.
///
/// A student's fee due is the sum of every <see cref="SchoolFee"/> applied to
/// their class, so it is never bound by a date range. Paid amounts come from
/// collections linked to both the student and the fee level; discounts shrink
/// the balance. Pure: callers load students, fee levels, collections and
/// discounts and call in here for the shaping, filtering and totals.
/// </summary>
public static class FeeControlCalculator
{
    /// <summary>
    /// Shape students into UI rows: sum each student's class fees, payments
    /// and discounts per student × fee level.
    /// </summary>
    /// <param name="discounts">
    /// Discount rows keyed by student × fee level, exactly like collections.
    /// Optional — null/empty means no discounts.
    /// </param>
    public static List<StudentFeeRow> BuildRows(
        IReadOnlyCollection<StudentWithClassDto> students,
        IReadOnlyCollection<SchoolFee> schoolFees,
        IReadOnlyCollection<Collection> collections,
        IReadOnlyCollection<Discount> discounts)
    {
        // Null inputs become empty arrays so the LINQ below never throws; an empty student list
        // gives an empty result.
        students ??= Array.Empty<StudentWithClassDto>();
        schoolFees ??= Array.Empty<SchoolFee>();
        collections ??= Array.Empty<Collection>();
        discounts ??= Array.Empty<Discount>();

        // Payments per link. Only collections tied to both a student and a
        // fee level count; other income is left out.
        var paidByStudentFee = collections
            .Where(c => c.StudentId.HasValue && c.SchoolFeeId.HasValue && !c.IsOtherIncome)
            .GroupBy(c => (StudentId: c.StudentId!.Value, SchoolFeeId: c.SchoolFeeId!.Value))
            .ToDictionary(g => g.Key, g => g.Sum(c => c.AmountReceived));

        // Discounts per link — same keying, summed.
        var discountByStudentFee = discounts
            .GroupBy(d => (d.StudentId, d.SchoolFeeId))
            .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));

        // A class with several SchoolFee rows contributes all of them to each student's due, e.g.
        // class 3 with levels of 100 and 50 gives every student in it a due of 150.
        var feesByClass = schoolFees.GroupBy(sf => sf.ClassId).ToDictionary(g => g.Key, g => g.ToList());

        return students
            .Select(s =>
            {
                // A student whose class has no fee levels gets an empty list, so due, paid and
                // discount are all zero. Payments against another class's levels are never
                // counted, since only this class's levels are looked up.
                var levels = feesByClass.GetValueOrDefault(s.ClassId) ?? new List<SchoolFee>();
                var due = levels.Sum(sf => sf.FeeAmount);
                // A missing key yields the numeric default of zero. Example: student 7 paid 60 and
                // 20 against level 11 and nothing against level 12, so the lookup holds (7, 11) =
                // 80 and paid is 80.
                var paid = levels.Sum(sf => paidByStudentFee.GetValueOrDefault((s.StudentId, sf.Id)));
                var discount = levels.Sum(sf => discountByStudentFee.GetValueOrDefault((s.StudentId, sf.Id)));

                return new StudentFeeRow(
                    s.StudentId,
                    s.FullName,
                    s.StudentCode,
                    s.ClassId,
                    s.ClassCode,
                    s.ClassName,
                    due,
                    paid,
                    discount);
            })
            // By class, then by name — stable order for the list
            .OrderBy(r => r.ClassCode, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.FullName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Apply the filter deck: class, search over name and number, and
    /// standing. Debtor-type standings are ordered by largest balance first.
    /// </summary>
    public static List<StudentFeeRow> Filter(
        IEnumerable<StudentFeeRow> rows, long? classId = null, string? search = null, FeeFilter standing = FeeFilter.All)
    {
        // A null row list is treated as empty rather than throwing.
        IEnumerable<StudentFeeRow> query = rows ?? Array.Empty<StudentFeeRow>();

        if (classId.HasValue)
            query = query.Where(r => r.ClassId == classId.Value);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimming lets a term typed with stray spaces still match as a case-insensitive
            // substring of the name or the student code.
            var term = search.Trim();
            query = query.Where(r =>
                r.FullName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.StudentCode.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // Owing is decided by HasBalance rather than by a standing value; All, or any value not
        // listed, leaves the rows unfiltered.
        query = standing switch
        {
            FeeFilter.Owing => query.Where(r => r.HasBalance),
            FeeFilter.PartPaid => query.Where(r => r.Standing == FeeStanding.PartPaid),
            FeeFilter.Settled => query.Where(r => r.Standing == FeeStanding.Settled),
            FeeFilter.Unpaid => query.Where(r => r.Standing == FeeStanding.Unpaid),
            _ => query
        };

        var list = query.ToList();
        // Only the debtor filters are re-sorted, by Balance descending with class then name
        // breaking ties; All and Settled keep the order the rows arrived in.
        return standing is FeeFilter.Owing or FeeFilter.PartPaid or FeeFilter.Unpaid
            ? list.OrderByDescending(r => r.Balance).ThenBy(r => r.ClassCode, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.FullName, StringComparer.OrdinalIgnoreCase).ToList()
            : list;
    }

    /// <summary>
    /// Headline block over the (filtered) rows. PercentPaid averages the
    /// per-student percentages rather than weighting by value.
    /// </summary>
    public static FeeControlSummary Summarise(IReadOnlyCollection<StudentFeeRow> rows)
    {
        // The empty case must return early, because Average throws on an empty sequence.
        if (rows is null || rows.Count == 0)
            return FeeControlSummary.Empty;

        // PercentPaid is Math.Round with its default banker's rounding of the mean, so students at
        // 100 and 25 give 62.5, which rounds to 62.
        return new FeeControlSummary(
            StudentCount: rows.Count,
            TotalDue: rows.Sum(r => r.FeeDue),
            TotalPaid: rows.Sum(r => r.Paid),
            TotalDiscount: rows.Sum(r => r.Discount),
            TotalBalance: rows.Sum(r => r.Balance),
            AveragePercentPaid: (int)Math.Round(rows.Average(r => r.PercentPaid)));
    }

    /// <summary>
    /// The drill-down: one row per SchoolFee the student's class has — the
    /// fee names behind the class-wide due number the fee-control row shows.
    /// </summary>
    public static List<StudentFeeLine> BuildBreakdown(
        long studentId,
        long classId,
        IReadOnlyCollection<SchoolFee> schoolFees,
        IReadOnlyCollection<Fee> fees,
        IReadOnlyCollection<Collection> collections,
        IReadOnlyCollection<Discount> discounts)
    {
        schoolFees ??= Array.Empty<SchoolFee>();
        fees ??= Array.Empty<Fee>();
        collections ??= Array.Empty<Collection>();
        discounts ??= Array.Empty<Discount>();

        // Duplicate fee ids keep the first name found; a SchoolFee whose FeeId has no match gets
        // an empty name.
        var feeNameById = fees
            .GroupBy(f => f.Id)
            .ToDictionary(g => g.Key, g => g.First().FeeName);

        // Payments per fee level for this student.
        var paidByFee = collections
            .Where(c => c.StudentId == studentId && c.SchoolFeeId.HasValue && !c.IsOtherIncome)
            .GroupBy(c => c.SchoolFeeId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.AmountReceived));

        // Discounts per fee level — same link the payments are keyed on.
        var discountByFee = discounts
            .Where(d => d.StudentId == studentId)
            .GroupBy(d => d.SchoolFeeId)
            .ToDictionary(g => g.Key, g => g.Sum(d => d.DiscountAmount));

        // Lines come only from the given class's levels, ordered by largest Balance first and then
        // by fee name.
        return schoolFees
            .Where(sf => sf.ClassId == classId)
            .Select(sf => new StudentFeeLine(
                SchoolFeeId: sf.Id,
                FeeName: feeNameById.GetValueOrDefault(sf.FeeId, string.Empty),
                Amount: sf.FeeAmount,
                Paid: paidByFee.GetValueOrDefault(sf.Id),
                Discount: discountByFee.GetValueOrDefault(sf.Id)))
            .OrderByDescending(l => l.Balance)
            .ThenBy(l => l.FeeName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
