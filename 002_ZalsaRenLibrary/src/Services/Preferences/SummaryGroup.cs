/*
 * The member names are stored as setting text, so renaming one breaks settings already saved.
 */
namespace ZalsaRen.Library.Services.Preferences;

/// <summary>The kinds of summary figure a school may cover.</summary>
public enum SummaryGroup
{
    Money,
    Students,
    Staff,
    Classes,
}
