/*
 * Holds plain display data for one broadsheet row and its mark cells. The values are preformatted
 * strings set by whatever builds the sheet. These classes raise no change notifications, so a row
 * must be fully filled before it is bound.
 */
using System.Collections.Generic;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport
{
    /// <summary>
    /// A single row in the broadsheet — one student/subject grade per column plus rolled-up totals.
    /// <see cref="IsFooterRow"/> distinguishes the bottom row that aggregates the entire class
    /// per column (subject) instead of holding a student.
    /// </summary>
    public class BroadsheetStudentRowViewModel
    {
        public long StudentId { get; set; }

        public int Position { get; set; }

        public bool IsFooterRow { get; set; }

        public string PositionText { get; set; } = string.Empty;
        public string Initials { get; set; } = string.Empty;
        /// <summary>
        /// Holds a hex colour string that is used as given.
        /// </summary>
        public string AccentBrush { get; set; } = "#2196F3";
        public string FullName { get; set; } = string.Empty;
        public string StudentCode { get; set; } = string.Empty;
        public string ClassCode { get; set; } = string.Empty;
        /// <summary>
        /// The text fields start with placeholder values, so a row that is never filled still shows
        /// "—" or "0" instead of blanks.
        /// </summary>
        public string AverageText { get; set; } = "—";
        public string PapersWrittenText { get; set; } = "0";
        public string PapersPassedText { get; set; } = "0";
        public string PassPercentageText { get; set; } = "—";

        /// <summary>Mark cells in the same order as <see cref="BroadsheetSubjectHeaderViewModel"/>.</summary>
        public List<BroadsheetMarkCellViewModel> MarkCells { get; set; } = new();
        /// <summary>
        /// AverageValue is the numeric counterpart of AverageText. IsFailingAverage is stored
        /// alongside it and is not computed from either.
        /// </summary>
        public double AverageValue { get; set; }
        public bool IsFailingAverage { get; set; }
    }

    /// <summary>
    /// One entry of MarkCells. The cell's position in that list ties it to its subject column.
    /// </summary>
    public class BroadsheetMarkCellViewModel
    {
        /// <summary>Display text — mark for students, the class mark for footer cells, or “—” when missing.</summary>
        public string MarkText { get; set; } = "—";
        public bool HasMark { get; set; }

        public bool IsFailingMark { get; set; }
        public bool IsFooterCell { get; set; }
    }
}
