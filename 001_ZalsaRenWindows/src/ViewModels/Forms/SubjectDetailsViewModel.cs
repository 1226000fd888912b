/*
 * Holds the fixed header values of one subject registration and builds the teachers and
 * competences sections for it from the same registration id and school context. The header values
 * are stored exactly as passed and never change, while each section manages its own data. Building
 * this object also builds the competences section, whose constructor starts loading its sessions
 * and competences straight away.
 */
using System;
using System.Windows.Input;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Backs the "Subject Details" window.
///
/// Provides a read-only header summary of a subject registration and
/// composites the two editable child sections — teachers and competences —
/// into a single window.
/// </summary>
public class SubjectDetailsViewModel : ViewModelBase
{
    /// <summary>ID of the <c>subject_registrations</c> row shown/edited.</summary>
    public long SubjectRegistrationId { get; }
    /// <summary>Subject title shown in the header.</summary>
    public string SubjectTitle { get; }
    /// <summary>Subject code shown in the header.</summary>
    public string SubjectCode { get; }
    /// <summary>Denormalized class name shown in the header.</summary>
    public string ClassName { get; }
    /// <summary>Denormalized subject-category name shown in the header.</summary>
    public string CategoryName { get; }
    /// <summary>Denormalized option code shown in the header.</summary>
    public string OptionCode { get; }
    /// <summary>Subject coefficient shown in the header.</summary>
    public int Coefficient { get; }
    /// <summary>Total mark shown in the header, or <c>null</c> when not set.</summary>
    public int? TotalMark { get; }

    /// <summary>Inner view model for the teacher assignments section.</summary>
    public SubjectTeachersFormViewModel TeachersViewModel { get; }

    /// <summary>Inner view model for the competences section.</summary>
    public SubjectCompetencesFormViewModel CompetencesViewModel { get; }

    /// <summary>Opens the help topic for this screen.</summary>
    public ICommand OpenHelpCommand { get; }

    /// <summary>Wires repositories and initializes child view models.</summary>
    public SubjectDetailsViewModel(
        ISubjectTeacherRepository    teacherRepo,
        IUserRepository              userRepo,
        IEmployeeRepository          employeeRepo,
        IIdGenerator                 idGenerator,
        ISubjectCompetenceRepository competenceRepo,
        ISessionRepository           sessionRepo,
        ISchoolContext               schoolContext,
        long                         subjectRegistrationId,
        string                       subjectTitle,
        string                       subjectCode,
        string                       className,
        long                         classId,
        long                         academicYearId,
        string                       categoryName,
        string                       optionCode,
        int                          coefficient,
        int?                         totalMark)
    {
        // All dependencies are checked here before either section is built, so a missing one fails
        // before any loading starts.
        if (teacherRepo is null) throw new ArgumentNullException(nameof(teacherRepo));
        if (userRepo is null) throw new ArgumentNullException(nameof(userRepo));
        if (employeeRepo is null) throw new ArgumentNullException(nameof(employeeRepo));
        if (idGenerator is null) throw new ArgumentNullException(nameof(idGenerator));
        if (competenceRepo is null) throw new ArgumentNullException(nameof(competenceRepo));
        if (sessionRepo is null) throw new ArgumentNullException(nameof(sessionRepo));
        if (schoolContext is null) throw new ArgumentNullException(nameof(schoolContext));
        // Header values are stored without null checks; a null title or name is kept as null.
        SubjectRegistrationId = subjectRegistrationId;
        SubjectTitle          = subjectTitle;
        SubjectCode           = subjectCode;
        ClassName             = className;
        CategoryName          = categoryName;
        OptionCode            = optionCode;
        Coefficient           = coefficient;
        // TotalMark stays null when not set; Coefficient is kept as passed, with no range check.
        TotalMark             = totalMark;

        // The teachers section gets the academic year id passed in here, while the competences
        // section reads the current year from the school context when it loads sessions, so the
        // two can differ if the passed year is not the current one.
        TeachersViewModel = new SubjectTeachersFormViewModel(
            teacherRepo, schoolContext, userRepo, employeeRepo, idGenerator,
            subjectRegistrationId, subjectTitle, subjectCode, classId, academicYearId);

        // The competences section receives the class id but no academic year id, and starts its
        // own load as soon as it is constructed.
        CompetencesViewModel = new SubjectCompetencesFormViewModel(
            competenceRepo, sessionRepo, schoolContext,
            subjectRegistrationId, subjectTitle, subjectCode, classId);

        // The help service is resolved each time the command runs; when none is registered, the
        // command does nothing.
        OpenHelpCommand = new RelayCommand(_ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)
            ?.OpenTo("forms.subject-details"));
    }
}
