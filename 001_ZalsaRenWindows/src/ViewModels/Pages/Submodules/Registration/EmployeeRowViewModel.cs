/*
 * Copies an employee DTO into read-only properties when the row is built, and adds display values:
 * an employment-type label, a grade label, an accent brush keyed on the employee id, and a photo
 * path under local application data. Both static helpers build the same photo folder path, so the
 * constructor's lookup and any code that creates the folder agree on where files live.
 */
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Windows.Infrastructure;
using System;
using System.IO;
using System.Windows.Media;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration
{
    /// <summary>
    /// Display-friendly wrapper around <see cref="EmployeeWithUserDto"/> for binding
    /// inside the Registration card grid. Formats derived properties (full name,
    /// initials, photo path) once at construction so the template stays simple.
    /// </summary>
    public sealed class EmployeeRowViewModel : ViewModelBase
    {
        public EmployeeRowViewModel(EmployeeWithUserDto dto)
        {
            // A null DTO throws before any property is set, so every row holds a full copy.
            ArgumentNullException.ThrowIfNull(dto);

            EmployeeId = dto.EmployeeId;
            UserId = dto.UserId;
            UserSchoolId = dto.UserSchoolId;

            FirstName = dto.FirstName;
            // LastName and Gender fall back to an empty string, so these non-nullable properties
            // never hold null for binding.
            LastName = dto.LastName ?? string.Empty;
            FullName = dto.FullName;
            Initials = dto.Initials;
            Gender = dto.Gender ?? string.Empty;
            Email = dto.Email;
            Username = dto.Username;
            ImageUrl = dto.ImageUrl;

            DepartmentId = dto.DepartmentId;
            DepartmentName = dto.DepartmentName;
            GradeId = dto.GradeId;
            GradeCode = dto.GradeCode;
            GradeName = dto.GradeName;
            EmploymentTypeId = dto.EmploymentTypeId;
            DateOfRecruitment = dto.DateOfRecruitment;

            AccentBrush = AccentBrushPalette.Resolve(dto.EmployeeId);
            PhotoPath = ResolvePhotoPath(dto.EmployeeId);
            // HasPhoto is checked only once here, so a photo saved after the row is built is not
            // seen until a new row is created.
            HasPhoto = File.Exists(PhotoPath);
        }

        public long EmployeeId { get; }
        public long UserId { get; }
        public long UserSchoolId { get; }

        public string FirstName { get; }
        public string LastName { get; }
        public string FullName { get; }
        public string Initials { get; }
        public string Gender { get; }
        public string Email { get; }
        public string Username { get; }
        public string? ImageUrl { get; }

        public long? DepartmentId { get; }
        public string? DepartmentName { get; }
        public long? GradeId { get; }
        public string? GradeCode { get; }
        public string? GradeName { get; }
        public long? EmploymentTypeId { get; }
        public string? DateOfRecruitment { get; }

        public Brush AccentBrush { get; }

        /// <summary>
        /// The global-qualified name is needed because this property's own name, GradeLabel, would
        /// otherwise hide the type of the same name.
        /// </summary>
        public string GradeLabel => global::ZalsaRen.Windows.Infrastructure.GradeLabel.Describe(GradeId, GradeCode, GradeName);

        /// <summary>
        /// Any id outside 1 to 4, including null, gives an empty label; for example, 3 gives
        /// "Contract".
        /// </summary>
        public string EmploymentTypeLabel =>
            EmploymentTypeId switch
            {
                1 => "Full-Time",
                2 => "Part-Time",
                3 => "Contract",
                4 => "Intern",
                _ => string.Empty
            };

        public string PhotoPath { get; }
        public bool HasPhoto { get; }

        /// <summary>
        /// Returns the absolute path where this employee's photo is stored (or would be).
        /// </summary>
        public static string ResolvePhotoPath(long employeeId)
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaRen",
                "EmployeePhotos");
            // For employee 42 this yields the EmployeePhotos folder path followed by 42.jpg, and
            // it does not check whether the file exists.
            return Path.Combine(root, $"{employeeId}.jpg");
        }

        /// <summary>Ensures the photos folder exists. Safe to call repeatedly.</summary>
        public static void EnsurePhotoFolderExists()
        {
            // This must match the root built in ResolvePhotoPath, or photos would be looked for in
            // a different folder from the one created.
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaRen",
                "EmployeePhotos");
            Directory.CreateDirectory(root);
        }
    }
}
