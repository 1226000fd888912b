namespace ZalsaRen.Library.Services.Academics;

/// <summary>
/// A problem found in a grading scale, and the index it refers to.
/// </summary>
public sealed record RemarkScaleProblem(RemarkScaleIssue Issue, int Index);
