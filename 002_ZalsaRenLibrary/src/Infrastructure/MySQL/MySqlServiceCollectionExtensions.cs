/*
 * Wires the MySQL-backed data layer into the dependency-injection container in one call made by
 * the host at startup. One data-access object and one connection factory are shared by the whole
 * process. The school context, ID generator, change tracker and every repository and service are
 * created once per request scope, and factory lambdas hand them the shared objects. Most
 * repositories take the same trio of data access, ID generator and change tracker, so all writes
 * in one request draw IDs from one generator and record changes through one tracker. Apart from
 * the connection string, the only setting read is the school's UTC offset, which feeds a single
 * shared clock.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using ZalsaRen.Library.Repositories;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Repositories.Platform;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Services.Timetable.Scheduling;

namespace ZalsaRen.Library.Infrastructure.MySQL;

/// <summary>
/// Holds only the registration method and its offset helper and keeps no state. Calling
/// AddMySqlDataAccess twice adds every registration again, and when a single service is resolved
/// the container uses the last registration added for that type.
/// </summary>
public static class MySqlServiceCollectionExtensions
{
    /// <summary>
    /// Nothing is constructed here except reading the connection string. Each lambda runs only when
    /// its service is first resolved: once per process for singletons and once per scope for scoped
    /// ones. That is why a registration can depend on one added further down, as the course
    /// enrollment repository depends on the mark deadline repository and the school clock near the
    /// end.
    /// </summary>
    public static IServiceCollection AddMySqlDataAccess(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The throw happens during registration. A missing ConnectionStrings:Default entry
        // therefore stops startup before any request is served, instead of failing on the first
        // query.
        var connStr = configuration.GetConnectionString("Default")
                      ?? throw new InvalidOperationException(
                          "ConnectionStrings:Default is not configured. Add a MySQL connection string to appsettings.json.");

        // One data-access instance serves every request for the life of the process. It is built
        // from the whole configuration, and the connection string checked above is passed only to
        // the connection factory on the next line.
        services.AddSingleton<IDataAccess>(_ => new MySqlDataAccess(configuration));
        // The lambda captures the checked connection string, and one connection factory built from
        // it is shared by all scopes.
        services.AddSingleton<IDbConnectionFactory>(_ => new MySqlConnectionFactory(connStr));

        // Per-request school context
        services.AddScoped<ISchoolContext>(sp => new SchoolContext(sp.GetRequiredService<IDataAccess>()));
        // The writer context is a process-wide singleton that the container builds from its
        // constructor. The scoped ID generator, student code generator and collection repository
        // all receive this same instance in every request.
        services.AddSingleton<IWriterContext, ServerWriterContext>();

        // Per-request ID generator
        services.AddScoped<IIdGenerator>(sp => new IdGenerator(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IWriterContext>()));

        // Change-counters, scoped like IIdGenerator (one per request).
        services.AddScoped<ISyncTracker>(sp => new SyncTracker(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>()));

        // Registered by type, so the container chooses the constructor and fills its parameters
        // from the registrations in this method. If no constructor can be satisfied, resolution
        // throws.
        services.AddScoped<IAuthenticationService, AuthenticationService>();

        // Platform-scope repositories & services
        services.AddScoped<IPlatformAdminRepository, PlatformAdminRepository>();
        // Platform repositories registered by type get their constructor arguments from the
        // container, unlike the lambda-based repositories further down, which are handed a fixed
        // set of arguments.
        services.AddScoped<IPlatformSchoolRepository, PlatformSchoolRepository>();
        services.AddScoped<IPlatformUserRepository, PlatformUserRepository>();
        // Depends on the user repository, which is registered further down. This works because the
        // lambda only runs at resolution time. GetRequiredService throws InvalidOperationException
        // when a type has no registration, so every required lookup in this method needs a
        // matching registration in the container.
        services.AddScoped<Services.Platform.IPlatformPasswordResetService>(sp => new Services.Platform.PlatformPasswordResetService(
            sp.GetRequiredService<IPlatformUserRepository>(),
            sp.GetRequiredService<IUserRepository>(),
            null));
        services.AddScoped<IPlatformMonitoringRepository, PlatformMonitoringRepository>();
        services.AddScoped<IUserContactRepository, UserContactRepository>();
        // The logger is fetched with GetService, so the repository receives null instead of
        // resolution failing when logging has not been added to the container. Every optional
        // logger below follows the same pattern.
        services.AddScoped<ISignInFailureRepository>(sp => new SignInFailureRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<SignInFailureRepository>>()));

        // School-scoped academic-year helpers, scoped per request.
        services.AddScoped<IAcademicYearRepository>(sp => new AcademicYearRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>()));

        // A second registration of the concrete SyncTracker, separate from the ISyncTracker one.
        // Each registration has its own factory, so a request that resolves both gets two
        // different tracker instances. Both wrap the scope's single ID generator, and only this
        // concrete instance goes to the provisioning service.
        services.AddScoped<SyncTracker>(sp => new SyncTracker(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>()));

        // School provisioning (platform-admin orchestration: create school + first principal)
        services.AddScoped<Services.Platform.IPlatformProvisioningService>(sp => new Services.Platform.PlatformProvisioningService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IPlatformAdminRepository>(),
            sp.GetRequiredService<IActivityLogRepository>(),
            sp.GetRequiredService<SyncTracker>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<Services.Platform.PlatformProvisioningService>>()));
        // Like the provisioning service above, it takes its logger through GetService, so a
        // container without logging gives it a null logger rather than a resolution error.
        services.AddScoped<Services.Platform.IPlatformAdminAuthenticationService>(sp => new Services.Platform.PlatformAdminAuthenticationService(
            sp.GetRequiredService<IPlatformAdminRepository>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<Services.Platform.PlatformAdminAuthenticationService>>()));

        // Teaching-scope resolver — not token-dependent (no ISchoolContext/IWriterContext).
        services.AddScoped<ZalsaRen.Library.Services.Academics.ITeachingScopeService>(sp => new Services.Academics.TeachingScopeService(
            sp.GetRequiredService<IDataAccess>()));

        // Student master code generator
        services.AddScoped<IStudentCodeGenerator>(sp => new StudentCodeGenerator(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.ISchoolContext>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.IWriterContext>()));

        // Other repositories (school-db runtime only — tokens always carry a school id)
        services.AddScoped<ISchoolRepository, SchoolRepository>();
        // Among the most shared dependencies: the mark sheet, timetable, snapshot loader, teaching
        // group and teaching request services all resolve the class repository. Because it is
        // scoped, they all receive the same instance within one request.
        services.AddScoped<IClassRepository>(sp => new ClassRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Follows the common repository shape: data access, the scope's ID generator and the
        // scope's change tracker. Because both of the latter are scoped, every repository built
        // this way in one request shares one generator and one tracker.
        services.AddScoped<IOptionRepository>(sp => new OptionRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IDepartmentRepository>(sp => new DepartmentRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IStudentRepository>(sp => new StudentRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Registered by type, so the user, role application and role repositories get whatever
        // constructor arguments the container can supply.
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IRoleApplicationRepository, RoleApplicationRepository>();
        services.AddScoped<IRoleRepository, RoleRepository>();
        services.AddScoped<IParentRepository>(sp => new ParentRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Besides the usual trio it takes the mark deadline repository and the singleton school
        // clock, both registered near the end of this method. A scoped service may hold a
        // singleton like the clock, but a singleton must never hold a scoped service, because that
        // would pin one request's instance for the life of the process.
        services.AddScoped<ICourseEnrollmentRepository>(sp => new CourseEnrollmentRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<CourseEnrollmentRepository>>(),
            sp.GetRequiredService<IMarkDeadlineRepository>(),
            sp.GetRequiredService<Services.Academics.ISchoolClock>()));
        // Given only data access, so unlike its neighbours it is not handed the ID generator or
        // the change tracker.
        services.AddScoped<IMarkHistoryRepository>(sp => new MarkHistoryRepository(
            sp.GetRequiredService<IDataAccess>()));
        // This scoped payroll history instance is also given to the payroll grade, pay component,
        // pay profile and period repositories, and to the payroll run service. Within one request
        // they all share it.
        services.AddScoped<IPayrollHistoryRepository>(sp => new PayrollHistoryRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<PayrollHistoryRepository>>()));
        // Combines the enrollment, subject registration, examination and class repositories with
        // the teaching-scope resolver. All come from the current scope, so it sees the same
        // repository instances as every other service in that request.
        services.AddScoped<ZalsaRen.Library.Services.MarkSheets.IMarkSheetService>(sp => new ZalsaRen.Library.Services.MarkSheets.MarkSheetService(
            sp.GetRequiredService<ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ISubjectRegistrationRepository>(),
            sp.GetRequiredService<IExaminationRepository>(),
            sp.GetRequiredService<IClassRepository>(),
			sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ITeachingScopeService>()));
        // All four repositories it needs are registered further down. This resolves fine because
        // dependencies are only looked up when this lambda runs.
        services.AddScoped<ZalsaRen.Library.Services.Finance.IFeeCollectionService>(sp => new ZalsaRen.Library.Services.Finance.FeeCollectionService(
            sp.GetRequiredService<ICollectionRepository>(),
            sp.GetRequiredService<ISchoolFeeRepository>(),
            sp.GetRequiredService<IFeeRepository>(),
            sp.GetRequiredService<IDiscountRepository>()));
        services.AddScoped<INavigationRepository, NavigationRepository>();
        services.AddScoped<IAccountRepository>(sp => new AccountRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IFeeRepository>(sp => new FeeRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Constructed by type, so its constructor parameters come from the container rather than
        // from an explicit argument list.
        services.AddScoped<ISchoolFeeRepository, SchoolFeeRepository>();
        // Timetable repositories
        services.AddScoped<ITimetableTypeRepository>(sp => new TimetableTypeRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Time slots are read by the snapshot loader, suggestion, export and generation services.
        // Within a request they all share this one scoped instance.
        services.AddScoped<ITimeSlotRepository>(sp => new TimeSlotRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<ISchoolScheduleSettingsRepository>(sp => new SchoolScheduleSettingsRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Report profiles and signatories
        services.AddScoped<ISchoolReportProfileRepository>(sp => new SchoolReportProfileRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<ISchoolSignatoryRepository>(sp => new SchoolSignatoryRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Timetables, teaching groups, rooms, availability and entries all use the common
        // repository shape. The snapshot loader below reads several of them, and it gets these
        // same scoped instances.
        services.AddScoped<ITimetableRepository>(sp => new TimetableRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<ITeachingGroupRepository>(sp => new TeachingGroupRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IRoomRepository>(sp => new RoomRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<ITeacherAvailabilityRepository>(sp => new TeacherAvailabilityRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<ITimetableEntryRepository>(sp => new TimetableEntryRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Scheduling snapshot loader. Scoped (not Singleton) because every query it runs goes
        // through a scoped repository.
        services.AddScoped<ISchedulingSnapshotLoader>(sp => new SchedulingSnapshotLoader(
            sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITimetableRepository>(),
            sp.GetRequiredService<ITeachingGroupRepository>(),
            sp.GetRequiredService<ITimeSlotRepository>(),
            sp.GetRequiredService<ITeacherAvailabilityRepository>(),
            sp.GetRequiredService<IClassRepository>()));

        // Conflict detection across timetables, with the registered soft-constraint rules.
        services.AddScoped<IConflictDetectionService>(sp => new ConflictDetectionService(
            sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ISchedulingSnapshotLoader>(),
            sp.GetRequiredService<ITimetableRepository>(),
            sp.GetRequiredService<ITimetableTypeRepository>(),
            sp.GetServices<ISoftConstraintRule>(),
            sp));

        services.AddScoped<ITimetableRepairService>(sp => new TimetableRepairService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITimetableRepository>(),
            sp.GetRequiredService<ISchedulingSnapshotLoader>()));

        // Wraps only the availability repository, which is the same scoped instance the snapshot
        // loader reads from.
        services.AddScoped<ITeacherAvailabilityService>(sp => new TeacherAvailabilityService(
            sp.GetRequiredService<ITeacherAvailabilityRepository>()));
        // Draws on classes, subject registrations and subject teachers. The same subject teacher
        // instance also reaches the suggestion and teaching request services in the request.
        services.AddScoped<ITeachingGroupService>(sp => new TeachingGroupService(
            sp.GetRequiredService<ITeachingGroupRepository>(),
            sp.GetRequiredService<IClassRepository>(),
            sp.GetRequiredService<ISubjectRegistrationRepository>(),
            sp.GetRequiredService<ISubjectTeacherRepository>()));

        // The conflict detection service it receives is built from the same scoped snapshot loader
        // and the timetable, entry and type repositories. It is also handed the scope's provider
        // itself and every ISoftConstraintRule registration. GetServices returns an empty sequence
        // when no rule is registered.
        services.AddScoped<ITimetableService>(sp => new TimetableService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ITimetableRepository>(),
            sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITeachingGroupRepository>(),
            sp.GetRequiredService<ITimetableTypeRepository>(),
            sp.GetRequiredService<IClassRepository>(),
            sp.GetRequiredService<IConflictDetectionService>()));

        // Suggestions combine time slots, rooms and subject teachers with the snapshot loader,
        // which itself reads entries, timetables, groups, slots, availability and classes.
        services.AddScoped<ITimetableSuggestionService>(sp => new TimetableSuggestionService(
            sp.GetRequiredService<ITimeSlotRepository>(),
            sp.GetRequiredService<ISchedulingSnapshotLoader>(),
            sp.GetRequiredService<IRoomRepository>(),
            sp.GetRequiredService<ISubjectTeacherRepository>()));

        // Export needs only timetables, their entries and time slots.
        services.AddScoped<ITimetableExportService>(sp => new TimetableExportService(
            sp.GetRequiredService<ITimetableRepository>(),
            sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITimeSlotRepository>()));

        // Generation is given the timetable service, so within one request it shares that
        // service's conflict detection and repositories, alongside its own slot, settings, group
        // and snapshot dependencies.
        services.AddScoped<ITimetableGenerationService>(sp => new TimetableGenerationService(
            sp.GetRequiredService<ITimetableService>(),
            sp.GetRequiredService<ITimetableEntryRepository>(),
            sp.GetRequiredService<ITimeSlotRepository>(),
            sp.GetRequiredService<ISchoolScheduleSettingsRepository>(),
            sp.GetRequiredService<ITeachingGroupRepository>(),
            sp.GetRequiredService<ISchedulingSnapshotLoader>()));
        services.AddScoped<IDiscountRepository>(sp => new DiscountRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // The only repository here that also takes the writer context. It receives the same
        // singleton instance the ID generator uses.
        services.AddScoped<ICollectionRepository>(sp => new CollectionRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetRequiredService<IWriterContext>()));
        services.AddScoped<IPaymentRepository>(sp => new PaymentRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Services catalogue repositories
        services.AddScoped<IServiceRepository>(sp => new ServiceRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IServiceRegistrationRepository>(sp => new ServiceRegistrationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IServiceEnrollmentRepository>(sp => new ServiceEnrollmentRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Session repository
        services.AddScoped<ISessionRepository>(sp => new SessionRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Examination repositories
        services.AddScoped<IExaminationRepository>(sp => new ExaminationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IExamRegistrationRepository>(sp => new ExamRegistrationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Subject reference-data catalogue (subjects / subject_categories / subject_registrations /
        // subject_teachers)
        services.AddScoped<ISubjectRepository>(sp => new SubjectRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<ISubjectCategoryRepository>(sp => new SubjectCategoryRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<ISubjectRegistrationRepository>(sp => new SubjectRegistrationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<ISubjectTeacherRepository>(sp => new SubjectTeacherRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Teaching requests
        services.AddScoped<ITeachingRequestRepository>(sp => new TeachingRequestRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // The notification repository is fetched with GetService, so a container without it would
        // pass null. It is registered further down, so here it resolves normally. The other nine
        // dependencies are required, and the employee repository among them is also registered
        // after this line.
        services.AddScoped<Services.Academics.ITeachingRequestService>(sp => new Services.Academics.TeachingRequestService(
            sp.GetRequiredService<ITeachingRequestRepository>(),
            sp.GetRequiredService<ISubjectRepository>(),
            sp.GetRequiredService<ISubjectRegistrationRepository>(),
            sp.GetRequiredService<ISubjectTeacherRepository>(),
            sp.GetRequiredService<ICourseEnrollmentRepository>(),
            sp.GetRequiredService<IExamRegistrationRepository>(),
            sp.GetRequiredService<IStudentRepository>(),
            sp.GetRequiredService<IClassRepository>(),
            sp.GetRequiredService<IEmployeeRepository>(),
            sp.GetService<INotificationRepository>()));

        // ── Subject marking competences (per subject+term+class guideline rows) ──
        services.AddScoped<ISubjectCompetenceRepository>(sp => new SubjectCompetenceRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Employee master (teachers + staff directory)
        services.AddScoped<IEmployeeRepository>(sp => new EmployeeRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Staff portal posts — school-authored announcements.
        services.AddScoped<IPostRepository>(sp => new PostRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>()));
        // Wraps only the post repository, which, like the activity log and notification
        // repositories below, is built with data access and the ID generator but not the change
        // tracker.
        services.AddScoped<Services.Content.IPostService>(sp => new Services.Content.PostService(
            sp.GetRequiredService<IPostRepository>()));
        // Activity log
        services.AddScoped<IActivityLogRepository>(sp => new ActivityLogRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>()));
        // School notifications
        services.AddScoped<INotificationRepository>(sp => new NotificationRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>()));

        // Grade remark configuration (school-level, shared across scoring profiles)
        services.AddScoped<IGradeRemarkRepository>(sp => new GradeRemarkRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Promotion rules — school-defined conditions for automatic class promotion.
        services.AddScoped<IPromotionRuleRepository>(sp => new PromotionRuleRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Report card generation engine
        services.AddScoped<ZalsaRen.Library.Services.ReportCard.IReportCardService>(sp => new ZalsaRen.Library.Services.ReportCard.ReportCardService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IGradeRemarkRepository>(),
            sp.GetRequiredService<ISubjectCompetenceRepository>()));
        // Broadsheet (class mark-matrix) read service.
        services.AddScoped<ZalsaRen.Library.Services.Broadsheet.IBroadsheetService>(sp => new ZalsaRen.Library.Services.Broadsheet.BroadsheetService(
            sp.GetRequiredService<IDataAccess>()));
        // Payroll: run service + cash-payment posting it depends on.
        services.AddScoped<ZalsaRen.Library.Services.Payroll.IPayrollRunService>(sp => new ZalsaRen.Library.Services.Payroll.PayrollRunService(
            sp.GetRequiredService<IPayrollPeriodRepository>(),
            sp.GetRequiredService<IPayrollEntryRepository>(),
            sp.GetRequiredService<IEmployeePayProfileRepository>(),
            sp.GetRequiredService<IEmployeeRepository>(),
            sp.GetRequiredService<ISalaryAdvanceRepository>(),
            sp.GetRequiredService<IPayrollHistoryRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Finance.ICashPaymentService>()));
        // Registered after the payroll run service that needs it, which is fine because both are
        // scoped factories. Within a request, the run service and this service share the same
        // payroll entry and salary advance repositories.
        services.AddScoped<ZalsaRen.Library.Services.Finance.ICashPaymentService>(sp => new ZalsaRen.Library.Services.Finance.CashPaymentService(
            sp.GetRequiredService<IPaymentRepository>(),
            sp.GetRequiredService<IPayrollEntryRepository>(),
            sp.GetRequiredService<ISalaryAdvanceRepository>()));
        // Finance report services, built by constructor selection from the scoped repositories.
        services.AddScoped<ZalsaRen.Library.Services.Finance.IFeeControlService, ZalsaRen.Library.Services.Finance.FeeControlService>();
        services.AddScoped<ZalsaRen.Library.Services.Finance.IFinanceAnalysisService, ZalsaRen.Library.Services.Finance.FinanceAnalysisService>();
        services.AddScoped<ZalsaRen.Library.Services.Finance.IStatementsService, ZalsaRen.Library.Services.Finance.StatementsService>();
        services.AddScoped<ZalsaRen.Library.Services.Finance.IPersonnelReportService, ZalsaRen.Library.Services.Finance.PersonnelReportService>();
        // Mark completion reads through data access alone. The progress service below is built on
        // it, and the deadline notifier at the end is built on the progress service, so resolving
        // the notifier builds this whole chain.
        services.AddScoped<ZalsaRen.Library.Services.MarkCompletion.IMarkCompletionService>(sp => new ZalsaRen.Library.Services.MarkCompletion.MarkCompletionService(
            sp.GetRequiredService<IDataAccess>()));
        // Mark progress view on top of the completion service above
        services.AddScoped<ZalsaRen.Library.Services.MarkCompletion.IMarkProgressService>(sp => new ZalsaRen.Library.Services.MarkCompletion.MarkProgressService(
            sp.GetRequiredService<ZalsaRen.Library.Services.MarkCompletion.IMarkCompletionService>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ITeachingScopeService>(),
            sp.GetRequiredService<IEmployeeRepository>(),
            sp.GetRequiredService<INotificationRepository>()));
        // Class transfer
        services.AddScoped<ZalsaRen.Library.Services.Students.IClassTransferService>(sp => new ZalsaRen.Library.Services.Students.ClassTransferService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISyncTracker>()));
        // Transcript generation. Depends on IReportCardService and IGradeRemarkRepository.
        services.AddScoped<ZalsaRen.Library.Services.Transcript.ITranscriptService>(sp => new ZalsaRen.Library.Services.Transcript.TranscriptService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.ReportCard.IReportCardService>(),
            sp.GetRequiredService<IGradeRemarkRepository>()));
        // HR — payroll grades, pay components, per-employee pay profile
        services.AddScoped<IPayrollGradeRepository>(sp => new PayrollGradeRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetRequiredService<IPayrollHistoryRepository>()));
        // Like the grade repository above and the pay profile and period repositories below,
        // components receive the scoped payroll history repository, so all four write history
        // through one instance per request.
        services.AddScoped<IPayComponentRepository>(sp => new PayComponentRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetRequiredService<IPayrollHistoryRepository>()));
        services.AddScoped<IEmployeePayProfileRepository>(sp => new EmployeePayProfileRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetRequiredService<IPayrollHistoryRepository>()));
        // HR — payroll periods & payroll entries
        services.AddScoped<IPayrollPeriodRepository>(sp => new PayrollPeriodRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>(),
            sp.GetRequiredService<IPayrollHistoryRepository>()));
        // Unlike the grade, component, profile and period repositories, payroll entries are not
        // given the payroll history repository.
        services.AddScoped<IPayrollEntryRepository>(sp => new PayrollEntryRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // HR — salary advances/loans
        services.AddScoped<ISalaryAdvanceRepository>(sp => new SalaryAdvanceRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Report types, designs, preferences and design overrides
        services.AddScoped<IReportTypeRepository>(sp => new ReportTypeRepository(
            sp.GetRequiredService<IDataAccess>()));
        // Report types and designs are built from data access alone, while preferences and
        // overrides also get the ID generator and tracker.
        services.AddScoped<IReportDesignRepository>(sp => new ReportDesignRepository(
            sp.GetRequiredService<IDataAccess>()));
        services.AddScoped<IReportPreferenceRepository>(sp => new ReportPreferenceRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IReportDesignOverrideRepository>(sp => new ReportDesignOverrideRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // User preferences and WhatsApp links
        services.AddScoped<IUserPreferenceRepository>(sp => new UserPreferenceRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IUserWhatsAppRepository>(sp => new UserWhatsAppRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Needs the subject exemption repository, registered a few lines below. It receives the
        // scope's ID generator and tracker directly and also through the enrollment repository,
        // and these are the same instances.
        services.AddScoped<ZalsaRen.Library.Services.Academics.ICourseEnrolmentDropService>(sp => new ZalsaRen.Library.Services.Academics.CourseEnrolmentDropService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ISubjectExemptionRepository>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Exam-results workflow setup services (bulk exam creation).
        services.AddScoped<ZalsaRen.Library.Services.Academics.IExamSetupService>(sp => new ZalsaRen.Library.Services.Academics.ExamSetupService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ISessionRepository>(),
            sp.GetRequiredService<IExaminationRepository>(),
            sp.GetRequiredService<IExamRegistrationRepository>()));

        // Quick enrolment of students into their subjects, via ITeachingScopeService and
        // ICourseEnrollmentRepository.
        services.AddScoped<ZalsaRen.Library.Services.Academics.IQuickEnrolmentService>(sp => new ZalsaRen.Library.Services.Academics.QuickEnrolmentService(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ITeachingScopeService>(),
            sp.GetRequiredService<global::ZalsaRen.Library.Repositories.Interfaces.ICourseEnrollmentRepository>()));

        services.AddScoped<ISubjectExemptionRepository>(sp => new SubjectExemptionRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IMarkDeadlineRepository>(sp => new MarkDeadlineRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // The clock is a singleton created on first resolution, so the offset helper runs once,
        // and a later change to School:UtcOffsetHours is not seen by this instance. The lambda
        // ignores the provider, so this singleton holds no scoped service.
        services.AddSingleton<Services.Academics.ISchoolClock>(_ => new Services.Academics.SchoolClock(SchoolOffsetHours(configuration), null));
        // Mark windows combine the scoped deadline repository with the shared clock, so every
        // request checks deadlines against the same school offset.
        services.AddScoped<Services.Academics.IMarkWindowService>(sp => new Services.Academics.MarkWindowService(
            sp.GetRequiredService<IMarkDeadlineRepository>(),
            sp.GetRequiredService<Services.Academics.ISchoolClock>()));
        // Resolving the notifier also resolves mark progress, which pulls in mark completion,
        // teaching scope, employees and notifications, all from the current scope.
        services.AddScoped<Services.Academics.IMarkDeadlineNotifier>(sp => new Services.Academics.MarkDeadlineNotifier(
            sp.GetRequiredService<IMarkDeadlineRepository>(),
            sp.GetRequiredService<IExaminationRepository>(),
            sp.GetRequiredService<IAcademicYearRepository>(),
            sp.GetRequiredService<Services.Academics.ISchoolClock>(),
			sp.GetRequiredService<Services.MarkCompletion.IMarkProgressService>()));
        services.AddScoped<ISchoolSettingRepository>(sp => new SchoolSettingRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));

        // Summary visibility settings, backed by user preferences and school settings.
        services.AddScoped<ZalsaRen.Library.Services.Preferences.ISummaryVisibility>(sp => new ZalsaRen.Library.Services.Preferences.SummaryVisibilityService(
            sp.GetRequiredService<IUserPreferenceRepository>(),
            sp.GetRequiredService<ISchoolSettingRepository>()));

        // Document-verification signing keys + issuance log.
        services.AddScoped<ISigningKeyRepository>(sp => new SigningKeyRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        services.AddScoped<IDocumentIssueRepository>(sp => new DocumentIssueRepository(
            sp.GetRequiredService<IDataAccess>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISyncTracker>()));
        // The options are fetched with GetService, which returns null when no
        // DocumentVerificationOptions has been registered in the container. In that case the
        // service is constructed with null options.
        services.AddScoped<ZalsaRen.Library.Services.Verification.IDocumentVerificationService>(sp => new ZalsaRen.Library.Services.Verification.DocumentVerificationService(
            sp.GetRequiredService<ISigningKeyRepository>(),
            sp.GetRequiredService<IDocumentIssueRepository>(),
            sp.GetService<ZalsaRen.Library.Services.Verification.DocumentVerificationOptions>()));

        // Returning the same collection lets the host chain further registrations.
        return services;
    }

    /// <summary>
    /// Falls back to one hour whenever the setting is absent, cannot be parsed, or lies outside the
    /// range of real-world offsets, so a bad value never stops startup.
    /// </summary>
    private static double SchoolOffsetHours(IConfiguration configuration)
    {
		const double defaultOffset = 1d;
        // The indexer returns null for an absent key. TryParse then fails and the default is used.
        var raw = configuration["School:UtcOffsetHours"];
        // Parsing uses the invariant culture, so the decimal separator is always a dot whatever
        // the server locale: "5.5" gives 5.5, "-3" gives -3, and "5,5" fails and gives 1. The
        // bounds are inclusive, so 14 and -12 are kept while 14.5 falls back to 1. Float style
        // allows surrounding whitespace and exponents, so " 1e1 " gives 10. "NaN" parses, but both
        // comparisons fail, so it also yields 1.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) && h >= -12 && h <= 14
            ? h : defaultOffset;
    }
}
