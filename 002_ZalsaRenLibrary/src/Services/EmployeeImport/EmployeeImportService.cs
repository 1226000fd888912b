/*
 * Drives staff onboarding from start to finish. The caller fetches active departments to feed the
 * template writer, hands the filled workbook to the reader, and passes inputs carrying department
 * and employment-type ids to ImportAsync. Each write and read has a stream form and a file-path
 * form, and both forms delegate to one shared writer and one shared reader instance. ImportAsync
 * loads every existing login name once, then gives each row a unique user name and a six-digit
 * temporary password. It inserts all rows in one batch call under a single fixed role and returns
 * the count with the clear-text credentials in input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.EmployeeImport
{
    /// <summary>
    /// Staff onboarding from a spreadsheet: writes the template, reads it back, and creates
    /// one user account per row with a generated temporary password.
    /// </summary>
    public sealed class EmployeeImportService : IEmployeeImportService
    {
        /// <summary>The role every imported employee account is given.</summary>
        private const long TeacherRoleId = 3;

        private readonly IEmployeeRepository _employeeRepo;
        private readonly IUserRepository _userRepo;
        private readonly IDepartmentRepository _departmentRepo;
        /// <summary>
        /// The writer and the reader keep no fields, so every call on this service shares one
        /// instance of each.
        /// </summary>
        private readonly EmployeeImportTemplateWriter _writer = new();
        private readonly EmployeeTemplateWorkbookReader _reader = new();

        public EmployeeImportService(
            IEmployeeRepository employeeRepo,
            IUserRepository userRepo,
            IDepartmentRepository departmentRepo)
        {
            // Null repositories are refused here, so no method below has to check for them.
            _employeeRepo = employeeRepo ?? throw new ArgumentNullException(nameof(employeeRepo));
            _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
            _departmentRepo = departmentRepo ?? throw new ArgumentNullException(nameof(departmentRepo));
        }

        /// <summary>
        /// Inactive departments are dropped and the rest are sorted by name, ignoring case, in the
        /// current culture, so the dropdown built from this list reads alphabetically. For example,
        /// "science" and "Arts" come out as "Arts", "science".
        /// </summary>
        public async System.Threading.Tasks.Task<IReadOnlyList<Department>> GetActiveDepartmentsAsync(long schoolId) =>
            (await _departmentRepo.GetDepartmentsAsync(schoolId))
                .Where(d => d.IsActive)
                .OrderBy(d => d.DepartmentName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        // The department dropdown in the sheet is filled from this list.
        public void WriteTemplate(
            System.IO.Stream destination,
            IReadOnlyList<Department> departments, string academicYear, string schoolCode,
            Language language) =>
            _writer.Write(destination, departments, academicYear, schoolCode, language);

        // The stream overloads work on what the caller already has in hand — the service stays off the disk.
        public void WriteCredentials(System.IO.Stream destination, IReadOnlyList<EmployeeCredential> credentials,
            Language language) =>
            _writer.WriteCredentials(destination, credentials, language);

        public List<EmployeeTemplateRow> ReadWorkbook(System.IO.Stream source) =>
            // The same reader, off a stream instead of a file path.
            _reader.Read(source);

        /// <summary>
        /// The file-path forms build the same workbooks as the stream forms above; only the
        /// destination differs.
        /// </summary>
        public void WriteTemplate(
            string filePath,
            IReadOnlyList<Department> departments, string academicYear, string schoolCode,
            Language language) =>
            _writer.Write(filePath, departments, academicYear, schoolCode, language);

        public void WriteCredentials(string filePath, IReadOnlyList<EmployeeCredential> credentials,
            Language language) => _writer.WriteCredentials(filePath, credentials, language);

        public List<EmployeeTemplateRow> ReadWorkbook(string filePath) => _reader.Read(filePath);

        // ── Import ───────────────────────────────────────────────────────────

        public async System.Threading.Tasks.Task<IReadOnlyList<EmployeeWithUserDto>> GetExistingStaffAsync(
            long schoolId, long academicYearId) =>
            (await _employeeRepo.GetEmployeesWithUserAsync(schoolId, academicYearId)).ToList();

        // Emails already held by a user account, compared case-insensitively.
        public async System.Threading.Tasks.Task<HashSet<string>> GetTakenEmailsAsync() =>
            (await _userRepo.GetAllUsersAsync())
                .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                .Select(u => u.Email!.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        public async System.Threading.Tasks.Task<EmployeeImportResult> ImportAsync(
            long schoolId, long academicYearId, IReadOnlyList<EmployeeImportInput> inputs)
        {
            // A null or empty list returns an empty result before any repository is touched, so no
            // user list is loaded and no batch insert runs.
            if (inputs == null || inputs.Count == 0) return new EmployeeImportResult();

            // Every login name, ours or not.
            var taken = (await _userRepo.GetAllUsersAsync())
                .Select(u => u.UserName).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var records = new List<EmployeeImportRecord>(inputs.Count);
            var credentials = new List<EmployeeCredential>(inputs.Count);

            foreach (var input in inputs)
            {
                // The set's Contains is passed as the clash test, so each chosen name is checked
                // against every existing login and against the names given to earlier rows in this
                // loop.
                var userName = StaffUserName.For(input.FirstName, input.LastName, input.Email, taken.Contains);
                // Later rows in the same spreadsheet must not collide with it either.
                taken.Add(userName);

                // A temporary password: only its hash and salt are stored, the clear text goes
                // into the credentials sheet.
                var passcode = GeneratePassword();
                // The passcode is a six-digit string. GetInt32's upper bound is exclusive, so
                // values run from 100000 to 999999 and never have a leading zero or fewer digits.
                var (hash, salt) = AuthenticationService.HashPassword(passcode);

                // Text fields are trimmed and blanks become null, so an empty last name, email or
                // phone is stored as missing rather than as an empty string. The department and
                // employment-type ids are taken from the input as given; no lookup happens here.
                records.Add(new EmployeeImportRecord
                {
                    UserName = userName,
                    PasswordHash = hash,
                    PasswordSalt = salt,
                    FirstName = input.FirstName.Trim(),
                    LastName = NullIfBlank(input.LastName),
                    Gender = input.Gender,
                    Email = NullIfBlank(input.Email),
                    Telephone = NullIfBlank(input.Telephone),
                    DepartmentId = input.DepartmentId,
                    EmploymentTypeId = input.EmploymentTypeId,
                });

                // The credential is built in the same loop as the record, so credential i always
                // belongs to record i and the hand-back sheet follows the input order.
                credentials.Add(new EmployeeCredential {
                    FullName = input.FullName, UserName = userName, Password = passcode, Email = NullIfBlank(input.Email)
                });
            }

            // Nothing is written until every row has a name and a password; then all rows go in
            // one call with the same role id.
            var imported = await _employeeRepo.BatchInsertEmployeesAsync(
                schoolId, academicYearId, TeacherRoleId, records);
            // ImportedCount is the repository's return value, while Credentials holds one entry
            // per input row.
            return new EmployeeImportResult { ImportedCount = imported, Credentials = credentials };
        }

        // Cryptographic random: the password is handed out and has to be hard to guess.
        private static string GeneratePassword() =>
            System.Security.Cryptography.RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();

        private static string Slug(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var decomposed = value.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(decomposed.Length);
            foreach (var c in decomposed)
                if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark
                    && char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        private static string? NullIfBlank(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /*
     * Carries one bulk staff import. Each employee the page sends arrives as an EmployeeImportInput,
     * and the outcome goes back as an EmployeeImportResult holding how many were imported and one
     * credential for each new account.
     */
    /// <summary>
    /// What the import page sends up for one employee.
    /// </summary>
    public sealed class EmployeeImportInput
    {
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Telephone { get; set; }
        public long? DepartmentId { get; set; }

        /// <summary>
        /// Teaching or non-teaching.
        /// </summary>
        public long? EmploymentTypeId { get; set; }

        /// <summary>
        /// The two names as one, for the places that print a name. Without a last name it is the
        /// first name alone.
        /// </summary>
        public string FullName => string.IsNullOrWhiteSpace(LastName) ? FirstName : FirstName + " " + LastName;

        /// <summary>
        /// FirstName starts as an empty string rather than null, so FullName gives an empty string when
        /// no names were sent at all.
        /// </summary>
        public string FirstName { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
    }

    public sealed class EmployeeImportResult
    {
        public int ImportedCount { get; set; }

        /// <summary>
        /// The username and the password each new account was given.
        /// </summary>
        public List<EmployeeCredential> Credentials { get; set; } = new();
    }
}
