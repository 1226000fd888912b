/*
 * Wraps one student DTO as a read-only grid row: every field is copied once in the constructor,
 * and three extra values are derived there: an accent brush keyed on the student id, a photo path
 * built from the student code, and whether that file exists. Photo paths are built from the same
 * per-user LocalApplicationData\ZalsaRen\StudentPhotos folder in both static helpers, so the
 * two must be changed together. Nothing is recomputed after construction, so a photo saved later
 * only shows once the row is rebuilt.
 */
using System;
using System.IO;
using System.Windows.Media;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;

/// <summary>
/// One row of the Students grid. Adds the derived facts the view needs that
/// the raw DTO doesn't carry: a resolved photo path, an <see cref="HasPhoto"/>
/// flag, and a stable <see cref="AccentBrush"/> from the palette.
/// </summary>
public sealed class StudentRowViewModel : ViewModelBase
{
    public StudentRowViewModel(StudentWithClassDto dto)
    {
        // A null DTO throws before any property is assigned.
        ArgumentNullException.ThrowIfNull(dto);

        StudentId = dto.StudentId;
        RegistrationId = dto.RegistrationId;
        ClassId = dto.ClassId;
        OptionId = dto.OptionId;
        StudentCode = dto.StudentCode;
        FirstName = dto.FirstName;
        // Only LastName is coalesced; the other strings are copied as they come.
        LastName = dto.LastName ?? string.Empty;
        Gender = dto.Gender;
        DateOfBirth = dto.DateOfBirth;
        PlaceOfBirth = dto.PlaceOfBirth;
        Address = dto.Address;
        GovUniqueIdentifier = dto.GovUniqueIdentifier;
        ImageUrl = dto.ImageUrl;
        ClassName = dto.ClassName;
        ClassCode = dto.ClassCode;
        OptionName = dto.OptionName;
        IsNewStudent = dto.IsNewStudent;
        FullName = dto.FullName;
        Initials = dto.Initials;

        // Keyed on StudentId, not on the code or the name.
        AccentBrush = AccentBrushPalette.Resolve(dto.StudentId);
        // Student code "S001" gives <LocalAppData>\ZalsaRen\StudentPhotos\S001.jpg, whether or
        // not the file exists.
        PhotoPath = ResolvePhotoPath(dto.StudentCode);
        // File.Exists returns false rather than throwing when the path can't be checked.
        HasPhoto = File.Exists(PhotoPath);
    }

    public long     StudentId  { get; }
    public long     RegistrationId { get; }
    public long     ClassId    { get; }
    public long     OptionId   { get; }
    public string   StudentCode { get; }
    public string   FirstName  { get; }
    public string   LastName   { get; }
    public string   Gender     { get; }
    public string?  DateOfBirth { get; }
    public string?  PlaceOfBirth { get; }
    public string?  Address    { get; }
    public string?  GovUniqueIdentifier { get; }
    public string?  ImageUrl   { get; }
    public string?  ClassName  { get; }
    public string?  ClassCode  { get; }
    public string?  OptionName { get; }
    public bool     IsNewStudent { get; }

    public string   FullName   { get; }

    public string   Initials   { get; }

    public Brush    AccentBrush { get; }

    /// <summary>Absolute path where this student's photo lives on disk.</summary>
    public string   PhotoPath  { get; }

    /// <summary>True when the photo file exists on disk.</summary>
    public bool     HasPhoto   { get; }

    /// <summary>
    /// Path convention for student photos: the photo file is named after the
    /// student code.
    /// </summary>
    public static string ResolvePhotoPath(string studentCode)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalsaRen", "StudentPhotos");
        // Only a .jpg extension is looked for, so a photo saved under another extension leaves
        // HasPhoto false.
        return Path.Combine(dir, $"{studentCode}.jpg");
    }

    /// <summary>
    /// Creates the folder for student photos if it doesn't exist yet. Idempotent.
    /// </summary>
    public static void EnsurePhotoFolderExists()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalsaRen", "StudentPhotos");
        // Also creates missing parent folders, and does nothing if the folder is already there.
        Directory.CreateDirectory(dir);
    }
}
