/*
 * Models one student's report card for a single term or for the year, and an empty SessionName
 * marks the annual card. The caller fills the stored figures: lines, totals, average, rank, terms,
 * remark scale, promotion and fees. The read-only properties only derive flags and printable text
 * from those figures. Per-term figures are looked up in Terms by an Order of 1 to 3, and a term's
 * remark comes from placing its average among the RemarkScale bands, so both lists must be filled
 * before those properties are read.
 */
using System.ComponentModel;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Lists;

namespace ZalsaRen.Windows.Reporting.Documents.Marks;

/// <summary>
/// The report card: one student's marks, line by line, the totals, the place in the class, the
/// remark, and the promotion decision when the year has one.
/// </summary>
public sealed class ReportCardDocument : ISchoolDocument
{
    /// <summary>The school the record belongs to.</summary>
    public SchoolIdentity School { get; set; } = new();

    [DisplayName("Academic year")]
    public string AcademicYear { get; set; } = string.Empty;

    /// <summary>The term the record is for; empty when it is the annual record.</summary>
    [DisplayName("Term")]
    public string SessionName { get; set; } = string.Empty;

    [DisplayName("Student")]
    public string StudentName { get; set; } = string.Empty;

    [DisplayName("Matricule (school)")]
    public string StudentCode { get; set; } = string.Empty;

    [DisplayName("Matricule (government)")]
    public string GovUniqueIdentifier { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;

    [DisplayName("Date of birth")]
    public string DateOfBirth { get; set; } = string.Empty;

    [DisplayName("Place of birth")]
    public string PlaceOfBirth { get; set; } = string.Empty;

    [DisplayName("Class")]
    public string ClassName { get; set; } = string.Empty;

    [DisplayName("Option")]
    public string OptionName { get; set; } = string.Empty;

    /// <summary>
    /// A term name made only of whitespace also makes the card annual.
    /// </summary>
    [DisplayName("Is the annual report card")]
    public bool IsAnnual { get => string.IsNullOrWhiteSpace(SessionName); }

    /// <summary>The matricule the record prints: the government one when the form carries it, the school's otherwise.</summary>
    [DisplayName("Matricule")]
    public string PrintedMatricule
    {
        // Only the government identifier is trimmed; when it is blank or whitespace the school
        // code is printed as stored.
        get => string.IsNullOrWhiteSpace(GovUniqueIdentifier) ? StudentCode : GovUniqueIdentifier.Trim();
    }

    [DisplayName("Has a government matricule")]
    public bool HasGovernmentMatricule { get => !string.IsNullOrWhiteSpace(GovUniqueIdentifier); }

    [DisplayName("Is a boy")]
    public bool IsMale { get => GenderCount.IsMale(Gender); }

    [DisplayName("Is a girl")]
    public bool IsFemale { get => GenderCount.IsFemale(Gender); }

    /// <summary>The student's photograph, or null when none is held.</summary>
    public ReportImage? Photo { get; set; }

    [DisplayName("Has a photo")]
    public bool HasPhoto { get => Photo is not null; }
    /// <summary>
    /// Each read returns a new one-item list holding this card, so it can be bound where a
    /// collection of records is expected.
    /// </summary>
    public List<ReportCardDocument> Sheet { get => [this]; }

    /// <summary>The text to print as a QR code.</summary>
    [DisplayName("QR code content")]
    public string QrContent { get; set; } = string.Empty;

    /// <summary>The exam types the marks are grouped under.</summary>
    public List<ReportCardExam> Exams { get; set; } = [];

    /// <summary>The form's body, in order: category headings, subject rows and sub-averages.</summary>
    public List<ReportCardLine> Lines { get; set; } = [];

    [DisplayName("Total coefficient")]
    public int GrandTotalCoef { get; set; }

    [DisplayName("Total marks")]
    public double GrandTotalMarks { get; set; }

    [DisplayName("Subjects marked")]
    public int SubjectsMarked { get; set; }

    /// <summary>
    /// Each unit of coefficient stands for one mark out of 20, so a total coefficient of 30 gives
    /// 600.
    /// </summary>
    [DisplayName("Total out of")]
    public double TotalOutOf { get => GrandTotalCoef * 20; }

    /// <summary>The student's average, out of the 20; null when no subject carries a mark.</summary>
    [DisplayName("Average")]
    public double? Average { get; set; }

    [DisplayName("Has an average")]
    public bool HasAverage { get => Average.HasValue; }

    /// <summary>
    /// Reads false when Average is null, so a card with no marks is never flagged as failing;
    /// exactly 10 is not failing.
    /// </summary>
    [DisplayName("Is below average")]
    public bool IsFailing { get => Average is < 10; }

    /// <summary>The remark the student's overall result earns.</summary>
    [DisplayName("Grade")]
    public string OverallRemark { get; set; } = string.Empty;

    [DisplayName("Grade code")]
    public string OverallRemarkCode { get; set; } = string.Empty;

    /// <summary>The class's decision-aid table: the bands and the remark each one earns.</summary>
    [DisplayName("Remark scale")]
    public List<ReportCardRemarkBand> RemarkScale { get; set; } = [];

    [DisplayName("Has a remark scale")]
    public bool HasRemarkScale { get => RemarkScale.Count > 0; }

    /// <summary>The scale as one line per band, for the form's own decision-aid table.</summary>
    [DisplayName("Remark scale text")]
    public string RemarkScaleText { get => string.Join("\n", RemarkScale.Select(b => b.Line)); }

    /// <summary>The scale on one line, for a form that has no room for the whole table.</summary>
    [DisplayName("Remark scale on one line")]
    public string RemarkScaleLine
    {
        // Each band prints its code when it has one and its text otherwise. For example, a band
        // 0–9.99 with code "NA" and a band 10–20 with no code but text "Pass" give "0–9.99 NA   ·
        // 10–20 Pass".
        get => string.Join("   ·   ", RemarkScale.Select(b =>
            string.IsNullOrWhiteSpace(b.Code) ? b.Range + " " + b.Text : b.Range + " " + b.Code));
    }
    /// <summary>
    /// Zero means the student is not ranked, and HasPosition reads that.
    /// </summary>
    public int Position { get; set; }

    [DisplayName("Is ranked")]
    public bool HasPosition { get => Position > 0; }

    [DisplayName("Out of")]
    public int OutOf { get; set; }

    [DisplayName("Class average")]
    public double ClassAverage { get; set; }

    /// <summary>
    /// Each term figure comes from the first entry in Terms with that Order. When no entry has that
    /// Order, the average is null, the position and ranked count are 0 and the name is empty.
    /// </summary>
    [DisplayName("First term average")]
    public double? Term1Average { get => Terms.FirstOrDefault(t => t.Order == 1)?.Average; }

    [DisplayName("Second term average")]
    public double? Term2Average { get => Terms.FirstOrDefault(t => t.Order == 2)?.Average; }

    [DisplayName("Third term average")]
    public double? Term3Average { get => Terms.FirstOrDefault(t => t.Order == 3)?.Average; }

    /// <summary>The name the school gave a term, empty when it has none.</summary>
    [DisplayName("Annual average")]
    public string Term1Name { get => NameOfTerm(1); }
    public string Term2Name { get => NameOfTerm(2); }
    public string Term3Name { get => NameOfTerm(3); }
    /// <summary>
    /// True whenever an entry with that Order exists, even when its average is 0, so a form can
    /// show a term with a zero result.
    /// </summary>
    public bool HasTerm1 { get => Terms.Any(t => t.Order == 1); }
    public bool HasTerm2 { get => Terms.Any(t => t.Order == 2); }
    public bool HasTerm3 { get => Terms.Any(t => t.Order == 3); }

    /// <summary>The student's place in the class, for each term the form carries.</summary>
    public int Term1Position { get => PositionInTerm(1); }
    public int Term2Position { get => PositionInTerm(2); }
    public int Term3Position { get => PositionInTerm(3); }

    /// <summary>How many were ranked in the class's term, for each term the form carries.</summary>
    public int Term1OutOf { get => RankedInTerm(1); }
    public int Term2OutOf { get => RankedInTerm(2); }
    public int Term3OutOf { get => RankedInTerm(3); }

    /// <summary>The remark the student's term average earns on the class's scale.</summary>
    public string Term1Remark { get => RemarkForTerm(1); }
    public string Term2Remark { get => RemarkForTerm(2); }
    public string Term3Remark { get => RemarkForTerm(3); }
    private string NameOfTerm(int order)
        => Terms.FirstOrDefault(t => t.Order == order)?.Name ?? string.Empty;

    private int RankedInTerm(int order)
        => Terms.FirstOrDefault(t => t.Order == order)?.OutOf ?? 0;

    private int PositionInTerm(int order)
        => Terms.FirstOrDefault(t => t.Order == order)?.Position ?? 0;

    /// <summary>The grade the class holds the student's term average to, against its own scale.</summary>
    private string RemarkForTerm(int order)
    {
        // When the term is absent the remark is empty and the scale is never consulted.
        ReportCardTerm? term = Terms.FirstOrDefault(t => t.Order == order);
        if (term is null)
            return string.Empty;

        // Both band ends are inclusive and bands are tried in list order, so an average on a
        // shared edge, such as 10 in 0–10 and 10–12, takes the earlier band. An average that falls
        // in a gap between bands, or a scale that is empty, gives an empty remark.
        return RemarkScale.FirstOrDefault(b => term.Average >= b.From && term.Average <= b.To)?.Text ?? string.Empty;
    }

    /// <summary>The terms the school has kept, in order.</summary>
    public List<ReportCardTerm> Terms { get; set; } = [];

    /// <summary>The student's average across the year's terms, out of the 20; the annual report card only.</summary>
    public double? AnnualAverage { get; set; }

    /// <summary>The student's place in the class over the year; null when nobody is ranked.</summary>
    [DisplayName("Annual position")]
    public int? AnnualPosition { get; set; }

    /// <summary>
    /// Depends only on AnnualAverage, not on IsAnnual, so a term card carries an annual result only
    /// when one is set.
    /// </summary>
    [DisplayName("Has an annual result")]
    public bool HasAnnual { get => AnnualAverage.HasValue; }

    /// <summary>True once the class's board has written the student's promotion decision onto the form.</summary>
    [DisplayName("Promotion decided")]
    public bool PromotionDecided { get; set; }

    /// <summary>True when the form promotes the student to the next class.</summary>
    [DisplayName("Promoted")]
    public bool IsPromoted { get; set; }

    /// <summary>
    /// Repeating needs a decision on file: until PromotionDecided is set, IsRepeating reads false
    /// whatever IsPromoted holds.
    /// </summary>
    [DisplayName("Repeating")]
    public bool IsRepeating { get => PromotionDecided && !IsPromoted; }

    /// <summary>The remark the class's board wrote on the student's promotion.</summary>
    [DisplayName("Promotion comment")]
    public string PromotionComment { get; set; } = string.Empty;

    [DisplayName("Has a promotion comment")]
    public bool HasPromotionComment { get => !string.IsNullOrWhiteSpace(PromotionComment); }

    /// <summary>The class the decision promotes the student into; empty when it repeats.</summary>
    [DisplayName("Next class")]
    public string NextClassName { get; set; } = string.Empty;

    [DisplayName("Has a next class")]
    public bool HasNextClass { get => !string.IsNullOrWhiteSpace(NextClassName); }

    /// <summary>The amount the student still owes the school in fees.</summary>
    [DisplayName("Fee balance")]
    public long FeeBalance { get; set; }

    /// <summary>
    /// Only a positive balance counts as owing; a balance of zero or below does not.
    /// </summary>
    [DisplayName("Owes fees")]
    public bool OwesFees { get => FeeBalance > 0; }
}

/// <summary>
/// One line of the report card: a category heading, a subject with its marks, or a sub-average.
/// </summary>
public sealed class ReportCardLine
{
    /// <summary>
    /// Decides which of the line's fields matter, and each of the three Is properties tests it, so
    /// exactly one of them is true for the defined kinds.
    /// </summary>
    public ReportCardLineKind Kind { get; set; }

    [DisplayName("Is a group heading")]
    public bool IsCategory { get => Kind == ReportCardLineKind.Category; }

    [DisplayName("Is a subject")]
    public bool IsSubject { get => Kind == ReportCardLineKind.Subject; }

    [DisplayName("Is a sub-average")]
    public bool IsSubtotal { get => Kind == ReportCardLineKind.Subtotal; }

    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Teacher { get; set; } = string.Empty;

    /// <summary>The subject's own coefficient for the period; a sub-average carries the combined one.</summary>
    public int Coefficient { get; set; }

    /// <summary>The line's average out of 20, when it has one.</summary>
    public double? Average { get; set; }

    [DisplayName("Has an average")]
    public bool HasAverage { get => Average.HasValue; }

    /// <summary>
    /// Reads false for a line with no average, such as a heading; exactly 10 is not failing.
    /// </summary>
    [DisplayName("Is below average")]
    public bool IsFailing { get => Average is < 10; }

    /// <summary>The subject's marks, one per exam.</summary>
    public List<ReportCardMark> Marks { get; set; } = [];

    /// <summary>The line's remark.</summary>
    public string Remark { get; set; } = string.Empty;

    /// <summary>The competence the subject was rated at.</summary>
    public string Competence { get; set; } = string.Empty;

    /// <summary>The line's total, when it has one.</summary>
    public double? Total { get; set; }
}

/// <summary>One mark on a report card.</summary>
public sealed class ReportCardMark
{
    public double Value { get; set; }

    [DisplayName("Has a mark")]
    public bool HasMark { get; set; }

    /// <summary>
    /// A total of zero or less makes IsBelowHalf false, so a mark in an exam out of nothing is
    /// never flagged.
    /// </summary>
    [DisplayName("Out of")]
    public double Total { get; set; }

    /// <summary>True when the student has the mark but under half of it.</summary>
    [DisplayName("Is below half")]
    public bool IsBelowHalf { get => HasMark && Total > 0 && Value < Total / 2; }

    /// <summary>
    /// A null value gives Value 0 and HasMark false; any number, 0 included, counts as a mark.
    /// </summary>
    public static ReportCardMark Of(double? value, double total)
        => new() { Value = value ?? 0, HasMark = value.HasValue, Total = total };
}

/// <summary>One exam type the report card's marks are grouped under.</summary>
public sealed class ReportCardExam
{
    /// <summary>The exam's type code.</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>The exam's own title.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The mark the exam is out of.</summary>
    [DisplayName("Out of")]
    public double Total { get; set; }
}

/// <summary>One row of the form's decision-aid table, the scale a graded subject's mark is read against.</summary>
public sealed class ReportCardRemarkBand
{
    /// <summary>
    /// Both ends are inclusive when RemarkForTerm places a term average in the band.
    /// </summary>
    public double From { get; set; }
    public double To { get; set; }
    /// <summary>
    /// Line prints the code only when it is not blank and differs from Text, so a band whose code
    /// repeats its text shows "10–12  Good" rather than the word twice.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;

    /// <summary>The band's marks as the form prints them: "10–12".</summary>
    public string Range { get => Number(From) + "–" + Number(To); }

    /// <summary>The band as one line: its marks, its code, and what those earn.</summary>
    public string Line { get => string.IsNullOrWhiteSpace(Code) || Code == Text ? Range + "  " + Text : $"{Range}  {Code}  {Text}"; }

    /// <summary>
    /// Prints up to two decimals with a dot whatever the machine's culture and drops trailing
    /// zeros: 10 gives "10", 12.5 gives "12.5", and 9.999 rounds to "10".
    /// </summary>
    private static string Number(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>One term's result as the report card shows it: its average out of 20 and its place.</summary>
public sealed class ReportCardTerm
{
    /// <summary>
    /// The card's term properties look up only orders 1, 2 and 3; an entry with any other order is
    /// kept in Terms but none of them reads it.
    /// </summary>
    public int Order { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Average { get; set; }
    public int Position { get; set; }

    [DisplayName("Out of")]
    public int OutOf { get; set; }
}
