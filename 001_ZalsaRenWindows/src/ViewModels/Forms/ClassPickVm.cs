/*
 * Wraps library models as read-only rows for picker combos and grids. Each row holds its model and
 * a display string that the views bind to. None of these rows raises change notifications, so a
 * changed model only shows up when a new row is built.
 */
using System.Windows;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>Row VM for a school class in the class-picker (<c>Display</c> = <c>Class.ClassDisplay</c>).</summary>
public class ClassPickVm
{
    public Class Class { get; }

    public ClassPickVm(Class c) { Class = c; }

    /// <summary>
    /// Reads Class.ClassDisplay on every access rather than caching it at construction.
    /// </summary>
    public string Display => Class.ClassDisplay;
}

/// <summary>One row in the piece's member list, carrying the underlying <see cref="TeachingGroupMember"/> and its display name.</summary>
public sealed class MemberRowVm
{
    public MemberRowVm(TeachingGroupMember model, string display)
    {
        Model = model;
        Display = display;
    }

    public TeachingGroupMember Model { get; }
    public string Display { get; }
}

/// <summary>One candidate teacher row in the teacher picker, with a qualification flag and an annotation.</summary>
public sealed class TeacherCandidateVm
{
    public TeacherCandidateVm(long employeeId, string display, bool isQualified, string annotation)
    {
        EmployeeId = employeeId;
        Display = display;
        IsQualified = isQualified;
        Annotation = annotation;
    }

    public long EmployeeId { get; }
    public string Display { get; }
    public bool IsQualified { get; }
    public string Annotation { get; }
}

/// <summary>One member-teacher row in the piece's member-teacher grid, exposing <c>IsAuto</c>/<c>IsMain</c> badges.</summary>
public sealed class GroupTeacherRowVm
{
    public GroupTeacherRowVm(TeachingGroupTeacher model)
    {
        Model = model;
        // Display is fixed at construction. A blank or whitespace teacher name falls back to the
        // Common_UnknownTeacher resource of the running application. If there is no application,
        // or the resource is missing or not a string, it falls back to the literal English label.
        Display = !string.IsNullOrWhiteSpace(model.TeacherName)
            ? model.TeacherName!
            : (Application.Current?.TryFindResource("Common_UnknownTeacher") as string ?? "(unknown teacher)");
    }

    public TeachingGroupTeacher Model { get; }
    public string Display { get; }
    /// <summary>
    /// The two badges read the model on every access, but a later change to the model raises no
    /// notification here.
    /// </summary>
    public bool IsAuto => Model.IsAutoAssigned;
    public bool IsMain => Model.IsMainTeacher;
}

/// <summary>One row in the pattern-picker combo; <see cref="Pattern"/> is the stored pattern string, <see cref="Display"/> the localized label, and <c>ToString</c> returns the label.</summary>
public sealed class BlockPatternChoiceVm
{
    public BlockPatternChoiceVm(string pattern, string display)
    {
        Pattern = pattern;
        Display = display;
    }

    public string Pattern { get; }
    public string Display { get; }

    public override string ToString() => Display;
}
