/*
 * How a pupil's figure weights the subjects: by coefficient, or every subject alike.
 */
namespace ZalsaRen.Library.Services.Academics;

public enum MarkWeighting
{
    ByCoefficient,
    EqualSubjects
}
