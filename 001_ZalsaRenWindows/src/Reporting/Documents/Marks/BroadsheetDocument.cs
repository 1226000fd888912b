using System.ComponentModel;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Marks;

/// <summary>The term broadsheet: every student with every subject's mark, in one landscape sheet.</summary>
public sealed class BroadsheetDocument : ISchoolDocument
{
    /// <summary>The school.</summary>
    public SchoolIdentity School { get; set; } = new();
    /// <summary>The sheet title.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>The academic year.</summary>
    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;
    /// <summary>The class name.</summary>
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;
    /// <summary>The class code.</summary>
    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;
    /// <summary>The term this broadsheet is about; empty when it is about one exam only.</summary>
    [DisplayName("Term")]
    public string SessionName { get; set; } = string.Empty;
    /// <summary>The exam this broadsheet is about; empty when it is about a whole term.</summary>
    [DisplayName("Exam")]
    public string ExamName { get; set; } = string.Empty;
    /// <summary>Whether this broadsheet is about a single exam.</summary>
    [DisplayName("Is one exam")]
    public bool IsExamMode => !string.IsNullOrWhiteSpace(ExamName);
    /// <summary>Whether this level weights subjects by coefficient.</summary>
    [DisplayName("Uses coefficients")]
    public bool UsesCoefficients => MarkWeightingPolicy.ForLevel(School.Level) == MarkWeighting.ByCoefficient;

    /// <summary>The broadsheet sheet.</summary>
    public List<BroadsheetDocument> Sheet => new() { this };
    /// <summary>The subjects.</summary>
    public List<BroadsheetSubject> Subjects { get; set; } = new();
    /// <summary>Every student.</summary>
    public List<BroadsheetStudent> Students { get; set; } = new();
    /// <summary>The top students.</summary>
    [DisplayName("Top students")]
    public List<BroadsheetStudent> Top { get; set; } = new();
    /// <summary>The weakest students.</summary>
    [DisplayName("Bottom students")]
    public List<BroadsheetStudent> Bottom { get; set; } = new();
    /// <summary>The number of students listed.</summary>
    [DisplayName("Number of students")]
    public int StudentCount => Students.Count;
    /// <summary>The number of students ranked.</summary>
    [DisplayName("Number ranked")]
    public int RankedCount => Students.Count(s => s.IsRanked);
    /// <summary>The number of students not ranked.</summary>
    [DisplayName("Number not ranked")]
    public int UnrankedCount => StudentCount - RankedCount;
    /// <summary>Whether anyone is ranked at all, so whether the class figures mean anything.</summary>
    [DisplayName("Has class figures")]
    public bool HasClassFigures => RankedCount > 0;
    /// <summary>The class average mark.</summary>
    [DisplayName("Class average")]
    public double ClassAverage { get; set; }
    /// <summary>The class pass rate.</summary>
    [DisplayName("Class pass rate")]
    public double ClassPassRate { get; set; }
    /// <summary>The number of students with the average.</summary>
    [DisplayName("Students with the average")]
    public int PassedCount { get; set; }
    /// <summary>Whether any subject has a pass rate.</summary>
    [DisplayName("Has subject pass rates")]
    public bool HasSubjectRates => Subjects.Any(s => s.HasPassRate);
    /// <summary>The subject with the best pass rate.</summary>
    [DisplayName("Best subject")]
    public string BestSubject { get; set; } = string.Empty;
    /// <summary>Who teaches the best subject, to the class.</summary>
    [DisplayName("Best subject teachers")]
    public string BestSubjectTeachers { get; set; } = string.Empty;
    /// <summary>The pass rate of the best subject.</summary>
    [DisplayName("Best subject pass rate")]
    public double BestSubjectPassRate { get; set; }
    /// <summary>The subject with the weakest pass rate.</summary>
    [DisplayName("Weakest subject")]
    public string WeakestSubject { get; set; } = string.Empty;
    /// <summary>Who teaches the weakest subject, to the class.</summary>
    [DisplayName("Weakest subject teachers")]
    public string WeakestSubjectTeachers { get; set; } = string.Empty;
    /// <summary>The pass rate of the weakest subject.</summary>
    [DisplayName("Weakest subject pass rate")]
    public double WeakestSubjectPassRate { get; set; }
}

/// <summary>One subject in the broadsheet.</summary>
public sealed class BroadsheetSubject
{
    /// <summary>The subject code.</summary>
    public string Code { get; set; } = string.Empty;
    /// <summary>The subject title.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>The subject group.</summary>
    public string Group { get; set; } = string.Empty;
    /// <summary>What the mark is out of, 20 by default.</summary>
    [DisplayName("Out of")]
    public double OutOf { get; set; } = 20;
    /// <summary>The subject coefficient.</summary>
    public int Coefficient { get; set; }
    /// <summary>Who teaches the subject, to the class.</summary>
    public string Teachers { get; set; } = string.Empty;
    /// <summary>The number of students who have a mark in this subject at all.</summary>
    [DisplayName("Students with a mark")]
    public int WithMark { get; set; }
    /// <summary>The number of students passing this subject.</summary>
    [DisplayName("Students passing")]
    public int Passed { get; set; }
    /// <summary>Whether anyone has a mark in this subject, so whether a pass rate means anything.</summary>
    [DisplayName("Has a pass rate")]
    public bool HasPassRate => WithMark > 0;
    /// <summary>The pass rate, a percentage 0 to 100, or 0 when nobody has a mark in this subject.</summary>
    [DisplayName("Pass rate")]
    public double PassRate => WithMark <= 0 ? 0 : Math.Round(Passed * 100.0 / WithMark, 1);
    /// <summary>Whether the pass rate is below half.</summary>
    [DisplayName("Is below half")]
    public bool IsLow => HasPassRate && PassRate < 50;
}

/// <summary>One student's marks, in the order of <see cref="BroadsheetDocument.Subjects"/>.</summary>
public sealed class BroadsheetStudent
{
    /// <summary>The student's full name.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>The student's matricule.</summary>
    [DisplayName("Matricule")]
    public string Code { get; set; } = string.Empty;
    /// <summary>The student's marks, aligned with <see cref="BroadsheetDocument.Subjects"/>.</summary>
    public List<BroadsheetMark> Marks { get; set; } = new();
    /// <summary>The student's position in the class; 0 when the student could not be ranked.</summary>
    public int Position { get; set; }
    /// <summary>Whether the student is ranked.</summary>
    [DisplayName("Is ranked")]
    public bool IsRanked => Position > 0;
    /// <summary>The student's average mark, if any.</summary>
    public double? Average { get; set; }
    /// <summary>Whether the student has an average at all.</summary>
    [DisplayName("Has an average")]
    public bool HasAverage => Average.HasValue;
    /// <summary>Whether the average is below 10.</summary>
    [DisplayName("Is below average")]
    public bool IsFailing => Average.HasValue && Average.Value < 10;
    /// <summary>The number of papers the student wrote.</summary>
    [DisplayName("Papers written")]
    public int Written { get; set; }
    /// <summary>The number of those papers that are a pass.</summary>
    [DisplayName("Papers passed")]
    public int Passed { get; set; }
    /// <summary>Passed as a percentage of what was written, or nothing when no paper was.</summary>
    [DisplayName("Pass percentage")]
    public double? PassPercentage => Written > 0 ? Math.Round(Passed * 100.0 / Written, 1) : null;
}

/// <summary>One cell of the broadsheet: a mark, or nothing.</summary>
public sealed class BroadsheetMark
{
    /// <summary>The mark, or null when the student has none in this subject.</summary>
    public double? Value { get; set; }
    /// <summary>Whether the mark is a fail.</summary>
    [DisplayName("Is failing")]
    public bool IsFailing { get; set; }
    /// <summary>Whether there is a mark at all.</summary>
    [DisplayName("Has a mark")]
    public bool HasMark => Value.HasValue;
}

/// <summary>How complete the marks are, per class and subject.</summary>
public sealed class MarkCompletionDocument : ISchoolDocument
{
    /// <summary>The school.</summary>
    public SchoolIdentity School { get; set; } = new();
    /// <summary>The sheet title.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>The sequence this was computed for.</summary>
    [DisplayName("Sequence")]
    public string SessionName { get; set; } = string.Empty;
    /// <summary>The classes.</summary>
    public List<MarkCompletionClassGroup> Classes { get; set; } = new();
    /// <summary>The number of classes.</summary>
    [DisplayName("Number of classes")]
    public int ClassCount => Classes.Count;
    /// <summary>The number of subject entries across all of them.</summary>
    [DisplayName("Number of subject entries")]
    public int LineCount => Classes.Sum(c => c.Count);
    /// <summary>Every mark that should have been entered, summed.</summary>
    [DisplayName("Marks expected")]
    public int Expected => Classes.Sum(c => c.Expected);
    /// <summary>Every mark actually entered, summed.</summary>
    [DisplayName("Marks entered")]
    public int Entered => Classes.Sum(c => c.Entered);
    /// <summary>What is still missing, summed.</summary>
    [DisplayName("Marks missing")]
    public int Missing => Classes.Sum(c => c.Missing);
    /// <summary>What has been approved, summed.</summary>
    [DisplayName("Marks approved")]
    public int Approved => Classes.Sum(c => c.Approved);
    /// <summary>The number of subject entries nothing has been entered into yet.</summary>
    [DisplayName("Not started")]
    public int NotStarted => Classes.Sum(c => c.NotStarted);
    /// <summary>The number of subject entries not yet complete.</summary>
    [DisplayName("Still outstanding")]
    public int Outstanding => Classes.Sum(c => c.Outstanding);
    /// <summary>Entered over expected, 0 to 1.</summary>
    [DisplayName("Completion")]
    public double CompletionRate => Expected <= 0 ? 0 : (double)Entered / Expected;
}

/// <summary>One class's marks.</summary>
public sealed class MarkCompletionClassGroup
{
    /// <summary>The class name.</summary>
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;
    /// <summary>The class code.</summary>
    [DisplayName("Class code")]
    public string ClassCode { get; set; } = string.Empty;
    /// <summary>The subject entries, one row each.</summary>
    public List<MarkCompletionLine> Rows { get; set; } = new();
    /// <summary>The number of subject entries in the class.</summary>
    [DisplayName("Number of subject entries")]
    public int Count => Rows.Count;
    /// <summary>Every mark that should have been entered for the class.</summary>
    [DisplayName("Marks expected")]
    public int Expected => Rows.Sum(r => r.Expected);
    /// <summary>Every mark actually entered for the class.</summary>
    [DisplayName("Marks entered")]
    public int Entered => Rows.Sum(r => r.Entered);
    /// <summary>What the class is still missing.</summary>
    [DisplayName("Marks missing")]
    public int Missing => Rows.Sum(r => r.Missing);
    /// <summary>What the class has had approved.</summary>
    [DisplayName("Marks approved")]
    public int Approved => Rows.Sum(r => r.Approved);
    /// <summary>The subjects nothing has been entered into yet.</summary>
    [DisplayName("Not started")]
    public int NotStarted => Rows.Count(r => r.IsUntouched);
    /// <summary>The subjects not yet complete.</summary>
    [DisplayName("Still outstanding")]
    public int Outstanding => Rows.Count(r => !r.IsComplete);
    /// <summary>Entered over expected, 0 to 1.</summary>
    [DisplayName("Completion")]
    public double CompletionRate => Expected <= 0 ? 0 : (double)Entered / Expected;
}

/// <summary>One subject's completion within a class.</summary>
public sealed class MarkCompletionLine
{
    /// <summary>The subject.</summary>
    [DisplayName("Subject")]
    public string SubjectTitle { get; set; } = string.Empty;
    /// <summary>The teachers, already joined.</summary>
    [DisplayName("Teacher")]
    public string TeacherNames { get; set; } = string.Empty;
    /// <summary>The assessment, if one was set.</summary>
    [DisplayName("Assessment")]
    public string ExamName { get; set; } = string.Empty;
    /// <summary>The number of marks that should have been entered.</summary>
    [DisplayName("Expected")]
    public int Expected { get; set; }
    /// <summary>The number entered.</summary>
    [DisplayName("Entered")]
    public int Entered { get; set; }
    /// <summary>The number approved.</summary>
    [DisplayName("Approved")]
    public int Approved { get; set; }
    /// <summary>The number still missing.</summary>
    [DisplayName("Missing")]
    public int Missing => Math.Max(0, Expected - Entered);
    /// <summary>Entered but not yet approved.</summary>
    [DisplayName("Awaiting approval")]
    public int AwaitingApproval => Math.Max(0, Entered - Approved);
    /// <summary>Entered over expected, 0 to 1.</summary>
    [DisplayName("Completion")]
    public double CompletionRate => Expected <= 0 ? 0 : (double)Entered / Expected;
    /// <summary>Whether every expected mark is in.</summary>
    [DisplayName("Is complete")]
    public bool IsComplete => Expected > 0 && Entered >= Expected;
    /// <summary>Whether nothing at all has been entered.</summary>
    [DisplayName("Not started")]
    public bool IsUntouched => Entered == 0;
    /// <summary>Whether every mark is in but at least one is not yet approved.</summary>
    [DisplayName("Is waiting for approval")]
    public bool IsAwaitingApproval => IsComplete && AwaitingApproval > 0;
}

/// <summary>Every teacher's progress in entering marks.</summary>
public sealed class TeacherProgressDocument : ISchoolDocument
{
    /// <summary>The school.</summary>
    public SchoolIdentity School { get; set; } = new();
    /// <summary>The sheet title.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>The sequence this was computed for.</summary>
    [DisplayName("Sequence")]
    public string SessionName { get; set; } = string.Empty;
    /// <summary>The teachers.</summary>
    public List<TeacherProgressLine> Teachers { get; set; } = new();
    /// <summary>The sheet.</summary>
    public List<TeacherProgressDocument> Sheet => new() { this };
    /// <summary>The number of teachers listed.</summary>
    [DisplayName("Number of teachers")]
    public int TeacherCount => Teachers.Count;
    /// <summary>The number of teachers behind in marks.</summary>
    [DisplayName("Teachers behind")]
    public int Behind => Teachers.Count(t => t.IsBehind);
    /// <summary>Every mark these teachers are supposed to be entering, summed.</summary>
    [DisplayName("Marks expected")]
    public int Expected => Teachers.Sum(t => t.Expected);
    /// <summary>Every mark they have actually entered, summed.</summary>
    [DisplayName("Marks entered")]
    public int Entered => Teachers.Sum(t => t.Entered);
    /// <summary>Entered over expected, 0 to 1.</summary>
    [DisplayName("Completion")]
    public double CompletionRate => Expected <= 0 ? 0 : (double)Entered / Expected;
}

/// <summary>One teacher's progress.</summary>
public sealed class TeacherProgressLine
{
    /// <summary>The teacher's name.</summary>
    [DisplayName("Teacher")]
    public string TeacherName { get; set; } = string.Empty;
    /// <summary>The number of subject entries they cover.</summary>
    [DisplayName("Subjects")]
    public int Groups { get; set; }
    /// <summary>The number of those that are complete.</summary>
    [DisplayName("Done")]
    public int Done { get; set; }
    /// <summary>The number still to finish.</summary>
    [DisplayName("Outstanding")]
    public int Outstanding => Math.Max(0, Groups - Done);
    /// <summary>The number of marks they should be entering.</summary>
    [DisplayName("Marks expected")]
    public int Expected { get; set; }
    /// <summary>The number they have entered.</summary>
    [DisplayName("Marks entered")]
    public int Entered { get; set; }
    /// <summary>Entered over expected, 0 to 1; 1 when nothing at all is expected.</summary>
    [DisplayName("Completion")]
    public double CompletionRate => Expected <= 0 ? 1 : (double)Entered / Expected;
    /// <summary>Whether any of their expected marks are still missing.</summary>
    [DisplayName("Is behind")]
    public bool IsBehind => CompletionRate < 1;
    /// <summary>Whether nothing at all has been entered while marks are expected.</summary>
    [DisplayName("Not started")]
    public bool HasNotStarted => Entered == 0 && Expected > 0;
}

/// <summary>Marks that are impossible or suspicious, each line saying which finding it tripped.</summary>
public sealed class SuspiciousMarksDocument : ISchoolDocument
{
    /// <summary>The school.</summary>
    public SchoolIdentity School { get; set; } = new();
    /// <summary>The sheet title.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>The sequence this was computed for.</summary>
    [DisplayName("Sequence")]
    public string SessionName { get; set; } = string.Empty;
    /// <summary>The findings.</summary>
    public List<SuspiciousMarkLine> Findings { get; set; } = new();
    /// <summary>The sheet.</summary>
    public List<SuspiciousMarksDocument> Sheet => new() { this };
    /// <summary>The number of findings.</summary>
    [DisplayName("Number of findings")]
    public int FindingCount => Findings.Count;
    /// <summary>The number of marks affected, summed over every finding.</summary>
    [DisplayName("Marks affected")]
    public int Affected => Findings.Sum(f => f.Affected);
    /// <summary>The number of distinct classes involved.</summary>
    [DisplayName("Classes involved")]
    public int ClassCount => Findings.Select(f => f.ClassName).Distinct(StringComparer.CurrentCultureIgnoreCase).Count();
}

/// <summary>One mark, or one sheet's worth, that tripped a finding.</summary>
public sealed class SuspiciousMarkLine
{
    /// <summary>The class the mark is for.</summary>
    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;
    /// <summary>The subject.</summary>
    [DisplayName("Subject")]
    public string SubjectTitle { get; set; } = string.Empty;
    /// <summary>The assessment the mark is for.</summary>
    [DisplayName("Assessment")]
    public string ExamName { get; set; } = string.Empty;
    /// <summary>The teachers teaching the sheet, already joined.</summary>
    [DisplayName("Teacher")]
    public string TeacherNames { get; set; } = string.Empty;
    /// <summary>The finding's own name.</summary>
    public string Finding { get; set; } = string.Empty;
    /// <summary>The number of marks that tripped this finding.</summary>
    [DisplayName("Marks affected")]
    public int Affected { get; set; }
    /// <summary>The offending mark.</summary>
    public double Value { get; set; }
    /// <summary>The assessment's total, which <see cref="Value"/> is measured against.</summary>
    [DisplayName("Out of")]
    public double ExamTotal { get; set; }
    /// <summary>Whether this is the finding that a mark exceeds the assessment's own total.</summary>
    [DisplayName("Mark out of range")]
    public bool IsAboveTotal => Finding == "AboveTotal";
    /// <summary>Whether this is the finding that every mark on the sheet is identical.</summary>
    [DisplayName("Every mark identical")]
    public bool IsAllIdentical => Finding == "AllIdentical";
    /// <summary>Whether this is the finding that every mark on the sheet is zero.</summary>
    [DisplayName("Every mark zero")]
    public bool IsAllZero => Finding == "AllZero";
}
