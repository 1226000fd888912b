/*
 * Produces sample payslips for previewing each payslip layout. The loop index cycles through three
 * fixed employees, three allowance counts and four base salaries, so consecutive documents differ.
 * Each payslip's gross, deductions and net are summed from its own lines. Every third payslip is
 * left unpaid so the outstanding-balance case also appears.
 */
using ZalsaRen.Library.Services.Payroll;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Payroll;

/// <summary>Builds sample payslips for every way of presenting one.</summary>
public static class PayslipSamples
{
    /// <summary>
    /// The third entry has empty bank and account values, so every third payslip shows no bank
    /// details.
    /// </summary>
    static readonly (string Name, string Department, string Grade, string Bank, string Account)[] People =
    [
        ("Essomba Paul", "Administration", "Principal – Grade A1", "Afriland First Bank", "10005 00012 09876543210 21"),
        ("Ngo Bakang Marie", "Teaching staff", "Teacher – Grade B2", "UBA Cameroon", "10033 00044 11223344556 07"),
        ("Tchinda Serge", "Support staff", "Caretaker – Grade D1", "", "")
    ];

    static readonly (string Component, long Amount)[] Allowances =
    [
        ("Housing allowance", 60000),
        ("Transport allowance", 25000),
        ("Responsibility allowance", 40000),
        ("Overtime", 18500),
        ("Examination supervision", 12000),
        ("Class teacher allowance", 10000)
    ];
    static readonly (string Component, long Amount)[] Deductions =
    [
        ("CNPS contribution", 21000),
        ("Income tax (IRPP)", 34500),
        ("Salary advance recovery", 25000),
        ("Cooperative savings", 10000),
        ("Union dues", 2000),
        ("Absence (2 days)", 15000)
    ];

    /// <summary>Returns one payslip per document, each for a different employee with a different component mix.</summary>
    public static IEnumerable<PayslipDocument> Create(int count, string? imagesDirectory = null)
    {
        // One school instance is shared by every payslip yielded, so these registration and tax
        // values appear on all of them.
        var school = LetterheadSamples.FullSchool(imagesDirectory);
        school.RegistrationNumber = "N° 124/MINESEC/SG/DESG/SDAPS";
        school.TaxCode = "M012345678901X";
        // Allowance count per payslip, chosen by i modulo 3; deductions take one fewer but at
        // least one, so 2 allowances pair with 1 deduction, 6 with 5, and 3 with 2.
        var components = new[] { 2, 6, 3 };
        for (var i = 0; i < count; i++)
        {
            var person = People[i % People.Length];
            var size = components[i % components.Length];
            // Base salary steps by 20000: i = 0..3 gives 180000, 200000, 220000, 240000, then
            // repeats.
            var earnings = new List<PayslipLine> { new() { ComponentName = "Base salary", Amount = 180000 + 20000 * (i % 4) } };
            earnings.AddRange(Allowances.Take(size).Select(a => new PayslipLine { ComponentName = a.Component, Amount = a.Amount }));
            var deductions = Deductions.Take(Math.Max(1, size - 1)).Select(d => new PayslipLine { ComponentName = d.Component, Amount = d.Amount }).ToList();
            var gross = earnings.Sum(e => e.Amount);
            var total = deductions.Sum(d => d.Amount);
            // For i = 0: gross 180000 + 60000 + 25000 = 265000, deductions 21000, net 244000.
            var net = gross - total;
            // For i = 2, 5, 8 and so on, the payslip is unpaid: no payment date, nothing paid, and
            // the whole net is outstanding.
            var paid = i % 3 != 2;
            yield return new PayslipDocument
            {
                School = school,
                EmployeeName = person.Name,
                DepartmentName = person.Department,
                GradeName = person.Grade,
                BankName = person.Bank,
                BankAccountNumber = person.Account,
                PeriodLabel = "September 2026",
                PeriodStart = new DateTime(2026, 9, 1),
                PeriodEnd = new DateTime(2026, 9, 30),
                Earnings = earnings,
                Deductions = deductions,
                GrossEarnings = gross,
                TotalDeductions = total,
                NetSalary = net,
                PaymentDate = paid ? new DateTime(2026, 9, 28) : null,
                AmountPaid = paid ? net : 0,
                Outstanding = paid ? 0 : net
            };
        }
    }
}
