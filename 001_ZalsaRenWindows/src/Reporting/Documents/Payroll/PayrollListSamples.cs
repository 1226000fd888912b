/*
 * Builds preview data from one fixed staff table and one fixed list of period names, so the
 * register and the bank schedule show the same people and the same figures. Register and
 * BankTransfer are lazy iterators that yield count documents, all alike. Each document gets
 * freshly built period groups and a fresh school, so no two documents share rows. Register lists
 * every employee in every period. BankTransfer drops staff whose bank name is empty and records
 * how many were dropped.
 */
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Payroll;

/// <summary>
/// Representative payroll lists shown in the designers' live preview, where no run has been taken yet. One
/// source carries many pay periods, because the run it summarises can cover more than one month and the
/// schedule has a section for each.
/// </summary>
public static class PayrollListSamples
{
    /// <summary>The pay periods the sample run covers—the same two for the register and the schedule.</summary>
    private static readonly string[] Periods = { "September 2026", "October 2026" };

    /// <summary>The school's staff—what each pay period lists, since every period of a run pays everyone in it.</summary>
    private static readonly (string Name, string Department, string Grade, decimal Base, decimal Allowances, decimal Deductions, bool Paid, (string Bank, string Account) Banking)[] Staff =
    {
        ("M. Atangana Luc", "Administration", "Principal – Grade A1", 180000m, 85000m, 21000m, true, ("Afriland First Bank", "10005 00012 09876543210 21")),
        ("Mme Eyenga Sylvie", "Sciences", "PLEG – Grade A2", 145000m, 40000m, 16500m, true, ("BICEC", "10004 00023 11223344556 78")),
        ("M. Kamga Eric", "Sciences", "PCEG – Grade B1", 120000m, 25000m, 13000m, false, ("SGBC", "10003 00041 55667788990 12")), // last period not yet paid
        ("Mme Owona Célia", "Languages", "PLEG – Grade A2", 145000m, 30000m, 15000m, true, ("", "")), // no bank details
        ("M. Biyong Hervé", "Languages", "Contract – Level 3", 95000m, 12000m, 8500m, true, ("UBA Cameroon", "10012 00077 33445566778 09")),
        ("Mme Ndzana Lucie", "Administration", "Secretary – Grade C2", 85000m, 10000m, 7200m, false, ("Afriland First Bank", "10005 00012 44556677889 33")),
        ("M. Zambo Denis", "Support staff", "Driver", 70000m, 8000m, 5600m, true, ("Ecobank", "10029 00055 66778899001 44")),
    };

    /// <summary>The school, with the bank details that feed the schedule's letter.</summary>
    private static SchoolIdentity School(string? imagesDirectory)
    {
        // imagesDirectory is passed through unchanged, null included, and each call returns a new
        // identity, so setting the bank fields below never touches another document's school.
        SchoolIdentity identity = LetterheadSamples.FullSchool(imagesDirectory);
        identity.BankDetails = "Afriland First Bank – Agence Yaoundé Centre – 10005 00012 09876543210 21";
        // The schedule's letter uses the single BankDetails string, while Bank holds the same
        // account broken into fields. Both carry the same account number, so whichever one a
        // layout binds to shows the same account.
        identity.Bank = new SchoolBankAccount
        {
            BankName = "Afriland First Bank",
            Branch = "Agence Yaoundé Centre",
            Address = "Rue des Manguiers, BP 4321, Yaoundé",
            AccountName = "COLLÈGE PRIVÉ DU MONT FLEURI",
            AccountNumber = "10005 00012 09876543210 21",
            Swift = "CCEICMCX",
        };
        return identity;
    }

    /// <summary>
    /// Sample registers, one per school, each running two pay periods over every member of staff. The net is
    /// built up from the gross and the deductions rather than invented beside them, so the arithmetic on the
    /// printed sheet is one the reader can redo.
    /// </summary>
    public static IEnumerable<PayrollRegisterDocument> Register(int count, string? imagesDirectory = null)
    {
        // A count of zero or less yields nothing. Because this is an iterator, nothing is built
        // until the caller enumerates it.
        for (int i = 0; i < count; i++)
        {
            List<PayrollPeriodGroup> periods = new();
            foreach (string period in Periods)
            {
                PayrollPeriodGroup group = new() { PeriodName = period };
                // The banking pair is discarded, because the register lists everyone, including
                // the employee with no bank details.
                foreach ((string name, string department, string grade, decimal baseSalary, decimal allowances,
                          decimal deductions, bool paid, _) in Staff)
                {
                    // The gross and net are derived rather than stored. For the first staff entry,
                    // the gross is 180000 + 85000 = 265000 and the net is 265000 − 21000 = 244000.
                    decimal gross = baseSalary + allowances;
                    // Staff not marked paid are unpaid only for the last period.
                    bool isPaid = paid || period != Periods[^1];
                    // Status repeats the isPaid test as text. A staff entry with Paid false reads
                    // "Paid" in the first period and "Not yet paid" only in the last one,
                    // Periods[^1].
                    group.Rows.Add(new PayrollRegisterLine
                    {
                        EmployeeName = name,
                        DepartmentName = department,
                        Grade = grade,
                        BaseSalary = baseSalary,
                        GrossEarnings = gross,
                        TotalDeductions = deductions,
                        NetSalary = gross - deductions,
                        IsPaid = isPaid,
                        Status = paid || period != Periods[^1] ? "Paid" : "Not yet paid",
                    });
                }
                periods.Add(group);
            }

            yield return new PayrollRegisterDocument
            {
                School = School(imagesDirectory),
                Title = "Salary register",
                Periods = periods,
            };
        }
    }

    /// <summary>
    /// Sample schedules for the school's bank, each with the two sample pay periods—every employee paid by
    /// bank transfer is listed once for each, since a schedule covering several months carries a transfer per
    /// employee per month. Their total to be paid is what <see cref="BankTransferDocument.TotalNet"/> sums to.
    /// </summary>
    public static IEnumerable<BankTransferDocument> BankTransfer(int count, string? imagesDirectory = null)
    {
        // Each pass builds its own period list, so the yielded schedules never share rows.
        for (int i = 0; i < count; i++)
        {
            List<BankTransferPeriod> periods = new();
            foreach (string period in Periods)
            {
                BankTransferPeriod group = new() { PeriodName = period };
                // Only the bank name is tested, not the account. Six of the seven entries pass, so
                // each period gets six lines.
                foreach (var staff in Staff.Where(s => s.Banking.Bank.Length > 0)) // those without a bank are left off the schedule
                {
                    // The net matches the register's gross less deductions. Summed over the six
                    // banked entries it is 803200 per period, so TransferCount is 12 and TotalNet
                    // is 1606400 across the two periods.
                    group.Rows.Add(new BankTransferLine
                    {
                        EmployeeName = staff.Name,
                        DepartmentName = staff.Department,
                        BankName = staff.Banking.Bank,
                        BankAccountNumber = staff.Banking.Account,
                        NetSalary = staff.Base + staff.Allowances - staff.Deductions,
                    });
                }
                // Periods keep the order of the Periods array, so sections print in that order.
                periods.Add(group);
            }

            // BankDetails comes from a second call to School, which builds another identity only
            // to read the same string that was set above.
            yield return new BankTransferDocument
            {
                School = School(imagesDirectory),
                Title = "Bank transfer schedule",
                BankDetails = School(imagesDirectory).BankDetails ?? string.Empty,
                Periods = periods,
                // Staff without a bank account, once per period—what exercises the line beneath the table.
                Excluded = Staff.Count(s => s.Banking.Bank.Length == 0) * Periods.Length,
                LetterDate = new DateTime(2026, 10, 28),
                Reference = "SAL/2026/OCTOBER2026",
                PeriodLabel = Periods.Length == 1 ? Periods[0] : $"{Periods.Length} pay periods",
            };
        }
    }
}
