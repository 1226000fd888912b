/*
 * Combines the new-student form and the returning-students panel into one window model, turning
 * their separate signals into one close event and one last-registered value. Both children are
 * built elsewhere and passed in; this class only subscribes to their events, so the host listens
 * here instead of to each child.
 */
using System;
using System.Windows.Input;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Compositor for the "Add Student(s)" split window. Owns two inner child
/// VMs — <see cref="StudentFormVM"/> (left panel) and
/// <see cref="RegisterOldVM"/> (right panel) — and forwards their close-requested events
/// up to the hosting window so it can DialogResult appropriately.
/// </summary>
public class StudentRegistrationViewModel : ViewModelBase
{
    /// <summary>Backing inner VM for the new-student form.</summary>
    public StudentFormViewModel StudentFormVM { get; }

    /// <summary>Backing inner VM for the register-old-students panel.</summary>
    public RegisterOldStudentsViewModel RegisterOldVM { get; }

    /// <summary>Opens the help topic for this screen.</summary>
    public ICommand OpenHelpCommand { get; }

    /// <summary>Fires when either inner child requests close. True = success; host sets DialogResult accordingly.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>Most recent registered student, if any. Forwarded from whichever inner
    /// child fired the last save/add.</summary>
    public RegisteredStudent? LastRegistered { get; private set; }

    /// <summary>Wires both inner VMs. Forwards their close events to <see cref="CloseRequested"/>.</summary>
    public StudentRegistrationViewModel(StudentFormViewModel studentFormVm,
                                       RegisterOldStudentsViewModel registerOldVm)
    {
        StudentFormVM = studentFormVm ?? throw new ArgumentNullException(nameof(studentFormVm));
        RegisterOldVM = registerOldVm ?? throw new ArgumentNullException(nameof(registerOldVm));

        // Forward each child's close request to the host window.
        // StudentFormViewModel.CloseRequested fires with the bool result typed;
        // RegisterOldStudentsViewModel.CloseRequested fires with EventArgs.Empty
        // (no result flag) — that always means success.
        StudentFormVM.CloseRequested += (_, result) => CloseRequested?.Invoke(this, result);
        // The returning-students panel raises its close without a result, so it is always reported
        // to the host as success.
        RegisterOldVM.CloseRequested += (_, _) => CloseRequested?.Invoke(this, true);

        // Track the most recent persisted student across both child flows.
        StudentFormVM.StudentSaved += (_, _) => LastRegistered = StudentFormVM.LastRegistered;
        // Both handlers write the same property, so whichever child saved or changed students most
        // recently wins; adding a new student and then registering returning ones leaves the
        // returning panel's value.
        RegisterOldVM.StudentsChanged += (_, _) => LastRegistered = RegisterOldVM.LastRegistered;

        // The help service is looked up each time the command runs; if none is registered, the
        // as-cast yields null and the command does nothing.
        OpenHelpCommand = new RelayCommand(_ =>
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.student-registration"));
    }
}
