/*
 * Builds the display state for one student's details form from a StudentWithClassDto. It copies
 * the student's identity fields into read-only properties and works out an accent brush, a photo
 * path and whether that photo exists, all once. It then creates three section view models for
 * enrollment, billed services and parents, passes each the student id, the class id or the current
 * academic year and the repositories it needs, and starts each one loading. A fixed list of five
 * report entries backs a preview command. That command takes the selected entry's code, wraps the
 * stored dto fields in a single-source query and passes it to the matching report helper, while a
 * busy flag allows only one preview at a time.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Controls;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;
using System.Windows;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Keeps the dto for its whole life, and every header value and report source reads from it, so the
/// form shows the student as the dto held them when the form was opened.
/// </summary>
public class StudentDetailsViewModel : ViewModelBase
{
    private readonly StudentWithClassDto _dto;
    private readonly ISchoolContext _schoolContext;
    private readonly ICourseEnrollmentRepository _enrollmentRepo;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// True while a preview runs; both the command's can-execute test and the guard inside
    /// PreviewSelectedReportAsync read it.
    /// </summary>
    private bool _isReportBusy;
    private ReportMenuItem? _selectedReport;

    // ---------- Header card data ----------
    public string FullName { get; }
    public string StudentCode { get; }
    public string ClassName { get; }
    public string ClassCode { get; }
    public string OptionName { get; }
    public string Gender { get; }
    public string DateOfBirth { get; }
    public bool IsNewStudent { get; }

    // ---------- Avatar data ----------
    public string Initials { get; }
    public Brush AccentBrush { get; }
    public string PhotoPath { get; }

    /// <summary>
    /// Checked only once, in the constructor, so a photo file added or removed later is not seen
    /// until a new instance is built. When false, every report receives a null photo path instead
    /// of the path to a missing file.
    /// </summary>
    public bool HasPhoto { get; }

    // ---------- Enrollment ----------
    public StudentDetailsEnrollmentViewModel EnrollmentViewModel { get; }

    // ---------- Services ----------
    public StudentDetailsServicesViewModel   ServicesViewModel   { get; }
    /// <summary>
    /// Only a visibility flag: ServicesViewModel is built and told to load whether or not this is
    /// true.
    /// </summary>
    public bool                              CanSeeServices      { get; }

    // ---------- Parents ----------
    public StudentDetailsParentsViewModel ParentsViewModel { get; }

    public bool IsReportBusy
    {
        get => _isReportBusy;
        private set => SetField(ref _isReportBusy, value);
    }

    /// <summary>
    /// Each entry's code must match one of the case labels in PreviewSelectedReportAsync; an entry
    /// with any other code could be selected but would preview nothing.
    /// </summary>
    public ObservableCollection<ReportMenuItem> AvailableReports { get; }

    public ReportMenuItem? SelectedReport
    {
        get => _selectedReport;
        set => SetField(ref _selectedReport, value);
    }

    // ---------- Help ----------
    public ICommand OpenHelpCommand { get; }
    public ICommand PreviewSelectedReportCommand { get; }

    // dto不能为null
    // enrollmentRepo 课程与选修成绩读取
    // subjectRegRepo, examRegRepo, teacherRepo, subjectRepo 选修展开树所需的科目登记、学期考试登记、科目教师名与科目元数据读取
    // localization, 语言服务，详情页翻译文本使用
    // session, 当前登录账号，服务计费页按财务权限决定是否显示
    // serviceRegRepo, serviceEnrollmentRepo, serviceRepo 学生服务明细读取
    public StudentDetailsViewModel(StudentWithClassDto dto, IParentRepository parentRepo, IUserRepository userRepo, ISchoolContext schoolContext, ILocalizationService localization, ISubjectRegistrationRepository subjectRegRepo, IExamRegistrationRepository examRegRepo, ICourseEnrollmentRepository enrollmentRepo, ISubjectTeacherRepository teacherRepo, ISubjectRepository subjectRepo, IServiceRegistrationRepository serviceRegRepo, IServiceEnrollmentRepository serviceEnrollmentRepo, IServiceRepository serviceRepo, IUserSessionService session)
    {
        // Both are read further down, so a null fails here with its parameter name rather than
        // with a null reference later.
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(session);

        _dto = dto;
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _enrollmentRepo = enrollmentRepo ?? throw new ArgumentNullException(nameof(enrollmentRepo));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        FullName = dto.FullName;
        StudentCode = dto.StudentCode;
        ClassName = dto.ClassName;
        ClassCode = dto.ClassCode;
        OptionName = dto.OptionName;
        Gender = dto.Gender;
        DateOfBirth = dto.DateOfBirth;
        IsNewStudent = dto.IsNewStudent;
        Initials = dto.Initials;

        // ---------- Initials + Gradients ----------
        AccentBrush = AccentBrushPalette.Resolve(dto.StudentId);
        // The path is built from the student code alone and may point to a file that does not
        // exist; HasPhoto records whether it does.
        PhotoPath = StudentRowViewModel.ResolvePhotoPath(dto.StudentCode);
        HasPhoto = File.Exists(PhotoPath);

        // ---------- Enrollment ----------
        EnrollmentViewModel = new StudentDetailsEnrollmentViewModel(
            dto.StudentId, dto.ClassId,
            schoolContext.CurrentAcademicYearId, dto.FullName,
            subjectRegRepo, examRegRepo, enrollmentRepo, teacherRepo, subjectRepo, schoolContext, localization);

        // ---------- Services ----------
        CanSeeServices = FinanceVisibility.CanSeeServices(session);
        ServicesViewModel = new StudentDetailsServicesViewModel(
            dto.StudentId, dto.ClassId,
            schoolContext.CurrentAcademicYearId, dto.FullName,
            serviceRegRepo, serviceEnrollmentRepo, serviceRepo, schoolContext, localization);

        // ---------- Parents ----------
        ParentsViewModel = new StudentDetailsParentsViewModel(
            dto.StudentId, dto.FullName,
            parentRepo, userRepo, schoolContext, localization);

        // Report codes are fixed strings used for dispatch; only the display names go through the
        // localization service.
        AvailableReports = new ObservableCollection<ReportMenuItem>
        {
            new ReportMenuItem("AdmissionLetter", localization.Translate("StudentDetails_Report_AdmissionLetter", "Admission Letter")),
            new ReportMenuItem("StudentAttendance", localization.Translate("StudentDetails_Report_Attendance", "School Attendance Letter")),
            new ReportMenuItem("StudentFormB", localization.Translate("StudentDetails_Report_FormB", "Student Form B")),
            new ReportMenuItem("AccessCard", localization.Translate("StudentDetails_Report_AccessCard", "Access Card")),
            new ReportMenuItem("StudentIdCard", localization.Translate("StudentDetails_Report_IdCard", "Student ID Card"))
        };
        // Starts on the admission letter so the preview command can run before the user picks
        // anything.
        SelectedReport = AvailableReports[0];

        // The can-execute test mirrors the guard at the top of PreviewSelectedReportAsync.
        PreviewSelectedReportCommand = new AsyncRelayCommand(
            _ => PreviewSelectedReportAsync(),
            _ => !IsReportBusy && SelectedReport is not null);

        // Each section fetches its own data through the repositories it was given; this view model
        // reads none of their results.
        EnrollmentViewModel.LoadAsync();
        ServicesViewModel.LoadAsync();
        ParentsViewModel.LoadAsync();

        // ---------- Help ----------
        OpenHelpCommand = new RelayCommand(_ =>
        {
            (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.student-details");
        });
    }

    // ---------- Report previews ----------
    private async Task PreviewSelectedReportAsync()
    {
        // Repeats the can-execute test, so a second call while a preview is still running returns
        // at once.
        if (IsReportBusy || SelectedReport is null)
            return;

        // Set before the first await so that any call arriving during the preview sees it; the
        // finally block clears it on success, on error and when no case matches.
        IsReportBusy = true;
        try
        {
            // A code with no matching case falls through without previewing anything, and the busy
            // flag is still cleared.
            switch (SelectedReport.Code)
            {
                case "AdmissionLetter":
                    await PreviewAdmissionLetterAsync();
                    break;
                case "StudentAttendance":
                    await PreviewAttendanceAsync();
                    break;
                case "StudentFormB":
                    await PreviewFormBAsync();
                    break;
                case "AccessCard":
                    await PreviewAccessCardAsync();
                    break;
                case "StudentIdCard":
                    await PreviewIdCardAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure in a preview is shown as a warning with its message and is not rethrown,
            // so the form stays open and usable.
            MessageBox.Show(ex.Message, "Report Preview", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsReportBusy = false;
        }
    }

    private Task PreviewAdmissionLetterAsync() =>
        PreviewCertificateAsync(StudentLetterReports.Admission);

    private Task PreviewAttendanceAsync() =>
        PreviewCertificateAsync(StudentLetterReports.Attendance);

    /// <summary>
    /// The admission and attendance letters share this source record; the kind argument alone
    /// decides which letter StudentLetterReports produces.
    /// </summary>
    private Task PreviewCertificateAsync(StudentLetterKind kind)
    {
        var source = new StudentLetterSource(
            FullName: _dto.FullName,
            StudentCode: _dto.StudentCode,
            ClassName: _dto.ClassName,
            OptionName: _dto.OptionName,
            DateOfBirth: _dto.DateOfBirth,
            PlaceOfBirth: _dto.PlaceOfBirth,
            GovUniqueId: _dto.GovUniqueIdentifier,
            Gender: _dto.Gender,
            PhotoPath: HasPhoto ? PhotoPath : null,
            StudentId: _dto.StudentId);

        // The single-source query holds only this student, so the preview covers exactly one
        // record.
        return StudentLetterReports.PreviewAsync(App.Services, kind, new SingleSourceQuery<StudentLetterSource>(source));
    }

    /// <summary>
    /// Unlike the letters and cards, Form B receives the class id and no photo, birth or government
    /// identifier fields.
    /// </summary>
    private Task PreviewFormBAsync() =>
        StudentMarkReports.PreviewFormBAsync(App.Services, new SingleSourceQuery<FormBStudentSource>(new FormBStudentSource(
            StudentId: _dto.StudentId,
            ClassId: _dto.ClassId,
            FullName: _dto.FullName,
            StudentCode: _dto.StudentCode,
            ClassName: _dto.ClassName,
            OptionName: _dto.OptionName)));

    /// <summary>
    /// The access card and the ID card build identical sources and differ only in the layout
    /// constant passed first, so a field added to one should normally be added to both.
    /// </summary>
    private Task PreviewAccessCardAsync() =>
        StudentCardReports.PreviewAsync(App.Services, StudentCardReports.AccessCard, new SingleSourceQuery<StudentCardSource>(new StudentCardSource(
            FullName: _dto.FullName,
            StudentCode: _dto.StudentCode,
            ClassName: _dto.ClassName,
            DateOfBirth: _dto.DateOfBirth,
            PlaceOfBirth: _dto.PlaceOfBirth,
            Gender: _dto.Gender,
            PhotoPath: HasPhoto ? PhotoPath : null,
            GovUniqueId: _dto.GovUniqueIdentifier,
            StudentId: _dto.StudentId)), batch: false);

    private Task PreviewIdCardAsync() =>
        StudentCardReports.PreviewAsync(App.Services, StudentCardReports.IdCard, new SingleSourceQuery<StudentCardSource>(new StudentCardSource(
            FullName: _dto.FullName,
            StudentCode: _dto.StudentCode,
            ClassName: _dto.ClassName,
            DateOfBirth: _dto.DateOfBirth,
            PlaceOfBirth: _dto.PlaceOfBirth,
            Gender: _dto.Gender,
            PhotoPath: HasPhoto ? PhotoPath : null,
            GovUniqueId: _dto.GovUniqueIdentifier,
            StudentId: _dto.StudentId)), batch: false);
}
