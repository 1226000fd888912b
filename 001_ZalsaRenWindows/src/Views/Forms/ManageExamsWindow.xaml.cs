/*
 * Opens a class's exam management in its own window. It resolves the exam view model's services
 * from the app-wide provider and passes in the class id. The window itself is the binding source,
 * exposing the title and the view model as properties for the markup.
 */
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Services;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.ViewModels.Controls;

namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Shows a class's exam management in a dedicated window. The
/// window builds its own <see cref="ClassDetailsExamsViewModel"/>
/// from the service provider.
/// </summary>
public partial class ManageExamsWindow : Window
{
    public string WindowTitle { get; }
    public ClassDetailsExamsViewModel ExamsViewModel { get; }

    public ManageExamsWindow(long classId, string className)
    {
        var sp = App.Services;
        // GetRequiredService throws when a service is not registered, so a missing registration
        // makes this constructor fail before the window exists.
        ExamsViewModel = new ClassDetailsExamsViewModel(
            sp.GetRequiredService<IExaminationRepository>(),
            sp.GetRequiredService<IExamRegistrationRepository>(),
            sp.GetRequiredService<ISessionRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            classId,
            sp.GetRequiredService<IUserSessionService>());
        WindowTitle = "Manage Exams — " + className;

        InitializeComponent();
        DataContext = this;
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }
}
