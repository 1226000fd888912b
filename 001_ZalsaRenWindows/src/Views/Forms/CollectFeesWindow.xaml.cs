/*
 * Hosts the fee-collection dialog for a CollectFeesViewModel and answers its requests by opening
 * child dialogs owned by this window: student registration, the discount form and class details.
 * Each child view model is built here from services resolved out of App.Services rather than
 * injected. After each modal child returns, the parent view model is asked to reload the data that
 * child may have changed. The amount text boxes reject typed or pasted text that is not all
 * digits.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Views.Forms;

public partial class CollectFeesWindow : Window
{
    public CollectFeesWindow(CollectFeesViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // The view model decides when the dialog ends by raising CloseRequested; the window only
        // obeys.
        vm.CloseRequested += (_, _) =>
        {
            Close();
        };

        vm.RegisterStudentRequested += async (_, _) =>
        {
            // Open the Student Registration flow. On close, reload students on
            // the parent VM and pick the freshly-registered student, if any.
            var services = App.Services;
            // A prefill of null starts the new-student form with no preset values.
            var studentVm = new StudentFormViewModel(
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Services.ISchoolContext>(),
                services.GetRequiredService<ZalsaRen.Library.Services.IIdGenerator>(),
                services.GetRequiredService<ZalsaRen.Library.Services.IStudentCodeGenerator>(),
                services.GetRequiredService<ZalsaRen.Windows.Services.IImageProcessor>(),
                services.GetRequiredService<ZalsaRen.Windows.Services.ILocalizationService>(),
                services.GetRequiredService<ZalsaRen.Library.Services.Students.IClassTransferService>(),
                existing: null);
            var oldStudentVm = new RegisterOldStudentsViewModel(
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Services.ISchoolContext>(),
                services.GetRequiredService<ZalsaRen.Windows.Services.ILocalizationService>(),
                services.GetRequiredService<ZalsaRen.Library.Services.Students.IClassTransferService>());
            // The wrapper holds both the new-student and returning-student forms and exposes the
            // last registered record through LastRegistered.
            var wrapperVm = new StudentRegistrationViewModel(studentVm, oldStudentVm);

            var window = new StudentRegistrationWindow(wrapperVm) { Owner = this };
            // ShowDialog blocks until the registration window closes, so the reload below runs
            // only after the user is done.
            window.ShowDialog();

            // Reload students so the new record shows up in the picker, and
            // the "select the student" step lands on the right class+student.
            await vm.ReloadStudentsAsync();

            // If LastRegistered is null, the picker is only reloaded and nothing is selected.
            var justRegistered = wrapperVm.LastRegistered;
            if (justRegistered is not null)
            {
                // This runs after ReloadStudentsAsync so that the new student is already in the
                // list when its class and student ids are selected.
                await vm.UseRegisteredStudentAsync(justRegistered.ClassId, justRegistered.StudentId);
            }
        };

        vm.AddDiscountRequested += (_, _) =>
        {
            var services = App.Services;
            var discountVm = new DiscountFormViewModel(
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IDiscountRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISchoolFeeRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IFeeRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Services.ISchoolContext>(),
                services.GetRequiredService<ZalsaRen.Windows.Services.ILocalizationService>());
            // The fee screen refreshes its discounts each time the form raises DiscountsChanged,
            // so changes show up before the discount dialog closes.
            discountVm.DiscountsChanged += async (_, _) => await vm.RefreshDiscountsAsync();
            new DiscountFormWindow(discountVm) { Owner = this }.ShowDialog();
        };

        vm.ManageFeesRequested += (_, _) =>
        {
            // Class details need the selected class's Id, so with no class selected no window
            // opens.
            if (vm.SelectedClass is null) { return; }
            var services = App.Services;
            // This local factory reads vm.SelectedClass.Id when it is called on the next line,
            // after the null check above.
            ClassDetailsViewModel createVm() => new(
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
                services.GetRequiredService<ZalsaRen.Windows.Services.IClassBatchReportService>(),
                services.GetRequiredService<ZalsaRen.Library.Services.ISchoolContext>(),
                services.GetRequiredService<ZalsaRen.Windows.Services.ILocalizationService>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IFeeRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISchoolFeeRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IAccountRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceRegistrationRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IExaminationRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IExamRegistrationRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISessionRepository>(),
                services.GetRequiredService<ZalsaRen.Library.Services.IIdGenerator>(),
                services.GetRequiredService<ZalsaRen.Library.Services.ISyncTracker>(),
                services.GetRequiredService<ZalsaRen.Windows.Services.IUserSessionService>(),
                vm.SelectedClass.Id);
            new ClassDetailsWindow(createVm()) { Owner = this }.ShowDialog();
            // Fees for the current class are reloaded after the class details window closes,
            // because that window can edit them.
            vm.ReloadFeesForCurrentClassAsync();
        };
    }

    // Amount fields accept digits only.
    private void AmountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled to true drops the typed text. char.IsDigit accepts any Unicode decimal
        // digit, not only 0 to 9.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void AmountTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Only string data is examined. Any other clipboard format is refused in the else branch.
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var text = (string)e.DataObject.GetData(typeof(string))!;
            // One non-digit cancels the whole paste. For example, "1500" is accepted and "1,500"
            // is refused.
            if (!text.All(char.IsDigit)) { e.CancelCommand(); }
        }
        else
        {
            e.CancelCommand();
        }
    }
}
