/*
 * Models the class-by-fee payment matrix. Each class lists its fees in order, and each student
 * line carries one paid cell per fee in that same order, so a cell is matched to its fee only by
 * position. The per-student figures and each fee's TotalPaid are stored values filled by whoever
 * builds the document, while class and document totals are summed from the student lines on every
 * read. A caller that changes a cell must therefore refresh the line's Paid and Balance and the
 * fee's TotalPaid itself.
 */
using System.ComponentModel;
using System.Linq;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Finance;

/// <summary>
/// What each student has paid against each fee of their class, class by class.
/// </summary>
public sealed class FeeSummaryDocument : ISchoolDocument
{
    public SchoolIdentity School { get; set; } = new();

    public string Title { get; set; } = string.Empty;

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    public List<FeeSummaryClass> Classes { get; set; } = [];

    [DisplayName("Number of students")]
    public int StudentCount => Classes.Sum(c => c.Count);

    [DisplayName("Total due")]
    public decimal TotalDue => Classes.Sum(c => c.TotalDue);

    [DisplayName("Total paid")]
    public decimal TotalPaid => Classes.Sum(c => c.TotalPaid);

    [DisplayName("Total outstanding")]
    public decimal TotalBalance => Classes.Sum(c => c.TotalBalance);
}

public sealed class FeeSummaryClass
{
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;

    public List<FeeSummaryFee> Fees { get; set; } = [];

    public List<FeeSummaryLine> Students { get; set; } = [];

    [DisplayName("Number of students")]
    public int Count => Students.Count;

    [DisplayName("Total due")]
    public decimal TotalDue => Students.Sum(s => s.FeeDue);

    [DisplayName("Total paid")]
    public decimal TotalPaid => Students.Sum(s => s.Paid);

    [DisplayName("Total outstanding")]
    public decimal TotalBalance => Students.Sum(s => s.Balance);
}

public sealed class FeeSummaryFee
{
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    /// <summary>
    /// Stored, not derived from the cells, so it changes only when set.
    /// </summary>
    [DisplayName("Paid by the class")]
    public decimal TotalPaid { get; set; }
}

public sealed class FeeSummaryLine
{
    [DisplayName("Registration no.")]
    public string StudentCode { get; set; } = string.Empty;

    [DisplayName("Full name")]
    public string FullName { get; set; } = string.Empty;

    /// <summary>One cell per fee of the class, in the class's fee order.</summary>
    public List<FeeSummaryCell> Cells { get; set; } = [];

    [DisplayName("Fees due")]
    public decimal FeeDue { get; set; }

    public decimal Paid { get; set; }

    [DisplayName("Outstanding")]
    public decimal Balance { get; set; }
}

public sealed class FeeSummaryCell
{
    public decimal Paid { get; set; }
}
