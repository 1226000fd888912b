/*
 * Why an exam could not be created or saved; None when nothing stopped it.
 */
namespace ZalsaRen.Library.Services.Academics;

public enum ExamSetupProblem
{
    None,
    NameMissing,
    CodeMissing,
    TotalNotPositive,
    RatioNegative,
    DuplicateCode,
    DuplicateName
}
