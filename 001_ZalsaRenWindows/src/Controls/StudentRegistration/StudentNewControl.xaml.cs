/*
 * Clears form controls whenever the current StudentFormViewModel raises FieldsCleared. The control
 * follows its DataContext: every change first detaches from the old view model, then subscribes to
 * the new one if it is a StudentFormViewModel. Unloading also detaches, so only one view model is
 * ever listened to. On the event it empties the date picker, deselects the gender and focuses the
 * first-name box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.Controls.StudentRegistration;

public partial class StudentNewControl : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, or null when the DataContext is another type or the
    /// control has been unloaded.
    /// </summary>
    private StudentFormViewModel? _vm;

    public StudentNewControl()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        Unloaded += (_, _) => Detach();
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        Detach();
        // Any DataContext that is not a StudentFormViewModel, including null, leaves _vm null, so
        // nothing is subscribed.
        _vm = e.NewValue as StudentFormViewModel;
        if (_vm is not null)
        {
            _vm.FieldsCleared += OnFieldsCleared;
        }
    }

    private void Detach()
    {
        if (_vm is null)
        {
            return;
        }
        _vm.FieldsCleared -= OnFieldsCleared;
        _vm = null;
    }

    private void OnFieldsCleared(object? sender, EventArgs e)
    {
        // Clear both the selected date and the displayed text, reset the gender choice
        // and return focus to the first field.
        DateOfBirthPicker.SelectedDate = null;
        DateOfBirthPicker.Text = string.Empty;
        // -1 means no gender item is selected.
        GenderCombo.SelectedIndex = -1;
        FirstNameBox.Focus();
    }
}
