/*
 * Resolves the wizard's repositories and services from the application's service provider and
 * builds its view model with the requested presets. It then shows the wizard window modally. The
 * answer is taken from a flag that the view model's AssignmentsCreated event sets while the dialog
 * is open.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;
using System.Windows;

namespace ZalsaRen.Windows.Services
{
    /// <summary>
    /// Entry point that any screen can use to open the teacher/subject
    /// assignment wizard. Constructs a fresh <see cref="TeachingAssignmentWizardViewModel"/>
    /// from DI, shows the dialog modally over the supplied owner, and reports
    /// whether any assignments were created.
    /// </summary>
    public static class SubjectWizardLauncher
    {
        /// <summary>
        /// Open the wizard modally.
        /// </summary>
        /// <param name="owner">Parent window, or null to use the main window.</param>
        /// <param name="employeeId">Preselect a single teacher when launched from a teacher row.</param>
        /// <param name="teacherName">Display name of the preselected teacher when <paramref name="employeeId"/> is set.</param>
        /// <param name="classId">Preselect a single class when launched from a class row.</param>
        /// <returns>true if any assignments were created; false otherwise.</returns>
        public static bool Open(
            Window? owner,
            long? employeeId = null,
            string? teacherName = null,
            long? classId = null)
        {
            // App.Services must already be built. GetRequiredService throws on any missing
            // registration, and that happens before any window exists.
            var services = App.Services;

            var subjectRepo = services.GetRequiredService<ISubjectRepository>();
            var groupRepo = services.GetRequiredService<ISubjectCategoryRepository>();
            var categoryRepo = services.GetRequiredService<IOptionRepository>();
            var classRepo = services.GetRequiredService<IClassRepository>();
            var registrationRepo = services.GetRequiredService<ISubjectRegistrationRepository>();
            var subjectTeacherRepo = services.GetRequiredService<ISubjectTeacherRepository>();
            var schoolContext = services.GetRequiredService<ZalsaRen.Library.Services.ISchoolContext>();
            var localization = services.GetRequiredService<ILocalizationService>();

            // PreselectClassId is assigned in the object initializer, so it is in place before the
            // window is created and before InitializeAsync runs on Loaded.
            var vm = new TeachingAssignmentWizardViewModel(
                employeeId: employeeId,
                teacherName: teacherName,
                subjects: subjectRepo,
                categories: groupRepo,
                options: categoryRepo,
                classes: classRepo,
                registrations: registrationRepo,
                teachers: subjectTeacherRepo,
                schoolContext: schoolContext,
                localization: localization)
            {
                PreselectClassId = classId,
            };

            // Without an owner argument the main window is used. If there is no application
            // either, Owner stays null and the dialog has no parent.
            var window = new TeachingAssignmentWizardWindow(vm)
            {
                Owner = owner ?? Application.Current?.MainWindow,
            };

            // Initialize once the window has loaded.
            window.Loaded += async (_, _) => await vm.InitializeAsync();

            // Captured by the handler below; any number of AssignmentsCreated raises leave it
            // true, and it is read only after the dialog closes.
            bool wrote = false;
            vm.AssignmentsCreated += (_, _) => wrote = true;

            // ShowDialog blocks until the window closes, so the Loaded initialization and every
            // AssignmentsCreated raise happen inside this call. The Loaded handler is an async
            // event handler, so InitializeAsync is started there and not awaited by the launcher.
            window.ShowDialog();
            return wrote;
        }
    }
}
