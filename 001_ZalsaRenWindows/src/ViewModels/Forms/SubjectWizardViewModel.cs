/*
 * Row view models for the enrollment wizard. Selectable rows cover the exams, services and
 * subjects that can be enrolled, and read-only rows cover the services and subjects already
 * enrolled, with exam chips grouped under each subject. The selectable service and subject rows
 * report real selection changes through a SelectionChanged callback set by whoever builds them, so
 * a consumer can react to each toggle without subscribing to PropertyChanged. Service amounts are
 * formatted as whole numbers followed by FCFA.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using LiveChartsCore.SkiaSharpView.WPF;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Selectable exam row, shown as a chip inside the subject exam picker.
/// The chip carries no amount.
/// </summary>
public sealed class EnrollableExamRowViewModel : ViewModelBase
{
    public long   ExamId      { get; }
    public string ExamName    { get; }
    public string SessionName { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Unlike the service and subject rows, selecting an exam only raises PropertyChanged; no
        // callback runs.
        set => SetField(ref _isSelected, value);
    }

    public EnrollableExamRowViewModel(long examId, string examName, string sessionName)
    {
        ExamId      = examId;
        ExamName    = examName;
        SessionName = sessionName;
    }
}

/// <summary>
/// Selectable service registration in the enrollment picker. Compulsory services
/// start selected and cannot be toggled.
/// </summary>
public sealed class EnrollableServiceRowViewModel : ViewModelBase
{
    public long   ServiceRegistrationId { get; }
    public long   ServiceId            { get; }
    public string ServiceName          { get; }
    public string Description          { get; }
    public long   ServiceAmount        { get; }
    public bool   IsCompulsory         { get; }
    /// <summary>
    /// N0 groups digits and drops decimals in the current culture, so 25000 shows as "25,000 FCFA"
    /// under en-US.
    /// </summary>
    public string AmountDisplay        => $"{ServiceAmount:N0} FCFA";
    public bool   CanToggle            => !IsCompulsory;

    /// <summary>Raised with the new value whenever the selection actually changes.</summary>
    public Action<bool>? SelectionChanged { get; set; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback runs only when the value actually changes, so setting the same value
            // again does nothing.
            if (SetFieldBool(ref _isSelected, value))
                SelectionChanged?.Invoke(value);
        }
    }

    public EnrollableServiceRowViewModel(ServiceRegistration reg, string serviceName, string description)
    {
        ServiceRegistrationId = reg.Id;
        ServiceId            = reg.ServiceId;
        ServiceName          = serviceName;
        Description          = description;
        ServiceAmount        = reg.ServiceAmount;
        IsCompulsory         = reg.IsCompulsory;
        // The backing field is set directly, so a compulsory row starts selected without firing
        // PropertyChanged or SelectionChanged during construction.
        _isSelected          = reg.IsCompulsory;
    }

    /// <summary>
    /// Works like SetField but also reports whether the value changed, which the setter uses to
    /// decide whether to run SelectionChanged.
    /// </summary>
    private bool SetFieldBool(ref bool field, bool value, [CallerMemberName] string? name = null)
    {
        if (field == value)
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

/// <summary>
/// Displays an enrollable subject for a student's current class —
/// shown in a right-hand "+ Add subject" picker.
/// </summary>
public sealed class EnrollableSubjectRowViewModel : ViewModelBase
{
    private string _subjectTitle;
    private string? _teacherName;

    public long   SubjectId    { get; }
    public string SubjectCode  { get; }
    public int    Coefficient  { get; }

    public string SubjectTitle
    {
        get => _subjectTitle;
        private set => SetField(ref _subjectTitle, value);
    }

    /// <summary>Name of the first subject teacher, or null/empty when the subject has none.</summary>
    public string? TeacherName
    {
        get => _teacherName;
        // HasTeacher is derived and has no field, so its change is announced every time
        // TeacherName is set.
        private set { SetField(ref _teacherName, value); OnPropertyChanged(nameof(HasTeacher)); }
    }

    /// <summary>True when the subject has a teacher (shows the subline in the UI).</summary>
    public bool HasTeacher => !string.IsNullOrWhiteSpace(TeacherName);

    /// <summary>Updates the teacher name shown under the subject.</summary>
    public void UpdateTeacher(string? name) => TeacherName = name;

    public EnrollableSubjectRowViewModel(SubjectRegistrationDetailDto dto, string? teacherName)
    {
        SubjectId    = dto.SubjectId;
        _subjectTitle = dto.SubjectTitle;
        SubjectCode  = dto.SubjectCode;
        Coefficient  = dto.Coefficient;
        // The fields are written directly, so construction raises no notifications.
        _teacherName = teacherName;
    }

    /// <summary>Raised with the new value whenever the selection actually changes.</summary>
    public Action<bool>? SelectionChanged { get; set; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // As with service rows, the callback fires only when the value really flips.
            if (SetFieldBool(ref _isSelected, value))
                SelectionChanged?.Invoke(value);
        }
    }

    private bool SetFieldBool(ref bool field, bool value, [CallerMemberName] string? name = null)
    {
        if (field == value)
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

/// <summary>
/// Displays an existing service enrollment record for the right-hand
/// display panel of the enrollment wizard.
/// </summary>
public sealed class EnrolledServiceRowViewModel : ViewModelBase
{
    public long   Id                   { get; }
    public long   ServiceRegistrationId { get; }
    public string ServiceName          { get; }
    public string Description          { get; }
    public long   ServiceAmount        { get; }
    public bool   IsCompulsory         { get; }
    public string AmountDisplay        => $"{ServiceAmount:N0} FCFA";
    /// <summary>
    /// Compulsory enrollments cannot be dropped.
    /// </summary>
    public bool   CanDrop              => !IsCompulsory;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public EnrolledServiceRowViewModel(ServiceEnrollmentDetailDto dto)
    {
        Id                   = dto.Id;
        ServiceRegistrationId = dto.ServiceRegistrationId;
        ServiceName          = dto.ServiceName;
        Description          = dto.Description;
        ServiceAmount        = dto.ServiceAmount;
        IsCompulsory         = dto.IsCompulsory;
    }
}

/// <summary>
/// Displays an enrolled subject in the right-hand display panel,
/// grouping its exam enrollments under one expandable subject entry.
/// </summary>
public sealed class EnrolledSubjectRowViewModel : ViewModelBase
{
    public long     SubjectId   { get; }
    public string   SubjectTitle { get; }
    public string   SubjectCode  { get; }
    public int      Coefficient  { get; }
    public string?  TeacherName  { get; }
    public bool     HasTeacher   => !string.IsNullOrWhiteSpace(TeacherName);

    /// <summary>Maps exam ID → enrollment ID.</summary>
    public Dictionary<long, long> ExamEnrollmentIds { get; } = new();

    /// <summary>One chip per exam enrolled under this subject.</summary>
    public ObservableCollection<EnrolledExamChipViewModel> ExamChips { get; } = new();

    public EnrolledSubjectRowViewModel(long subjectId, string subjectTitle, string subjectCode,
        int coefficient, string? teacherName)
    {
        SubjectId    = subjectId;
        SubjectTitle = subjectTitle;
        SubjectCode  = subjectCode;
        Coefficient  = coefficient;
        TeacherName  = teacherName;
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}

/// <summary>One exam chip shown in an enrolled-subject display row.</summary>
public sealed class EnrolledExamChipViewModel
{
    public long   EnrollmentId  { get; }
    public string ExamName      { get; }
    public string SessionName   { get; }

    public EnrolledExamChipViewModel(long enrollmentId, string examName, string sessionName)
    {
        EnrollmentId = enrollmentId;
        ExamName     = examName;
        SessionName  = sessionName;
    }
}
