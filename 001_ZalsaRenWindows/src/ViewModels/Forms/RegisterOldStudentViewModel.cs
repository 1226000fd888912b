/*
 * Presents one returning student as a read-only row. The constructor copies the ids, names and the
 * current and previous class from the DTO, gets an accent brush from the student id and a photo
 * path from the student code, and keeps the demote command it is given. HasPhoto is checked once,
 * at construction, so a photo file added or removed later only shows after the row is rebuilt.
 */
using System.IO;
using System.Windows.Input;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class RegisteredOldStudentRowViewModel : ViewModelBase
{
    public RegisteredOldStudentRowViewModel(StudentWithClassDto dto, ICommand demoteCommand)
    {
        // Both arguments are checked before any property is set, so a null DTO or command fails at
        // construction.
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(demoteCommand);

        StudentId = dto.StudentId;
        RegistrationId = dto.RegistrationId;
        ClassId = dto.ClassId;
        PreviousClassId = dto.PreviousClassId;
        StudentCode = dto.StudentCode;
        FullName = dto.FullName;
        Initials = dto.Initials;
        CurrentClassCode = dto.ClassCode;
        CurrentClassName = dto.ClassName;
        PreviousClassCode = dto.PreviousClassCode;
        PreviousClassName = dto.PreviousClassName;
        ImageUrl = dto.ImageUrl;

        AccentBrush = AccentBrushPalette.Resolve(dto.StudentId);
        PhotoPath = StudentRowViewModel.ResolvePhotoPath(dto.StudentCode);
        HasPhoto = File.Exists(PhotoPath);
        DemoteCommand = demoteCommand;
    }

    public long StudentId { get; }
    public long RegistrationId { get; }
    public long ClassId { get; }
    public long PreviousClassId { get; }

    public string StudentCode { get; }
    public string FullName { get; }
    public string Initials { get; }
    public string CurrentClassCode { get; }
    public string CurrentClassName { get; }
    public string PreviousClassCode { get; }
    public string PreviousClassName { get; }
    public string? ImageUrl { get; }
    public string PhotoPath { get; }
    public bool HasPhoto { get; }
    public System.Windows.Media.Brush AccentBrush { get; }
    public ICommand DemoteCommand { get; }
}

public sealed record RegisteredStudent(long ClassId, long? StudentId);
