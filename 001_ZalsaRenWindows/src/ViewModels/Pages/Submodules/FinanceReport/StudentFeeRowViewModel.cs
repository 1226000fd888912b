/*
 * Holds one student's fee position for a grouped list and derives the balance, paid percentage,
 * accent colour and initials from the constructor values. The discount counts as settled in both
 * the balance and the percentage. For example, FeeDue 100000, Paid 60000 and Discount 15000 give a
 * balance of 25000 and 75 percent. Overpayment makes the balance negative and the percentage
 * exceed 100. A zero or negative fee always shows 0 percent.
 */
using System;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport
{
    /// <summary>
    /// Display-ready wrapper around a student fee row for the Other
    /// Revenue / Student Fees grouped-list.
    /// </summary>
    public class StudentFeeRowViewModel
    {
        public int    Id           { get; }
        public long   StudentId    { get; }
        public string FullName     { get; }
        public string StudentCode  { get; }
        public string ClassName    { get; }
        /// <summary>Amount the student owes for this fee.</summary>
        public long   FeeDue       { get; }
        /// <summary>Amount paid so far.</summary>
        public long   Paid         { get; }
        /// <summary>Amount forgiven via discount.</summary>
        public long   Discount     { get; }

        /// <summary>
        /// Values are stored without checks. Paid plus discount may exceed the fee, and the derived
        /// figures follow that through.
        /// </summary>
        public StudentFeeRowViewModel(
            int id, long studentId, string fullName, string studentCode,
            string className, long feeDue, long paid, long discount)
        {
            Id          = id;
            StudentId   = studentId;
            FullName    = fullName;
            StudentCode = studentCode;
            ClassName   = className;
            FeeDue      = feeDue;
            Paid        = paid;
            Discount    = discount;
        }

        private static readonly string[] _palette = new[]
        {
            "#4CAF50", "#2196F3", "#E91E63", "#FF9800",
            "#9C27B0", "#00BCD4", "#F44336", "#607D8B"
        };

        /// <summary>
        /// The colour is keyed on the row Id, not StudentId, so one student may get different
        /// colours on different rows. For example, Id 13 gives 13 % 8 = 5, which selects "#00BCD4".
        /// </summary>
        public string AccentBrush => _palette[Math.Abs(Id) % _palette.Length];

        /// <summary>Remaining balance = due – paid – discount.</summary>
        public long Balance => FeeDue - Paid - Discount;

        /// <summary>True when something is still owed.</summary>
        public bool HasBalance => Balance > 0;

        /// <summary>Percentage paid rounded for display in the progress bar.</summary>
        public int PercentPaid => FeeDue > 0
            ? (int)Math.Round(((double)(Paid + Discount) / FeeDue) * 100)
            : 0;

        public string AvatarInitials
        {
            get
            {
                // A null, empty or whitespace name shows a question mark. Otherwise the first
                // letters of the first and last space-separated words are upper-cased, and a lone
                // word gives one letter.
                if (string.IsNullOrWhiteSpace(FullName)) return "?";
                var parts = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1) return parts[0].Substring(0, 1).ToUpperInvariant();
                return (parts[0].Substring(0, 1) + parts[^1].Substring(0, 1)).ToUpperInvariant();
            }
        }
    }
}
