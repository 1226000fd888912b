/*
 * Builds a read-only display row from one payroll entry DTO, with every value computed once in the
 * constructor. The figures are formatted with the current culture's thousands grouping and no
 * decimals. The payment state selects the label and the status colour, and the employee name
 * supplies the initials. No property raises change notifications, so an updated entry needs a new
 * row object.
 */
using System;
using ZalsaRen.Library.Models.DTOs.Payroll;
using Media = System.Windows.Media;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management
{
    /// <summary>
    /// View-model wrapper around <see cref="PayrollEntryDetailDto"/> for the employees grid.
    /// Adds colored brushes and status labels so the XAML DataTemplate stays simple.
    /// </summary>
    public sealed class PayrollEntryRowVm
    {
        /// <summary>
        /// The dto and its EmployeeName must be non-null, because the name is split below.
        /// </summary>
        public PayrollEntryRowVm(PayrollEntryDetailDto dto)
        {
            EntryId         = dto.EntryId;
            EmployeeId      = dto.EmployeeId;
            EmployeeName    = dto.EmployeeName;
            DepartmentName  = dto.DepartmentName;
            GradeId         = dto.GradeId;
            GradeName       = dto.GradeName;
            BaseSalary      = dto.BaseSalary;
            GrossEarnings   = dto.GrossEarnings;
            TotalDeductions = dto.TotalDeductions;
            NetSalary       = dto.NetSalary;
            Status          = dto.Status;
            PaymentDate     = dto.PaymentDate;
            AmountPaid      = dto.AmountPaid;
            Outstanding     = dto.Outstanding;
            PaymentState    = dto.PaymentState;
            CanApprove      = dto.CanApprove;
            CanDisapprove   = dto.CanDisapprove;

            FormattedBase = $"{BaseSalary:N0}";
            // Only the net figure carries the XAF suffix; the base figure is a bare number.
            FormattedNet  = $"{NetSalary:N0} XAF";

            // A partly paid entry shows its remaining amount, so an Outstanding of 25000 gives
            // "Partly paid — 25,000 left" under an en-US culture; any other state falls back to
            // the raw Status text.
            PaymentStateLabel = dto.PaymentState switch
            {
                "Paid"         => "Paid",
                "Partly paid"  => $"Partly paid — {dto.Outstanding:N0} left",
                _              => dto.Status,
            };

            // The accent depends only on EmployeeId.
            AccentBrush = ZalsaRen.Windows.Infrastructure.AccentBrushPalette.Resolve(
                dto.EmployeeId);

            // A count of 2 limits the split to two parts, so a three-word name takes its initials
            // from the first two words; an empty or all-space name gives no parts and shows "?".
            var parts = dto.EmployeeName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            Initials = parts.Length switch
            {
                >= 2 => $"{parts[0][0]}{parts[1][0]}",
                1    => $"{parts[0][0]}",
                _    => "?",
            };

            // The payment state is checked before the approval status, so a paid entry stays green
            // even if approved, and only unpaid entries are blue (approved) or grey.
            StatusBrush = dto.PaymentState switch
            {
                "Paid"        => MakeBrush(56, 142, 60),
                "Partly paid" => MakeBrush(245, 124, 0),
                _ => dto.Status == "Approved"
                       ? MakeBrush(25, 118, 210)
                       : MakeBrush(96, 125, 139),
            };
        }

        // Pass-through properties
        public long EntryId { get; }
        public long EmployeeId { get; }
        public string EmployeeName { get; }
        public string DepartmentName { get; }
        public long? GradeId { get; }
        public string GradeName { get; }
        public long BaseSalary { get; }
        public long GrossEarnings { get; }
        public long TotalDeductions { get; }
        public long NetSalary { get; }
        public string Status { get; }
        public DateTime? PaymentDate { get; }
        public long AmountPaid { get; }
        public long Outstanding { get; }
        public string PaymentState { get; }
        public bool CanApprove { get; }
        public bool CanDisapprove { get; }

        // View-only computed
        public string PaymentStateLabel { get; }
        public string Initials { get; }
        public string FormattedBase { get; }
        public string FormattedNet { get; }
        public Media.Brush AccentBrush { get; }
        public Media.Brush StatusBrush { get; }

        private static Media.SolidColorBrush MakeBrush(byte r, byte g, byte b)
        {
            // Each call creates a new brush.
            var brush = new Media.SolidColorBrush(Media.Color.FromRgb(r, g, b));
            // Freezing makes the brush immutable, so WPF skips change tracking and it can be used
            // from any thread.
            brush.Freeze();
            return brush;
        }
    }
}
