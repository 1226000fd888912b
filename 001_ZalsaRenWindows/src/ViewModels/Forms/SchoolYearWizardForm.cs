/*
 * Defines row models for a wizard: one row per class-subject registration with a tickable
 * selection, and a weekly grid of day rows holding period cells with an availability flag. Both
 * flags raise their own change event only when SetFieldChanged returns true, so a listener on each
 * row or cell receives nothing for writes that SetFieldChanged rejects.
 */
using System;
using System.Collections.ObjectModel;
using ZalsaRen.Library.Models.DTOs;

namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class TeachableRow : ViewModelBase
{
    private bool _isSelected;

    public TeachableRow(SubjectRegistrationForTeacherDto dto)
    {
        RegistrationId = dto.RegistrationId;
        ClassId = dto.ClassId;
        ClassCode = dto.ClassCode;
        ClassName = dto.ClassName;
        SubjectCode = dto.SubjectCode;
        SubjectTitle = dto.SubjectTitle;
        // True whenever the DTO carries any SubjectTeacherId; the id is not compared with anything
        // here.
        IsAlreadyAssigned = dto.SubjectTeacherId.HasValue;
        // Pre-selected if the teacher is already the registration's designated taker.
        _isSelected = IsAlreadyAssigned;
    }

    public long RegistrationId { get; }
    public long ClassId { get; }
    public string ClassCode { get; }
    public string ClassName { get; }
    public string SubjectCode { get; }
    public string SubjectTitle { get; }
    public bool IsAlreadyAssigned { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetFieldChanged(ref _isSelected, value)) return;
            // The constructor writes _isSelected directly, so the initial pre-tick raises no
            // SelectionChanged.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectionChanged;
}

public sealed class WizardDayRow : ViewModelBase
{
    public WizardDayRow(int dayOfWeek, string dayName)
    {
        DayOfWeek = dayOfWeek;
        DayName = dayName;
    }

    public int DayOfWeek { get; }
    public string DayName { get; }

    /// <summary>
    /// Starts empty for the caller to fill, and nothing checks that a cell's DayOfWeek matches this
    /// row's.
    /// </summary>
    public ObservableCollection<WizardPeriodCell> Periods { get; } = [];
}

public sealed class WizardPeriodCell : ViewModelBase
{
    /// <summary>
    /// Cells start available, and because the field is set directly, that default raises no
    /// AvailabilityChanged.
    /// </summary>
    private bool _isAvailable = true;

    public WizardPeriodCell(int dayOfWeek, long timeSlotId, string slotName)
    {
        DayOfWeek = dayOfWeek;
        TimeSlotId = timeSlotId;
        SlotName = slotName;
    }

    public int DayOfWeek { get; }
    public long TimeSlotId { get; }
    public string SlotName { get; }

    /// <summary>
    /// Set when this teacher already has a recurring unavailability on this cell.
    /// </summary>
    public long? ExistingBlockId { get; set; }

    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            if (!SetFieldChanged(ref _isAvailable, value)) return;
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? AvailabilityChanged;
}
