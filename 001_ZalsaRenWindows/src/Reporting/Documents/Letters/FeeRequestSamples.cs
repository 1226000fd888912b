/*
 * Yields count fee requests for previewing the template. Documents cycle through three students
 * and three line counts over one fixed fee table, and payments and balances are derived from the
 * document index.
 */
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Letters;

public static class FeeRequestSamples
{
    public static IEnumerable<FeeRequestDocument> Create(int count, string? imagesDirectory = null)
    {
        // One identity is built here and shared by every yielded document. It gets the same
        // registration number and tax code that the list samples use.
        var school = LetterheadSamples.FullSchool(imagesDirectory);
        school.RegistrationNumber = "N° 124/MINESEC/SG/DESG/SDAPS";
        school.TaxCode = "M012345678901X";

        (string Name, string Code, string ClassName)[] students =
        [
            ("Ngono Jean-Baptiste", "QUAVIREL20260001", "Form 1A"),
            ("Tchouaméni Françoise Hélène", "QUAVIREL20260417", "Terminale C"),
            ("Fotso Emmanuel Désiré", "QUAVIREL20260233", "Lower Sixth Science"),
        ];

        (string FeeName, long FeeAmount)[] fees =
        [
            ("Registration", 10000),
            ("Tuition – 1st instalment", 45000),
            ("Tuition – 2nd instalment", 40000),
            ("Parent–Teacher Association (APEE)", 15000),
            ("Examination fees", 7500),
            ("Laboratory", 6000),
            ("Computer studies", 8000),
            ("Sports and games", 3000),
            ("Library", 2500),
            ("Medical insurance", 4000),
        ];

        // Each document takes the first 4, 6 or 10 fees in turn, chosen by i % 3.
        int[] sizes = [4, 6, 10];

        for (var i = 0; i < count; i++)
        {
            var student = students[i % students.Length];
            var lines = fees.Take(sizes[i % sizes.Length]).Select((f, k) =>
            {
                // Documents with i % 3 == 1 have nothing paid. The others have the first fee paid
                // in full and half of the second. Example, i = 0: four fees due 110000, paid 10000
                // + 22500, balance 77500.
                long paid = i % 3 == 1 ? 0 : k switch { 0 => f.FeeAmount, 1 => f.FeeAmount / 2, _ => 0 };
                // Discount stays at zero, so each balance is simply the amount due minus the
                // amount paid.
                return new FeeRequestLine
                {
                    FeeName = f.FeeName,
                    FeeAmount = f.FeeAmount,
                    AmountPaid = paid,
                    Balance = f.FeeAmount - paid,
                };
            }).ToList();

            yield return new FeeRequestDocument
            {
                School = school,
                StudentName = student.Name,
                StudentCode = student.Code,
                ClassName = student.ClassName,
                AcademicYear = "2026/2027",
                PlaceOfIssue = "Yaoundé",
                Lines = lines,
            };
        }
    }
}
