/*
 * Generates sample fee, service and other-income receipts for checking receipt layouts. Each
 * generator cycles through fixed tables of students, fees, services and income sources by the
 * receipt's index, so consecutive receipts differ in length and content. Every generator is a lazy
 * iterator. It builds one school identity per enumeration and shares it across all the receipts it
 * yields. Receipt numbers run on consecutively from a fixed start. The verification QR content is
 * built from the same number and paid total the receipt prints, so the two always agree.
 */
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Receipts;

/// <summary>
/// Sample receipts for checking receipt layouts. Each sample takes the receipt number after
/// the one before it.
/// </summary>
public static class ReceiptSamples
{
    /// <summary>
    /// Indexed with i modulo the table length, so the fourth receipt reuses the first student.
    /// </summary>
    private static readonly (string Name, string Code, string ClassCode, string ClassName)[] Students =
    [
        ("Ngono Jean-Baptiste", "QUAVIREL20260001", "F1A", "Form 1A"),
        ("Tchouaméni Françoise Hélène", "QUAVIREL20260417", "TLE-C", "Terminale C"),
        ("Fotso Emmanuel Désiré", "QUAVIREL20260233", "LSS", "Lower Sixth Science"),
    ];

    private static readonly (string Code, string Name, long Amount)[] Fees =
    [
        ("REG", "Registration", 10_000),
        ("TUI1", "Tuition – 1st instalment", 45_000),
        ("TUI2", "Tuition – 2nd instalment", 40_000),
        ("TUI3", "Tuition – 3rd instalment", 35_000),
        ("PTA", "Parent–Teacher Association (APEE)", 15_000),
        ("EXAM", "Examination fees", 7_500),
        ("SPORT", "Sports and games", 3_000),
        ("LAB", "Laboratory", 6_000),
        ("ICT", "Computer studies", 8_000),
        ("LIB", "Library", 2_500),
        ("MED", "Medical insurance", 4_000),
        ("ID", "Identity and access cards", 2_000),
        ("UNI", "Uniform and badge", 12_000),
        ("TRIP", "Educational excursion", 10_000),
        ("CLUB", "Clubs and societies", 1_500),
        ("REP", "Report booklet", 1_000),
        ("MOCK", "Mock examinations", 5_000),
        ("HYG", "Hygiene and sanitation", 2_000),
        ("SEC", "Security", 3_000),
        ("DEV", "Development levy", 20_000),
    ];

    private static readonly (string Name, long Amount)[] Services =
    [
        ("School bus – Mvog-Mbi route", 90_000),
        ("Canteen – lunch", 60_000),
        ("Boarding", 250_000),
        ("Evening study classes", 25_000),
    ];

    private static readonly (string Payer, string Account, string Source, string Details, long Amount)[] Incomes =
    [
        ("Ministry of Secondary Education", "Afriland First Bank – current account", "Government grants", "Operating subsidy, first quarter 2026/2027", 1_500_000),
        ("Mme Abéga Chloé", "Main cash box", "Sale of uniforms", "Two uniforms, size 12", 24_000),
        ("Parent–Teacher Association", "Main cash box", "Donations", "Contribution towards the new science laboratory", 350_000),
    ];

    /// <summary>
    /// Takes the full sample letterhead and adds a registration number and tax code, so layouts
    /// show those fields filled in.
    /// </summary>
    private static SchoolIdentity School(string? imagesDirectory)
    {
        var school = LetterheadSamples.FullSchool(imagesDirectory);
        school.RegistrationNumber = "N° 124/MINESEC/SG/DESG/SDAPS";
        school.TaxCode = "M012345678901X";
        return school;
    }

    public static IEnumerable<FeeReceiptDocument> Fee(int count, string? imagesDirectory = null)
    {
        var school = School(imagesDirectory);
        // The sample fee receipts cycle through 6, 16 and 20 lines to test short, long and full
        // receipts. At most 20 fees exist, so the 20-line receipt uses every fee.
        int[] feeCounts = [6, 16, 20];

        for (var i = 0; i < count; i++)
        {
            var (name, code, classCode, className) = Students[i % Students.Length];
            var feeCount = feeCounts[i % feeCounts.Length];

            var lines = Fees.Take(feeCount)
                .Select((f, k) =>
                {
                    // The first two fees are halved before they become AmountDue. On the second
                    // fee a further 5,000 line discount applies except when i%3 is 0. Only the
                    // first three fees are paid, each capped at 20,000. For example, with i=1 and
                    // TUI1 at 45,000, the halving gives 22,500 due, the 5,000 discount leaves
                    // 17,500, all of it is paid and the balance is 0. TUI2 at 40,000 gets 20,000
                    // paid and a balance of 20,000.
                    var discount = k < 2 ? f.Amount / 2 : 0;
                    var discountOnLine = k == 1 && i % 3 != 0 ? 5_000 : 0;
                    var paid = k < 3 ? Math.Min(f.Amount - discount - discountOnLine, 20_000) : 0;
                    return new FeeReceiptLine
                    {
                        FeeCode = f.Code,
                        FeeName = f.Name,
                        AmountDue = f.Amount - discount,
                        Discount = discountOnLine,
                        AmountPaid = paid,
                        Balance = Math.Max(0, f.Amount - discount - discountOnLine - paid),
                    };
                })
                .ToList();

            yield return new FeeReceiptDocument
            {
                School = school,
                ReceiptNumber = 10_245 + i,
                TransactionDate = new DateTime(2026, 9, 14, 10, 30, 0),
                AcademicYear = "2026/2027",
                StudentName = name,
                StudentCode = code,
                ClassCode = classCode,
                ClassName = className,
                Details = i % 3 == 0 ? "Paid by the father, Mr Ngono Paul" : null,
                Lines = lines,
                TotalPaid = lines.Sum(l => l.AmountPaid),
                TotalBalance = lines.Sum(l => l.Balance),
                QrContent = SampleVerification.ForReceipt(VerifiableDocument.FeeReceipt, 10_245 + i, lines.Sum(l => l.AmountPaid)),
                EarlierPayments = i % 3 == 0 ? [] : Earlier(i),
            };
        }
    }

    /// <summary>
    /// Returns the last 1 + i%3 fixed payments. From Fee it is only called with i%3 of 1 or 2, so a
    /// receipt lists the last two or all three payments.
    /// </summary>
    private static List<EarlierPayment> Earlier(int i)
        => new[]
        {
            new EarlierPayment { ReceiptNumber = 9_014, Date = new DateTime(2026, 9, 2), Details = "Registration and first instalment", Amount = 55_000 },
            new EarlierPayment { ReceiptNumber = 9_488, Date = new DateTime(2026, 10, 7), Details = "Second instalment", Amount = 40_000 },
            new EarlierPayment { ReceiptNumber = 10_102, Date = new DateTime(2026, 11, 18), Details = string.Empty, Amount = 25_000 },
        }.TakeLast(1 + i % 3).ToList();

    public static IEnumerable<ServiceReceiptDocument> Service(int count, string? imagesDirectory = null)
    {
        var school = School(imagesDirectory);

        for (var i = 0; i < count; i++)
        {
            var (name, code, classCode, className) = Students[i % Students.Length];

            // Shows two, three or four services in turn. Only the first two are paid (30,000 and
            // 20,000), so the rest show the full amount still owed.
            var lines = Services.Take(2 + i % 3)
                .Select((s, k) =>
                {
                    var paid = k == 0 ? 30_000 : k == 1 ? 20_000 : 0;
                    return new ServiceReceiptLine
                    {
                        ServiceName = s.Name,
                        AmountDue = s.Amount,
                        AmountPaid = paid,
                        Balance = s.Amount - paid,
                    };
                })
                .ToList();

            yield return new ServiceReceiptDocument
            {
                School = school,
                ReceiptNumber = 20_118 + i,
                TransactionDate = new DateTime(2026, 9, 15, 8, 5, 0),
                AcademicYear = "2026/2027",
                StudentName = name,
                StudentCode = code,
                ClassCode = classCode,
                ClassName = className,
                Details = string.Join(", ", lines.Where(l => l.AmountPaid > 0).Select(l => l.ServiceName)),
                Lines = lines,
                TotalPaid = lines.Sum(l => l.AmountPaid),
                TotalBalance = lines.Sum(l => l.Balance),
                QrContent = SampleVerification.ForReceipt(VerifiableDocument.ServiceReceipt, 20_118 + i, lines.Sum(l => l.AmountPaid)),
            };
        }
    }

    public static IEnumerable<OtherIncomeReceiptDocument> OtherIncome(int count, string? imagesDirectory = null)
    {
        var school = School(imagesDirectory);

        for (var i = 0; i < count; i++)
        {
            var (payer, account, source, details, amount) = Incomes[i % Incomes.Length];

            // Each sample has exactly one income line, so its total and QR amount both equal that
            // source's amount.
            yield return new OtherIncomeReceiptDocument
            {
                School = school,
                ReceiptNumber = 900_031 + i,
                TransactionDate = new DateTime(2026, 9, 16, 11, 45, 0),
                AcademicYear = "2026/2027",
                PayerName = payer,
                CashAccount = account,
                Lines = new List<OtherIncomeLine>
                {
                    new() { Source = source, Details = details, Amount = amount },
                },
                QrContent = SampleVerification.ForReceipt(VerifiableDocument.OtherIncomeReceipt, 900_031 + i, amount),
            };
        }
    }
}
