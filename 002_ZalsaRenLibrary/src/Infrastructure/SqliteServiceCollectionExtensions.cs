/*
 * Registers the school system's database access, repositories and services as singletons, mostly
 * through factory lambdas that pull their dependencies from the service provider. Most
 * repositories share the same three singletons: IDataAccess, IIdGenerator and ISyncTracker.
 * Factories run only when a service is first resolved, so services can be registered after the
 * ones that depend on them. The Default connection string and the UpdateSettings and SyncSettings
 * sections are read once, during this call. The SyncSettings mode decides which single
 * ISyncTransport gets registered, and the photo and synchronisation services are built around that
 * transport.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Content;
using ZalsaRen.Library.Services.Finance;
using ZalsaRen.Library.Services.MarkCompletion;
using ZalsaRen.Library.Services.MarkSheets;
using ZalsaRen.Library.Services.Payroll;
using ZalsaRen.Library.Services.ReportCard;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.Broadsheet;
using ZalsaRen.Library.Services.Photos;
using ZalsaRen.Library.Services.Preferences;
using ZalsaRen.Library.Services.Students;
using ZalsaRen.Library.Services.Transcript;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Services.Updates;
using ZalsaRen.Library.Services.Timetable.Scheduling;
using ZalsaRen.Library.Repositories;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.Updates;
using System.Net.Http;


namespace ZalsaRen.Library.Infrastructure;

/// <summary>
/// Static holder for the registration extension and its time-offset helper; it keeps no state of
/// its own.
/// </summary>
public static class SqliteServiceCollectionExtensions
{
    /// <summary>
    /// Must be called after the Default connection string is in configuration. It returns the same
    /// collection so calls can be chained. Only the connection string and the update and sync
    /// sections are read here; everything else waits until a service is first resolved.
    /// </summary>
    public static IServiceCollection AddSqliteDataAccess(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The throw happens before anything is added, so a failed call leaves the collection
        // unchanged.
        var connStr = configuration.GetConnectionString("Default")
            ?? throw new InvalidOperationException(
                "ConnectionStrings:Default is not set. Call DatabaseHelper.InitializeDatabase and inject the connection string before registering services.");

        // The lambda captures connStr as read at this moment, so later changes to configuration do
        // not reach the connection factory.
        services.AddSingleton<IDbConnectionFactory>(_ => new SqliteConnectionFactory(connStr));
        // SqliteDataAccess receives the whole configuration rather than connStr and reads what it
        // needs itself. It is a separate singleton from the connection factory above.
        services.AddSingleton<IDataAccess>(_ => new SqliteDataAccess(configuration));


        // Type-mapped registration lets the container pick the constructor and resolve its
        // parameters. Unlike the explicit factories, a constructor change here needs no edit in
        // this method.
        services.AddSingleton<ISchoolRepository,SchoolRepository>();


        // Typical repository wiring with the shared data access, id generator and sync tracker.
        // Those last two are registered further down, which works because this lambda runs only on
        // first resolution.
        services.AddSingleton<IClassRepository>(sp => new ClassRepository(sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IOptionRepository>(sp => new OptionRepository(
          sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IDepartmentRepository>(sp => new DepartmentRepository(
              sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));


        services.AddSingleton<IStudentRepository>(sp => new StudentRepository(sp.GetRequiredService<IDataAccess>(),
               sp.GetRequiredService<IIdGenerator>(),sp.GetRequiredService<ISyncTracker>()));

        // The user, role-application and role repositories are also built by constructor
        // selection, so whatever their constructors ask for must be registered somewhere in the
        // container.
        services.AddSingleton<IUserRepository,UserRepository>();
        services.AddSingleton<IRoleApplicationRepository, RoleApplicationRepository>();
        services.AddSingleton<IRoleRepository,RoleRepository>();
        

        services.AddSingleton<IParentRepository>(sp => new ParentRepository(sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        // The logger is fetched with GetService, so the repository receives null when logging is
        // not set up. The mark-deadline repository and the school clock are required, so resolving
        // enrolments also builds the clock from configuration.
        services.AddSingleton<ICourseEnrollmentRepository>(sp => new CourseEnrollmentRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<CourseEnrollmentRepository>>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IMarkDeadlineRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ISchoolClock>()));

        // Mark history needs only data access. It gets no id generator and no sync tracker, unlike
        // most repositories here.
        services.AddSingleton<IMarkHistoryRepository>(sp => new MarkHistoryRepository(sp.GetRequiredService<IDataAccess>()));

        // The payroll history repository has an optional logger like the enrolment repository.
        // Several payroll repositories below also take it as a dependency.
        services.AddSingleton<IPayrollHistoryRepository>(sp => new PayrollHistoryRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<PayrollHistoryRepository>>()));

        // Resolving the mark-sheet service pulls in the enrolment repository and, through it, the
        // mark-deadline repository and school clock.
        services.AddSingleton<IMarkSheetService>(sp => new MarkSheetService(
            sp.GetRequiredService<ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ISubjectRegistrationRepository>(),
            sp.GetRequiredService<IExaminationRepository>(),
            sp.GetRequiredService<IClassRepository>(),
            sp.GetRequiredService<ITeachingScopeService>()));

        // The fee repository and discount repository it needs are registered later in this method.
        // Lazy factories make that order harmless.
        services.AddSingleton<IFeeCollectionService>(sp => new FeeCollectionService(
            sp.GetRequiredService<ICollectionRepository>(),
            sp.GetRequiredService<ISchoolFeeRepository>(),
            sp.GetRequiredService<IFeeRepository>(),
            sp.GetRequiredService<IDiscountRepository>()));



        services.AddSingleton<INavigationRepository, NavigationRepository>();

        services.AddSingleton<IFeeRepository>(sp => new FeeRepository(sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        // SchoolFeeRepository is built by the container's constructor selection, unlike the
        // neighbouring fee repositories that have explicit factories.
        services.AddSingleton<ISchoolFeeRepository, SchoolFeeRepository>();

        services.AddSingleton<IAccountRepository>(sp => new AccountRepository(sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));
        // The collection repository also takes IWriterContext, the same singleton instance the id
        // generator and student-code generator receive.
        services.AddSingleton<ICollectionRepository>(sp => new CollectionRepository(sp.GetRequiredService<IDataAccess>(),
                   sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>(), sp.GetRequiredService<IWriterContext>()));
        services.AddSingleton<IPaymentRepository>(sp => new PaymentRepository(sp.GetRequiredService<IDataAccess>(),
                   sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));
        services.AddSingleton<IServiceRepository>(sp => new ServiceRepository(sp.GetRequiredService<IDataAccess>(),
                   sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));
        services.AddSingleton<IServiceRegistrationRepository>(sp => new ServiceRegistrationRepository(sp.GetRequiredService<IDataAccess>(),
                   sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));
        services.AddSingleton<IServiceEnrollmentRepository>(sp => new ServiceEnrollmentRepository(sp.GetRequiredService<IDataAccess>(),
                   sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ISessionRepository>(sp => new SessionRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IExaminationRepository>(sp => new ExaminationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IExamRegistrationRepository>(sp => new ExamRegistrationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ISubjectRepository>(sp => new SubjectRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ISubjectCategoryRepository>(sp => new SubjectCategoryRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));


        services.AddSingleton<ISubjectRegistrationRepository>(sp => new SubjectRegistrationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ISubjectTeacherRepository>(sp => new SubjectTeacherRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ITeachingRequestRepository>(sp => new TeachingRequestRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Every dependency is required except the notification repository. It is fetched with
        // GetService, so the service is built with null when no notification repository is
        // registered.
        services.AddSingleton<ZalsaRen.Library.Services.Academics.ITeachingRequestService>(sp => new ZalsaRen.Library.Services.Academics.TeachingRequestService(
            sp.GetRequiredService<ITeachingRequestRepository>(),
            sp.GetRequiredService<ISubjectRepository>(),
            sp.GetRequiredService<ISubjectRegistrationRepository>(),
            sp.GetRequiredService<ISubjectTeacherRepository>(),
            sp.GetRequiredService<ICourseEnrollmentRepository>(),
            sp.GetRequiredService<IExamRegistrationRepository>(),
            sp.GetRequiredService<IStudentRepository>(),
            sp.GetRequiredService<IClassRepository>(),
            sp.GetRequiredService<IEmployeeRepository>(),
            sp.GetService<ZalsaRen.Library.Repositories.Interfaces.INotificationRepository>()));

        services.AddSingleton<ISubjectCompetenceRepository>(sp => new SubjectCompetenceRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IEmployeeRepository>(sp => new EmployeeRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IDiscountRepository>(sp => new DiscountRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IPromotionRuleRepository>(sp => new PromotionRuleRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IGradeRemarkRepository>(sp => new GradeRemarkRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // The report card service queries IDataAccess directly alongside the two repositories. The
        // transcript service receives this same singleton instance.
        services.AddSingleton<IReportCardService>(sp => new ReportCardService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IGradeRemarkRepository>(),
            sp.GetRequiredService<ISubjectCompetenceRepository>()));
        services.AddSingleton<IBroadsheetService>(sp => new BroadsheetService(
            sp.GetRequiredService<IDataAccess>()));

        // The payroll run service takes the cash payment service registered just below. The cash
        // payment service does not depend back on payroll runs, so resolution has no cycle.
        services.AddSingleton<IPayrollRunService>(sp => new PayrollRunService(
            sp.GetRequiredService<IPayrollPeriodRepository>(),
            sp.GetRequiredService<IPayrollEntryRepository>(),
            sp.GetRequiredService<IEmployeePayProfileRepository>(),
            sp.GetRequiredService<IEmployeeRepository>(),
            sp.GetRequiredService<ISalaryAdvanceRepository>(),
            sp.GetRequiredService<IPayrollHistoryRepository>(),
            sp.GetRequiredService<ICashPaymentService>()));

        services.AddSingleton<ICashPaymentService>(sp => new CashPaymentService(
            sp.GetRequiredService<IPaymentRepository>(),
            sp.GetRequiredService<IPayrollEntryRepository>(),
            sp.GetRequiredService<ISalaryAdvanceRepository>()));

        // The finance report services read through the repositories registered here, so the
        // container builds them by constructor selection.
        services.AddSingleton<IFeeControlService, FeeControlService>();
        services.AddSingleton<IFinanceAnalysisService, FinanceAnalysisService>();
        services.AddSingleton<IStatementsService, StatementsService>();
        services.AddSingleton<IPersonnelReportService, PersonnelReportService>();

        services.AddSingleton<IMarkCompletionService>(sp => new MarkCompletionService(
            sp.GetRequiredService<IDataAccess>()));

        // Unlike the teaching request service, the mark progress service resolves the notification
        // repository with GetRequiredService, so resolving it throws if none is registered.
        services.AddSingleton<IMarkProgressService>(sp => new MarkProgressService(
            sp.GetRequiredService<IMarkCompletionService>(),
            sp.GetRequiredService<ITeachingScopeService>(),
            sp.GetRequiredService<IEmployeeRepository>(),
            sp.GetRequiredService<INotificationRepository>()));

        // The class transfer service gets the sync tracker but no id generator, so it works on
        // data access directly.
        services.AddSingleton<IClassTransferService>(sp => new ClassTransferService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ITranscriptService>(sp => new TranscriptService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IReportCardService>(),
            sp.GetRequiredService<IGradeRemarkRepository>()));

        // The report type and report design repositories take only data access, with no id
        // generator or sync tracker.
        services.AddSingleton<IReportTypeRepository>(sp => new ReportTypeRepository(
            sp.GetRequiredService<IDataAccess>()));

        services.AddSingleton<IReportDesignRepository>(sp => new ReportDesignRepository(
            sp.GetRequiredService<IDataAccess>()));

        services.AddSingleton<IReportPreferenceRepository>(sp => new ReportPreferenceRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IReportDesignOverrideRepository>(sp => new ReportDesignOverrideRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IUserPreferenceRepository>(sp => new UserPreferenceRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IUserWhatsAppRepository>(sp => new UserWhatsAppRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // The drop service combines raw data access with the enrolment and exemption repositories.
        // It also receives the id generator and sync tracker itself.
        services.AddSingleton<ICourseEnrolmentDropService>(sp => new CourseEnrolmentDropService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ISubjectExemptionRepository>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IExamSetupService>(sp => new ExamSetupService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISessionRepository>(),
            sp.GetRequiredService<IExaminationRepository>(),
            sp.GetRequiredService<IExamRegistrationRepository>()));

        services.AddSingleton<IQuickEnrolmentService>(sp => new QuickEnrolmentService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ITeachingScopeService>(),
            sp.GetRequiredService<ICourseEnrollmentRepository>()));

        services.AddSingleton<ISubjectExemptionRepository>(sp => new SubjectExemptionRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IMarkDeadlineRepository>(sp => new MarkDeadlineRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // SchoolOffsetHours is called inside the lambda, so the offset is read when the clock is
        // first resolved. The single clock is then shared by the enrolment repository, the mark
        // window service and the deadline notifier.
        services.AddSingleton<ISchoolClock>(_ =>
            new SchoolClock(SchoolOffsetHours(configuration)));

        // The mark window service and the deadline notifier below use the same deadline repository
        // and clock instances, so both see the same time.
        services.AddSingleton<IMarkWindowService>(sp => new MarkWindowService(
            sp.GetRequiredService<IMarkDeadlineRepository>(),
            sp.GetRequiredService<ISchoolClock>()));

        // The deadline notifier reads the years, and the mark progress service above writes
        // notifications; both repositories take data access and the id generator only.
        services.AddSingleton<IAcademicYearRepository>(sp => new AcademicYearRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>()));
        services.AddSingleton<INotificationRepository>(sp => new NotificationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>()));

        services.AddSingleton<IMarkDeadlineNotifier>(sp => new MarkDeadlineNotifier(
            sp.GetRequiredService<IMarkDeadlineRepository>(),
            sp.GetRequiredService<IExaminationRepository>(),
            sp.GetRequiredService<IAcademicYearRepository>(),
            sp.GetRequiredService<ISchoolClock>()));

        services.AddSingleton<ISchoolSettingRepository>(sp => new SchoolSettingRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Visibility comes from two sources: the per-user preference repository and the
        // school-wide setting repository.
        services.AddSingleton<ISummaryVisibility>(sp =>
            new SummaryVisibilityService(
                sp.GetRequiredService<IUserPreferenceRepository>(),
                sp.GetRequiredService<ISchoolSettingRepository>()));

        services.AddSingleton<ISigningKeyRepository>(sp => new SigningKeyRepository(
                   sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IDocumentIssueRepository>(sp => new DocumentIssueRepository(
                   sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        // DocumentVerificationOptions is optional. GetService passes null when no options object
        // has been registered.
        services.AddSingleton<IDocumentVerificationService>(sp => new DocumentVerificationService(
                   sp.GetRequiredService<ISigningKeyRepository>(), sp.GetRequiredService<IDocumentIssueRepository>(),
                   sp.GetService<DocumentVerificationOptions>()));

        services.AddSingleton<ITimetableTypeRepository>(sp => new TimetableTypeRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ITimeSlotRepository>(sp => new TimeSlotRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ISchoolScheduleSettingsRepository>(sp => new SchoolScheduleSettingsRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ISchoolReportProfileRepository>(sp => new SchoolReportProfileRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        // The post repository takes no sync tracker, unlike the other content repositories.
        services.AddSingleton<IPostRepository>(sp => new PostRepository(
    sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>()));

        services.AddSingleton<IPostService>(sp => new PostService(sp.GetRequiredService<IPostRepository>()));

        services.AddSingleton<ISchoolSignatoryRepository>(sp => new SchoolSignatoryRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ITimetableRepository>(sp => new TimetableRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ITeachingGroupRepository>(sp => new TeachingGroupRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<IRoomRepository>(sp => new RoomRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ITeacherAvailabilityRepository>(sp => new TeacherAvailabilityRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));


        services.AddSingleton<ITimetableEntryRepository>(sp => new TimetableEntryRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<ISyncTracker>()));

        // The snapshot loader is built from six repositories. One instance is shared by conflict
        // detection, repair, suggestion and generation.
        services.AddSingleton<ISchedulingSnapshotLoader>(sp => new SchedulingSnapshotLoader(
            sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITimetableRepository>(),
            sp.GetRequiredService<ITeachingGroupRepository>(),
            sp.GetRequiredService<ITimeSlotRepository>(),
            sp.GetRequiredService<ITeacherAvailabilityRepository>(),
            sp.GetRequiredService<IClassRepository>()));

        // GetServices returns every registered ISoftConstraintRule, or an empty sequence when
        // there are none. The provider itself is passed in as the last argument.
        services.AddSingleton<IConflictDetectionService>(sp => new ConflictDetectionService(
            sp.GetRequiredService<ITimetableEntryRepository>(), sp.GetRequiredService<ISchedulingSnapshotLoader>(),
            sp.GetRequiredService<ITimetableRepository>(), sp.GetRequiredService<ITimetableTypeRepository>(),
            sp.GetServices<ZalsaRen.Library.Services.Timetable.ISoftConstraintRule>(),
            sp));

        // The repair service takes raw data access as well as the entry and timetable repositories
        // and the shared snapshot loader.
        services.AddSingleton<ITimetableRepairService>(sp => new TimetableRepairService(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITimetableRepository>(), sp.GetRequiredService<ISchedulingSnapshotLoader>()));

        services.AddSingleton<ITeacherAvailabilityService>(sp => new TeacherAvailabilityService(
            sp.GetRequiredService<ITeacherAvailabilityRepository>()));

        services.AddSingleton<ITeachingGroupService>(sp => new TeachingGroupService(
            sp.GetRequiredService<ITeachingGroupRepository>(), sp.GetRequiredService<IClassRepository>(),
            sp.GetRequiredService<ISubjectRegistrationRepository>(), sp.GetRequiredService<ISubjectTeacherRepository>()));

        // The timetable service depends on the conflict detection service. The generation service
        // below builds on the timetable service, so resolving generation resolves this whole
        // chain.
        services.AddSingleton<ITimetableService>(sp => new TimetableService(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<ITimetableRepository>(),
            sp.GetRequiredService<ITimetableEntryRepository>(), sp.GetRequiredService<ITeachingGroupRepository>(),
            sp.GetRequiredService<ITimetableTypeRepository>(), sp.GetRequiredService<IClassRepository>(),
            sp.GetRequiredService<IConflictDetectionService>()));

        services.AddSingleton<ITimetableSuggestionService>(sp => new TimetableSuggestionService(
            sp.GetRequiredService<ITimeSlotRepository>(), sp.GetRequiredService<ISchedulingSnapshotLoader>(),
            sp.GetRequiredService<IRoomRepository>(), sp.GetRequiredService<ISubjectTeacherRepository>()));

        services.AddSingleton<ITimetableExportService>(sp => new TimetableExportService(
            sp.GetRequiredService<ITimetableRepository>(), sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITimeSlotRepository>()));

        // The generation service combines the timetable service, time slots, schedule settings,
        // teaching groups and the shared snapshot loader.
        services.AddSingleton<ITimetableGenerationService>(sp => new TimetableGenerationService(
            sp.GetRequiredService<ITimetableService>(), sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITimeSlotRepository>(), sp.GetRequiredService<ISchoolScheduleSettingsRepository>(),
            sp.GetRequiredService<ITeachingGroupRepository>(), sp.GetRequiredService<ISchedulingSnapshotLoader>()));


        // The grade, component, pay profile and period repositories each receive the payroll
        // history repository as a fourth dependency. The entry and advance repositories below do
        // not.
        services.AddSingleton<IPayrollGradeRepository>(sp => new PayrollGradeRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(), sp.GetRequiredService<IPayrollHistoryRepository>()));

        services.AddSingleton<IPayComponentRepository>(sp => new PayComponentRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(), sp.GetRequiredService<IPayrollHistoryRepository>()));

        services.AddSingleton<IEmployeePayProfileRepository>(sp => new EmployeePayProfileRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(), sp.GetRequiredService<IPayrollHistoryRepository>()));

        services.AddSingleton<IPayrollPeriodRepository>(sp => new PayrollPeriodRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(), sp.GetRequiredService<IPayrollHistoryRepository>()));

        services.AddSingleton<IPayrollEntryRepository>(sp => new PayrollEntryRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        services.AddSingleton<ISalaryAdvanceRepository>(sp => new SalaryAdvanceRepository(
            sp.GetRequiredService<IDataAccess>(), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // The school context reads through data access. It feeds both the id generator and the
        // student-code generator.
        services.AddSingleton<ISchoolContext>(sp => new SchoolContext(
            sp.GetRequiredService<IDataAccess>()));

        // The authentication service is built by constructor selection.
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<IWriterContext>(sp => new WriterContext(sp.GetRequiredService<IDataAccess>()));

        // The id generator depends on data access, the school context and the writer context. None
        // of those take IIdGenerator, so resolving it cannot loop back.
        services.AddSingleton<IIdGenerator>(sp => new IdGenerator(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IWriterContext>()));

        services.AddSingleton<ITeachingScopeService>(sp => new TeachingScopeService(
            sp.GetRequiredService<IDataAccess>()));

        // The student-code generator takes the same three dependencies as the id generator.
        services.AddSingleton<IStudentCodeGenerator>(sp => new StudentCodeGenerator(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IWriterContext>()));

        // Update settings are read now, during registration, so the registered object reflects
        // configuration at the time of this call.
        var updateSection = configuration.GetSection("UpdateSettings");
        // FeedUrl becomes the empty string when the key is absent.
        var updateSettings = new UpdateSettings
        {
            FeedUrl = updateSection["FeedUrl"] ?? ""
        };
        // Each TryParse leaves the UpdateSettings default in place when its key is missing or
        // unparsable. For example, Enabled set to "yes" fails bool.TryParse and keeps the default,
        // while "True" or "false" parse regardless of case.
        if (bool.TryParse(updateSection["Enabled"], out var updEnabled)) updateSettings.Enabled = updEnabled;
        if (int.TryParse(updateSection["CheckEveryHours"], out var updHours)) updateSettings.CheckEveryHours = updHours;
        if (int.TryParse(updateSection["MaxKilobytesPerSecond"], out var updKbps)) updateSettings.MaxKilobytesPerSecond = updKbps;
        if (bool.TryParse(updateSection["SkipMeteredConnections"], out var updMetered)) updateSettings.SkipMeteredConnections = updMetered;
        // This registers the instance itself, so every consumer receives this exact object.
        services.AddSingleton(updateSettings);
        // The update service gets its own HttpClient with a five-minute timeout. The client is
        // created when the factory runs, once for the lifetime of the singleton.
        services.AddSingleton<IUpdateService>(sp => new UpdateService(
            new HttpClient { Timeout = TimeSpan.FromMinutes(5) },
            sp.GetRequiredService<UpdateSettings>(),
            sp.GetRequiredService<Func<ReleaseVersion>>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<UpdateService>>()));
        // The downloader uses a separate client with a two-hour timeout, so long downloads are not
        // cut off by the shorter limit used for update checks.
        services.AddSingleton<IUpdateDownloader>(sp => new UpdateDownloader(
            new HttpClient { Timeout = TimeSpan.FromHours(2) },
            sp.GetRequiredService<UpdateSettings>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<UpdateDownloader>>()));
        // The coordinator is registered by its concrete type only, so consumers must request
        // UpdateCoordinator itself rather than an interface.
        services.AddSingleton(sp => new UpdateCoordinator(
            sp.GetRequiredService<IUpdateService>(),
            sp.GetRequiredService<IUpdateDownloader>(),
            sp.GetRequiredService<IUpdateInstaller>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<UpdateCoordinator>>()));

        var syncSection = configuration.GetSection("SyncSettings");
        // Absent keys fall back to the literal defaults written here. For example, a missing Mode
        // gives "Basic" and a missing ConflictResolution gives "LastWriteWins".
        var syncSettings = new SyncSettings
        {
            Mode = syncSection["Mode"] ?? "Basic",
            ApiBaseUrl = syncSection["ApiBaseUrl"] ?? "",
            DeviceId = syncSection["DeviceId"] ?? "",
            ConflictResolution = syncSection["ConflictResolution"] ?? "LastWriteWins"
        };
        // Missing or non-integer values keep the SyncSettings defaults. For example,
        // IntervalSeconds of "abc" leaves IntervalSeconds unchanged.
        if (int.TryParse(syncSection["IntervalSeconds"], out var syncInterval)) syncSettings.IntervalSeconds = syncInterval;
        if (int.TryParse(syncSection["MaxRetries"], out var syncRetries)) syncSettings.MaxRetries = syncRetries;
        if (int.TryParse(syncSection["BatchSize"], out var syncBatch)) syncSettings.BatchSize = syncBatch;
        // A DeviceId that is blank or only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(syncSettings.DeviceId))
        {
            // The fallback id comes from a static machine-id computation, so this step runs during
            // registration, not on resolution.
            syncSettings.DeviceId = ZalsaRen.Library.Services.Licensing.ActivationKeyService.ComputeMachineId();
        }
        // Validate the settings against the remote connection string at startup.
        syncSettings.Validate(configuration.GetConnectionString("Remote"));
        // The settings object is registered after the DeviceId fallback and validation, so every
        // consumer sees the final values.
        services.AddSingleton(syncSettings);
        // Each branch registers exactly one ISyncTransport, so the transport consumers below
        // always resolve the one chosen here.
        if (syncSettings.IsApiMode)
        {
            // This HttpClient has no explicit timeout, so it uses HttpClient's standard default of
            // 100 seconds.
            services.AddSingleton(sp => new ApiSyncTransport(
                new System.Net.Http.HttpClient(),
                sp.GetRequiredService<ZalsaRen.Library.Models.SyncSettings>()));
            // The interface registration forwards to the concrete singleton. Code that asks for
            // ApiSyncTransport and code that asks for ISyncTransport therefore share one instance.
            services.AddSingleton<ISyncTransport>(sp => sp.GetRequiredService<ApiSyncTransport>());
        }
        else if (syncSettings.IsDirectMode)
        {
            // Without a remote connection string, fall back to the null transport
            // instead of failing to start. The transport reaches the central MySQL database
            // through a MySQL data access of its own, which opens the Remote connection string.
            services.AddSingleton<ISyncTransport>(sp =>
                string.IsNullOrWhiteSpace(configuration.GetConnectionString("Remote"))
                    ? new NullSyncTransport()
                    : new DirectDbSyncTransport(
                        new MySQL.MySqlDataAccess(configuration),
                        sp.GetRequiredService<SyncReplayEngine>()));
        }
        else
        {
            // Any mode for which neither IsApiMode nor IsDirectMode is true gets the null
            // transport.
            services.AddSingleton<ISyncTransport, NullSyncTransport>();
        }

        // The path is computed now, under the user's local application data folder plus
        // ZalsaRen. This registration does not create the folder.
        services.AddSingleton(new PhotoFolder(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaRen")));
        // The as-cast yields null when the chosen transport does not implement IPhotoTransport,
        // and the photo sync service is then built with null.
        services.AddSingleton(sp => new PhotoSyncService(sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<PhotoFolder>(), sp.GetRequiredService<SyncSettings>(),
            sp.GetRequiredService<ISyncTransport>() as ZalsaRen.Library.Services.Photos.IPhotoTransport));

        // The synchronisation service brings together the tracker, replay engine, quarantine,
        // settings, transport, photo sync and status service. All of them are singletons, so it
        // shares state with every repository that uses the same tracker.
        services.AddSingleton<ISynchronizationService>(sp => new SynchronizationService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetRequiredService<SyncReplayEngine>(),
            sp.GetRequiredService<SyncQuarantine>(),
            sp.GetRequiredService<SyncSettings>(),
            sp.GetRequiredService<ISyncTransport>(),
            sp.GetRequiredService<PhotoSyncService>(),
            sp.GetRequiredService<ISyncStatusService>()));
        // The bootstrap service uses the same transport and tracker instances as the
        // synchronisation service.
        services.AddSingleton(sp => new SyncBootstrapService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISyncTransport>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetRequiredService<SyncSettings>()));
        // The sync tracker is built by constructor selection. This one instance is handed to
        // almost every repository registered above.
        services.AddSingleton<ISyncTracker, SyncTracker>();
        services.AddSingleton<ISyncStatusService, SyncStatusService>();
        // The replay engine and quarantine are registered by concrete type. The direct transport
        // and the synchronisation service resolve them by that type.
        services.AddSingleton<SyncReplayEngine>();
        services.AddSingleton<SyncQuarantine>();
        // The sync worker is built by constructor selection like the tracker.
        services.AddSingleton<ISyncWorker, SyncWorker>();

        // Nothing has been built yet apart from the settings objects and photo folder; every
        // factory runs on first resolution.
        return services;
    }

    /// <summary>School local-time offset from UTC in hours, read from
    /// School:UtcOffsetHours (valid range -12 to +14). Default +1.</summary>
    private static double SchoolOffsetHours(IConfiguration configuration)
    {
        // The value is null when the key is absent, and TryParse then fails.
        var raw = configuration["School:UtcOffsetHours"];
        // Parsing uses the invariant culture, so "5.5" gives 5.5, while "5,5" fails and falls back
        // to the default. The bounds are inclusive, so -12 and 14 are kept, but "14.5" parses and
        // is then rejected.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var hours)
            && hours >= -12 && hours <= 14)
        {
            return hours;
        }
        // The fallback is returned for a missing, unparsable or out-of-range value alike, so a bad
        // setting never stops startup.
        return 1d;
    }
}
