namespace ZalsaRen.Library.Services.Verification;

/// <summary>
/// A standard document request: which learner's report, which term, and the one figure a
/// reader checking it may be shown alongside it.
/// </summary>
public sealed record DocumentIssueRequest(
    long SchoolId,
    VerifiableDocument Kind,
    // Which learner the document is for; 0 for a kind with no subject.
    long SubjectId,
    // Which term it covers; 0 where the kind has no period.
    long PeriodId,
    long? AcademicYearId,
    // One money figure, in minor units; 0 where none.
    long Headline,
    // The exact document content as printed, when the caller has one.
    object? Snapshot = null,
    long? IssuedBy = null,
    // The date printed on the document.
    DateOnly? IssuedOn = null);

/// <summary>
/// A freshly issued document: its code, the verification URL and the stored issue.
/// </summary>
public sealed record IssuedDocument(string Code, string Url, DocumentIssue Record);
