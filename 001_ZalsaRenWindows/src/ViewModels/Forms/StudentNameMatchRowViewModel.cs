/*
 * Wraps one possible duplicate match as a read-only row: every displayed value is copied or
 * computed once in the constructor, so bindings read fixed values and nothing refreshes later. The
 * photo path comes from the same resolver the student list uses, keyed by student code. The disk
 * check happens only at construction, so a photo saved afterwards appears only on a newly built
 * row.
 */
using System.IO;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One duplicate-candidate row in the add-student pre-save dialog. Resolves its own photo /
/// initials / accent up-front (mirroring <see cref="StudentRowViewModel"/>) so the XAML binds plain
/// values.
/// </summary>
public sealed class StudentNameMatchRowViewModel : ViewModelBase
{
    /// <summary>Builds a row from one match; resolves the accent from the student id.</summary>
    public StudentNameMatchRowViewModel(StudentNameMatchDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);

        StudentId   = dto.StudentId;
        StudentCode = dto.StudentCode;
        FirstName   = dto.FirstName;
        // A null last name becomes empty, so bindings never receive null; first name and full name
        // are taken as given.
        LastName    = dto.LastName ?? string.Empty;
        FullName    = dto.FullName;
        Initials    = dto.Initials;
        Gender      = dto.Gender;
        IsOld       = dto.IsOld;
        // A null, empty or whitespace-only class code counts as unassigned, so a code of "  "
        // shows the dash rather than a blank cell.
        HasClass    = !string.IsNullOrWhiteSpace(dto.ClassCode);
        ClassDisplay = HasClass ? dto.ClassCode! : "—";
        AccentBrush = AccentBrushPalette.Resolve(dto.StudentId);

        // Convention-named photo in the standard location; shown only when the file exists.
        PhotoPath = StudentRowViewModel.ResolvePhotoPath(dto.StudentCode);
        // File.Exists returns false rather than throwing for a null, empty or invalid path, so
        // HasPhoto is simply false then.
        HasPhoto  = File.Exists(PhotoPath);
    }

    /// <summary>Matched student id.</summary>
    public long StudentId { get; }

    /// <summary>Student code / matricule.</summary>
    public string StudentCode { get; }

    /// <summary>Matched first name.</summary>
    public string FirstName { get; }

    /// <summary>Matched last name.</summary>
    public string LastName { get; }

    /// <summary>Full name of the matched student.</summary>
    public string FullName { get; }

    /// <summary>Initials shown on the avatar ring.</summary>
    public string Initials { get; }

    /// <summary>Gender display.</summary>
    public string Gender { get; }

    /// <summary>Old-student badge.</summary>
    public bool IsOld { get; }

    /// <summary>Inverse of <see cref="IsOld"/>, for an independent New-student badge binding.</summary>
    public bool IsNew => !IsOld;

    /// <summary>True when the student is assigned to a class.</summary>
    public bool HasClass { get; }

    /// <summary>Class code display, or "—" when unassigned.</summary>
    public string ClassDisplay { get; }

    /// <summary>Accent brush resolved from the student id.</summary>
    public System.Windows.Media.Brush AccentBrush { get; }

    /// <summary>Resolved photo path.</summary>
    public string PhotoPath { get; }

    /// <summary>True when the photo file exists.</summary>
    public bool HasPhoto { get; }
}
