/*
 * Builds print previews of per-class student or subject lists for a chosen set of classes in the
 * current school. PreviewAsync shows a progress overlay, sorts the classes by code and picks one
 * of two grouping methods from the report code. Each grouping method loads the whole school's
 * records on a thread-pool thread, keeps only the selected classes by Id, and shapes them into one
 * group per class for ClassListReports to preview. School and academic year come from the shared
 * school context at call time, and the overlay is hidden afterwards even when building fails.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Reporting.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalsaRen.Windows.Services
{
    public sealed class ClassBatchReportService : IClassBatchReportService
    {
        private readonly IStudentRepository _students;
        private readonly ISubjectRegistrationRepository _subjectRegs;
        private readonly ISubjectTeacherRepository _subjectTeachers;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;
        private readonly IReportOverlayService _overlay;
        private readonly IServiceProvider _services;

        public const string ClassStudentList = "ClassStudentList";
        public const string ClassSubjectList = "ClassSubjectList";

        /// <summary>
        /// Each entry pairs a report code that PreviewAsync accepts with a localization key and a
        /// default title for that report.
        /// </summary>
        public IReadOnlyList<(string Code, string TitleKey, string TitleDefault)> AvailableReports { get; } = new List<(string, string, string)>
        {
            (ClassStudentList, "ClassReport_Title_StudentList", "Class Student List"),
            (ClassSubjectList, "ClassReport_Title_SubjectList", "Class Subject List"),
        };

        public ClassBatchReportService(
            IStudentRepository students,
            ISubjectRegistrationRepository subjectRegs,
            ISubjectTeacherRepository subjectTeachers,
            ISchoolContext schoolContext,
            ILocalizationService localization,
            IReportOverlayService overlay,
            IServiceProvider services)
        {
            // Every dependency is required; a null argument throws ArgumentNullException naming
            // that parameter.
            _students = students ?? throw new ArgumentNullException(nameof(students));
            _subjectRegs = subjectRegs ?? throw new ArgumentNullException(nameof(subjectRegs));
            _subjectTeachers = subjectTeachers ?? throw new ArgumentNullException(nameof(subjectTeachers));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
            _services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public async Task PreviewAsync(string reportCode, IReadOnlyList<ClassReportTarget> classes)
        {
            // An empty selection returns at once, before any overlay is shown or any data is
            // loaded.
            if (classes.Count == 0) return;

            // The subject list uses only the school Id, while the student list is also filtered by
            // this academic year.
            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            // Group members are matched by class Id (the join key, locale-proof); names only label.
            var wanted = classes.Select(c => c.ClassId).ToHashSet();

            _overlay.Show(_localization.Translate("ClassReport_Status_Building", "Building report…"));
            try
            {
                // One page per class, ordered by class CODE case-insensitively.
                var ordered = classes.OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase).ToList();

                // An unknown code throws inside the try, so the overlay is still hidden and the
                // NotSupportedException reaches the caller.
                var opened = reportCode switch
                {
                    ClassStudentList => await ClassListReports.PreviewStudentsAsync(_services, await StudentGroupsAsync(schoolId, yearId, wanted, ordered)),
                    ClassSubjectList => await ClassListReports.PreviewSubjectsAsync(_services, await SubjectGroupsAsync(schoolId, wanted, ordered)),
                    _ => throw new NotSupportedException($"No batch data path for report '{reportCode}'."),
                };
            }
            finally
            {
                // Runs on success and on any failure from the repositories or the preview, so the
                // overlay never stays on screen.
                _overlay.Hide();
            }
        }

        /// <summary>
        /// Loads every registered student for the school and year, keeps those whose ClassId is in
        /// wanted, and buckets them by ClassId. It then walks the classes in the order PreviewAsync
        /// already sorted, so the group order follows class code. Within a class, students are
        /// sorted by display name using the current culture and ignoring case.
        /// </summary>
        private async Task<List<ClassStudentGroup>> StudentGroupsAsync(long schoolId, long yearId, HashSet<long> wanted, List<ClassReportTarget> ordered)
        {
            var inSelection = (await Task.Run(() => _students.GetRegisteredStudentsWithClassAsync(schoolId, yearId)))
                .Where(s => wanted.Contains(s.ClassId))
                .GroupBy(s => s.ClassId)
                .ToDictionary(g => g.Key, g => g.ToList());

            var groups = new List<ClassStudentGroup>(ordered.Count);
            foreach (var target in ordered)
            {
                // A selected class with no registered students gets no group at all rather than an
                // empty page, so the preview can hold fewer groups than classes passed.
                if (!inSelection.TryGetValue(target.ClassId, out var members)) continue;

                var group = new ClassStudentGroup { ClassName = target.ClassName, ClassCode = target.ClassCode };
                foreach (var s in members.OrderBy(DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    // Null text fields become empty strings, so a report line never carries null.
                    group.Students.Add(new ClassStudentLine
                    {
                        StudentCode = s.StudentCode ?? string.Empty,
                        FullName = DisplayName(s),
                        Gender = s.Gender ?? string.Empty,
                        DateOfBirth = s.DateOfBirth ?? string.Empty,
                        PlaceOfBirth = s.PlaceOfBirth ?? string.Empty
                    });
                }
                groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// With no last name, only the trimmed first name is used; otherwise the two are joined and
        /// trimmed. For example, "Ana" with "Bello" gives "Ana Bello", "Ana" with a blank last name
        /// gives "Ana", and a null first name with "Bello" gives "Bello".
        /// </summary>
        private static string DisplayName(ZalsaRen.Library.Models.DTOs.StudentWithClassDto s)
        {
            return string.IsNullOrWhiteSpace(s.LastName)
                ? (s.FirstName ?? string.Empty).Trim()
                : ($"{s.FirstName} {s.LastName}").Trim();
        }

        /// <summary>
        /// Loads all subject registrations for the school and keeps those in wanted classes. It
        /// then makes one school-wide teacher-assignment query and turns it into a lookup by
        /// registration Id. Groups are built in the sorted class order, and classes with no
        /// registrations are skipped.
        /// </summary>
        private async Task<List<ClassSubjectGroup>> SubjectGroupsAsync(long schoolId, HashSet<long> wanted, List<ClassReportTarget> ordered)
        {
            // Registrations for the selection, then one bulk teacher-assignment query
            // joined in memory by registration Id.
            var all = (await Task.Run(() => _subjectRegs.GetAllDetailAsync(schoolId)))
                .Where(s => wanted.Contains(s.ClassId))
                .ToList();

            var teacherByRegistration = new Dictionary<long, string>();
            foreach (var a in await Task.Run(() => _subjectTeachers.GetAllForSchoolAsync(schoolId)))
            {
                // When a registration has several assignments, the first one the query returns is
                // kept and later ones are ignored.
                if (!teacherByRegistration.ContainsKey(a.SubjectRegistrationId))
                    teacherByRegistration[a.SubjectRegistrationId] = a.TeacherName ?? string.Empty;
            }

            var inSelection = all.GroupBy(s => s.ClassId).ToDictionary(g => g.Key, g => g.ToList());

            var groups = new List<ClassSubjectGroup>(ordered.Count);
            foreach (var target in ordered)
            {
                if (!inSelection.TryGetValue(target.ClassId, out var subjects)) continue;

                // Subjects are ordered by category and then title with the default string
                // comparer, so a null category or title sorts before any text.
                var group = new ClassSubjectGroup { ClassName = target.ClassName, ClassCode = target.ClassCode };
                // Category then subject — the print layout's grouping; the preview shows that order.
                foreach (var s in subjects.OrderBy(s => s.CategoryName).ThenBy(s => s.SubjectTitle))
                {
                    // A registration with no teacher assignment gets an empty teacher name, and
                    // the coefficient is converted to decimal for the report line.
                    group.Subjects.Add(new ClassSubjectLine
                    {
                        SubjectCode = s.SubjectCode ?? string.Empty,
                        SubjectName = s.SubjectTitle ?? string.Empty,
                        GceCode = s.GceCode ?? string.Empty,
                        Category = s.CategoryName ?? string.Empty,
                        Coefficient = (decimal)s.Coefficient,
                        TeacherName = teacherByRegistration.TryGetValue(s.Id, out var t) ? t : string.Empty
                    });
                }
                groups.Add(group);
            }
            return groups;
        }
    }
}
