/*
 * Wraps one payroll entry DTO as a read-only list item. The constructor copies every field once
 * and turns a blank department or grade into a dash. The computed properties then derive the chip
 * text, chip colour, bank text, avatar colour and initials from those copies on every read.
 * Payment state is compared against the exact strings "Paid" and "Partly paid", so any other value
 * falls through to the approval status.
 */
using System;
using ZalsaRen.Library.Models.DTOs.Payroll;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport
{
    /// <summary>
    /// Display-ready wrapper around <see cref="PayrollPersonnelRowDto"/> for the
    /// Personnel Payroll masterDetailLayout list item template.
    /// </summary>
    public class PersonnelPayrollRowViewModel
    {
        private const string Dash = "—";

        /// <summary>
        /// The dto must not be null. All of its fields are copied unchanged except department and
        /// grade.
        /// </summary>
        public PersonnelPayrollRowViewModel(PayrollPersonnelRowDto dto)
        {
            EntryId       = dto.EntryId;
            EmployeeId    = dto.EmployeeId;
            EmployeeName  = dto.EmployeeName;
            DepartmentName = string.IsNullOrWhiteSpace(dto.DepartmentName) ? Dash : dto.DepartmentName;
            GradeName      = string.IsNullOrWhiteSpace(dto.GradeName)       ? Dash : dto.GradeName;
            BaseSalary     = dto.BaseSalary;
            GrossEarnings  = dto.GrossEarnings;
            TotalDeductions = dto.TotalDeductions;
            NetSalary      = dto.NetSalary;
            Status         = dto.Status;
            AmountPaid     = dto.AmountPaid;
            Outstanding    = dto.Outstanding;
            PaymentState   = dto.PaymentState;
            PaymentDate    = dto.PaymentDate;
            PaymentReference = dto.PaymentReference;
            PeriodId       = dto.PeriodId;
            PeriodName     = dto.PeriodName;
            PeriodYear     = dto.PeriodYear;
            PeriodMonth    = dto.PeriodMonth;
            BankName           = dto.BankName;
            BankAccountNumber  = dto.BankAccountNumber;
        }

        // ── Simple pass-throughs ──────────────────────────────────────────────

        public long   EntryId       { get; }
        public long   EmployeeId    { get; }
        public string EmployeeName  { get; }
        public string DepartmentName { get; }
        public string GradeName     { get; }
        public long   BaseSalary    { get; }
        public long   GrossEarnings { get; }
        public long   TotalDeductions { get; }
        public long   NetSalary     { get; }
        public string Status        { get; }
        public long   AmountPaid    { get; }
        public long   Outstanding   { get; }
        public string PaymentState  { get; }
        public DateTime? PaymentDate { get; }
        public string PaymentReference { get; }
        public long   PeriodId      { get; }
        public string PeriodName    { get; }
        public int    PeriodYear    { get; }
        public int    PeriodMonth   { get; }
        public string BankName      { get; }
        public string BankAccountNumber { get; }

        // ── Computed ─────────────────────────────────────────────────────────

        public bool IsPaid          => PaymentState == "Paid";
        public bool IsPartlyPaid    => PaymentState == "Partly paid";
        public bool HasBankAccount  => !string.IsNullOrWhiteSpace(BankAccountNumber);

        /// <summary>
        /// Human-readable status string for the chips / trailing text.
        /// Shows "Partly paid — N left" for Partly paid entries.
        /// </summary>
        public string StatusDisplay
        {
            get
            {
                // For example, a "Partly paid" entry with Outstanding 45000 reads "Partly paid —
                // 45,000 left" under en-US. Any unrecognised payment state shows the raw Status
                // instead.
                switch (PaymentState)
                {
                    case "Paid":
                        return "Paid";
                    case "Partly paid":
                        return $"Partly paid — {Outstanding:N0} left";
                    default:
                        return Status;
                }
            }
        }

        /// <summary>
        /// Bank display: "BankName · AccountNumber" or just account number if name is absent.
        /// </summary>
        public string BankDisplay
        {
            get
            {
                // Without an account number only a dash is shown, even when a bank name is
                // present.
                if (!HasBankAccount) return Dash;
                return string.IsNullOrWhiteSpace(BankName)
                    ? BankAccountNumber
                    : $"{BankName} · {BankAccountNumber}";
            }
        }

        /// <summary>
        /// Hex colour brush for the status chip background.
        /// Green = Paid, Orange = Partly paid, Blue = Approved, Grey = other.
        /// </summary>
        public string StatusBrush
        {
            get
            {
                switch (PaymentState)
                {
                    case "Paid":        return "#388E3C"; // Green 700
                    case "Partly paid": return "#F57C00"; // Orange 700
                    default:
                        // Approval is only checked when no payment is recorded. A "Paid" entry is
                        // green whatever Status says.
                        return Status == "Approved" ? "#1976D2" : "#607D8B"; // Blue 700 / Blue-grey 500
                }
            }
        }

        private static readonly string[] _palette = new[]
        {
            "#4CAF50", "#2196F3", "#E91E63", "#FF9800",
            "#9C27B0", "#00BCD4", "#F44336", "#607D8B"
        };

        /// <summary>
        /// Math.Abs keeps negative ids inside the palette, and the same id always gets the same
        /// colour. For example, EmployeeId 10 gives 10 % 8 = 2, which selects "#E91E63".
        /// </summary>
        public string AccentBrush => _palette[(int)(Math.Abs(EmployeeId) % _palette.Length)];

        public string AvatarInitials
        {
            get
            {
                // This guard also ensures the split below yields at least one word, so indexing
                // the parts is valid.
                if (string.IsNullOrWhiteSpace(EmployeeName)) return "?";
                // Removing empty entries ignores repeated spaces. Middle words are skipped, so
                // "alpha  beta gamma" gives "AG" and a single word gives one letter.
                var parts = EmployeeName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1) return parts[0].Substring(0, 1).ToUpperInvariant();
                return (parts[0].Substring(0, 1) + parts[parts.Length - 1].Substring(0, 1)).ToUpperInvariant();
            }
        }
    }
}
