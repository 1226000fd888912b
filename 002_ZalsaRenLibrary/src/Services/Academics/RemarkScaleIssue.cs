/*
 * The kinds of problem a grading scale's bands can have.
 */
namespace ZalsaRen.Library.Services.Academics;

public enum RemarkScaleIssue
{
    StartOutOfRange,
    SameStart,
    NoWording,
    CodeTooLong
}
