/*
 * Describes one subject column of the broadsheet. Header entries and each row's MarkCells are
 * matched only by position, so both lists must be built in the same subject order.
 */
namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport
{
    /// <summary>
    /// Column-header metadata for the broadsheet table — one entry per subject column,
    /// matching the cells in each <see cref="BroadsheetStudentRowViewModel"/>.
    /// </summary>
    public class BroadsheetSubjectHeaderViewModel
    {
        public long SubjectId { get; set; }
        public string SubjectCode { get; set; } = string.Empty;
        public string SubjectTitle { get; set; } = string.Empty;

        /// <summary>Display string — e.g. “×1” or “×3.5”.</summary>
        public string CoefficientText { get; set; } = "×1";
    }
}
