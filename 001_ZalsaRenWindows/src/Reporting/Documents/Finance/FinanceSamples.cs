/*
 * Builds repeatable design-time documents for the finance reports from fixed tables and simple
 * modular arithmetic, so every call with the same count yields the same figures. Each public
 * method is a lazy iterator that produces count identical documents, each headed by a sample
 * school carrying registration and tax numbers. The income and expenditure statements share one
 * generator steered by a seed. The combined account is assembled from the first document of each
 * statement, so a change to the statement generator flows into it as well.
 */
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Finance;

/// <summary>
/// Design-time sample data for the financial documents.
/// </summary>
public static class FinanceSamples
{
    /// <summary>
    /// Called once for each document produced; starts from the letterhead sample school and adds
    /// the registration and tax numbers that the finance headings print.
    /// </summary>
    private static SchoolIdentity School(string? imagesDirectory)
    {
        var school = LetterheadSamples.FullSchool(imagesDirectory);
        school.RegistrationNumber = "N° 124/MINESEC/SG/DESG/SDAPS";
        school.TaxCode = "M012345678901X";
        return school;
    }

    private static readonly string[] Surnames =
        ["Ngono", "Tchouaméni", "Fotso", "Mbarga", "Nkoulou", "Abena", "Essomba", "Kamga",
         "Njoya", "Atangana", "Bello", "Ewane", "Tamba", "Ndongo", "Onana", "Mballa"];

    private static readonly string[] Given =
        ["Jean-Baptiste", "Françoise", "Emmanuel", "Brigitte", "Loïc", "Chloé", "Serge", "Hélène",
         "Désiré", "Marie-Claire", "Aboubakar", "Aïcha"];

    /// <summary>
    /// The surname index steps by 5 modulo 16, and 5 shares no factor with 16, so 16 consecutive
    /// values of i use every surname once. Given names repeat every 12, and the surname is
    /// upper-cased.
    /// </summary>
    private static string Name(int i) => $"{Surnames[(i * 5) % Surnames.Length].ToUpperInvariant()} {Given[i % Given.Length]}";

    // ------------------------------------------------------------------
    // Fee control
    // ------------------------------------------------------------------

    public static IEnumerable<FeeControlDocument> FeeControl(int count, string? imagesDirectory = null)
    {
        for (var n = 0; n < count; n++)
        {
            var classes = new List<FeeControlClass>();
            // Each row gives a class code, its name, its enrolment and the share of the fee a
            // typical student has paid.
            foreach (var (code, name, enrol, paidRate) in new[]
            {
                ("F1A", "Form 1A", 38, 0.75), ("F2B", "Form 2B", 12, 1.0), ("LS-A", "Lower Sixth Arts", 8, 0.2),
            })
            {
                var cls = new FeeControlClass { ClassCode = code, ClassName = name };
                for (var i = 0; i < enrol; i++)
                {
                    // Fees due cycle with i modulo 4 through 125,000, 140,000, 155,000 and
                    // 170,000.
                    var due = 125_000m + 15_000m * (i % 4);
                    // Paid is the amount due times the rate, rounded to a multiple of 5,000, and
                    // decimal Math.Round rounds halves to even by default. Example at rate 0.75:
                    // 155,000 gives 116,250, which is 23.25 steps and becomes 115,000.
                    var paid = Math.Round(due * (decimal)paidRate / 5_000m) * 5_000m;
                    if (i % 7 == 0) { paid = due; }          // a few settled in full
                    // Every ninth student, starting with the first, gets a 10,000 discount.
                    var discount = i % 9 == 0 ? 10_000m : 0m;
                    // Paid plus discount may not exceed the amount due, so a full payer with a
                    // discount is cut back. For i = 0: 125,000 paid in full with 10,000 off ends
                    // as 115,000 paid and nothing owed.
                    if (paid + discount > due) { paid = due - discount; }
                    // The registration code joins a fixed prefix, the class code without its
                    // hyphen and a three-digit position, so the first Lower Sixth Arts student
                    // ends in LSA001. The balance is clamped at zero.
                    cls.Students.Add(new FeeControlLine
                    {
                        StudentCode = $"QUAVIREL2026{code.Replace("-", "")}{i + 1:D3}",
                        FullName = Name(i + code.Length),
                        FeeDue = due,
                        Paid = paid,
                        Discount = discount,
                        Balance = Math.Max(0, due - paid - discount),
                    });
                }
                classes.Add(cls);
            }

            yield return new FeeControlDocument
            {
                School = School(imagesDirectory), Title = "Fee control", AcademicYear = "2026/2027",
                Classes = classes,
            };
        }
    }

    // ------------------------------------------------------------------
    // Fee summary (the class × fee-head matrix)
    // ------------------------------------------------------------------

    private static readonly (string Code, string Name, decimal Amount)[] Fees =
    [
        ("REG", "Registration", 10_000m), ("TUI1", "Tuition – 1st instalment", 45_000m),
        ("TUI2", "Tuition – 2nd instalment", 40_000m), ("TUI3", "Tuition – 3rd instalment", 35_000m),
        ("PTA", "Parent–Teacher Association", 15_000m), ("EXAM", "Examination fees", 7_500m),
        ("LAB", "Laboratory", 12_000m), ("SPT", "Sports", 5_000m),
    ];

    public static IEnumerable<FeeSummaryDocument> FeeSummary(int count, string? imagesDirectory = null)
    {
        for (var n = 0; n < count; n++)
        {
            var classes = new List<FeeSummaryClass>();
            // Form 1A takes the first five fee heads and Upper Sixth Science all eight, so the two
            // classes print matrices of different widths.
            foreach (var (code, name, enrol, fees) in new[] { ("F1A", "Form 1A", 24, 5), ("US-C", "Upper Sixth Science", 9, 8) })
            {
                var cls = new FeeSummaryClass
                {
                    ClassCode = code, ClassName = name,
                    Fees = Fees.Take(fees).Select(f => new FeeSummaryFee { Code = f.Code, Name = f.Name, Amount = f.Amount }).ToList(),
                };
                for (var i = 0; i < enrol; i++)
                {
                    // Offsetting the name index by the fee count starts the two classes at
                    // different points of the name cycle.
                    var line = new FeeSummaryLine { StudentCode = $"QUAVIREL2026{code.Replace("-", "")}{i + 1:D3}", FullName = Name(i + fees) };
                    foreach (var fee in cls.Fees)
                    {
                        // The fee code's length shifts the pattern, so one student pays different
                        // fees differently: remainder 0 pays in full, 1 pays half the amount
                        // rounded to a multiple of 2,500, and 2 pays nothing. For i = 0, REG
                        // (length 3) is paid in full at 10,000, and TUI1 (length 4) gets half of
                        // 45,000, which is 22,500.
                        var paid = ((i + fee.Code.Length) % 3) switch { 0 => fee.Amount, 1 => Math.Round(fee.Amount / 2_500m) * 2_500m / 2m, _ => 0m };
                        line.Cells.Add(new FeeSummaryCell { Paid = paid });
                    }
                    // The line totals are stored from the cells here because the class totals read
                    // these fields, not the cells.
                    line.FeeDue = cls.Fees.Sum(f => f.Amount);
                    line.Paid = line.Cells.Sum(c => c.Paid);
                    line.Balance = Math.Max(0, line.FeeDue - line.Paid);
                    cls.Students.Add(line);
                }
                // Column totals are filled only after every student has been added, reading each
                // line's cell at the fee's index. This relies on every line having one cell per
                // fee.
                for (var f = 0; f < cls.Fees.Count; f++)
                {
                    cls.Fees[f].TotalPaid = cls.Students.Sum(s => s.Cells[f].Paid);
                }
                classes.Add(cls);
            }

            yield return new FeeSummaryDocument
            {
                School = School(imagesDirectory), Title = "Fee summary", AcademicYear = "2026/2027", Classes = classes,
            };
        }
    }

    // ------------------------------------------------------------------
    // Statements and the combined income and expenditure account
    // ------------------------------------------------------------------

    private static readonly (string Label, string Category)[] Income =
    [
        ("Fee collection – Form 1A", "School fees"), ("Fee collection – Form 2B", "School fees"),
        ("Canteen subscriptions", "Services"), ("School bus subscriptions", "Services"),
        ("Government grant, first quarter", "Grants"), ("Sale of uniforms", "Other income"),
    ];

    private static readonly (string Label, string Category)[] Expenditure =
    [
        ("Salaries – teaching staff", "Salaries"), ("Salaries – support staff", "Salaries"),
        ("Electricity bill", "Utilities"), ("Water bill", "Utilities"),
        ("Laboratory consumables", "Teaching materials"), ("Repairs to the roof of block B", "Maintenance"),
        ("Fuel for the school bus", "Transport"),
    ];

    public static IEnumerable<FinanceStatementDocument> IncomeStatement(int count, string? imagesDirectory = null)
        => Statement(count, imagesDirectory, "Income statement", Income, 1);

    public static IEnumerable<FinanceStatementDocument> ExpenditureStatement(int count, string? imagesDirectory = null)
        => Statement(count, imagesDirectory, "Expenditure statement", Expenditure, 2);

    /// <summary>
    /// The seed sets the offset into the kind table. Its value, 1 for income and 2 for expenditure,
    /// also chooses the reference style and the amount scale.
    /// </summary>
    private static IEnumerable<FinanceStatementDocument> Statement(
        int count, string? imagesDirectory, string title, (string Label, string Category)[] kinds, int seed)
    {
        for (var n = 0; n < count; n++)
        {
            var months = new List<StatementMonth>();
            // Three months of 22, 14 and 6 lines give 42 lines per statement.
            foreach (var (month, label, lines) in new[]
            {
                (9, "September 2026", 22), (10, "October 2026", 14), (11, "November 2026", 6),
            })
            {
                var m = new StatementMonth { MonthLabel = label };
                for (var i = 0; i < lines; i++)
                {
                    // Rows walk the kind table from the seed's offset and wrap at its end.
                    var kind = kinds[(i + seed) % kinds.Length];
                    m.Rows.Add(new StatementLine
                    {
                        Date = new DateTime(2026, month, 1 + (i % 27)),
                        Reference = seed == 1 ? $"R-{2026000 + i + month * 40}" : $"V-{month:D2}{i + 1:D3}",
                        Details = kind.Label, Category = kind.Category,
                        Amount = (seed == 1 ? 1m : 0.62m) * (25_000m + (i % 6) * 47_500m + (i % 3 == 0 ? 1_250_000m : 0)),
                    });
                }
                months.Add(m);
            }

            yield return new FinanceStatementDocument
            {
                School = School(imagesDirectory), Title = title, AcademicYear = "2026/2027",
                Period = "1 September 2026 – 30 November 2026", Months = months,
            };
        }
    }

    public static IEnumerable<IncomeExpenditureDocument> IncomeExpenditure(int count, string? imagesDirectory = null)
    {
        for (var n = 0; n < count; n++)
        {
            var sections = new List<StatementSection>();
            // Income sections come first, then expenditure, each in September to November order.
            foreach (var isIncome in new[] { true, false })
            {
                // Each side takes the first document of its statement generator, so the combined
                // account holds the same lines as the standalone statements. Each section reuses
                // the month's Rows list rather than copying it.
                var source = isIncome ? IncomeStatement(1, imagesDirectory).First() : ExpenditureStatement(1, imagesDirectory).First();
                foreach (var m in source.Months)
                {
                    sections.Add(new StatementSection
                    {
                        SectionLabel = isIncome ? "Income" : "Expenditure",
                        MonthLabel = m.MonthLabel, IsIncome = isIncome, Rows = m.Rows,
                    });
                }
            }

            yield return new IncomeExpenditureDocument
            {
                School = School(imagesDirectory), Title = "Income and expenditure statement", AcademicYear = "2026/2027",
                Period = "1 September 2026 – 30 November 2026", Sections = sections,
            };
        }
    }
}
