/*
 * Builds the application's dependency-injection container in one extension method: configuration,
 * logging and data access come first, then licensing, theming, localization, navigation, the
 * reporting and signing pipeline, import services, and every page and window with its view model.
 * Shared state that must outlive a single screen is registered as singleton: the session,
 * navigation, themes, the busy and overlay services, the three receipt report view models and
 * MainWindowViewModel. Pages, windows and most view models are transient, so each navigation or
 * dialog gets a fresh instance. No object is created here; each factory runs only when its service
 * is first resolved, so a missing dependency shows up as an exception at that moment rather than
 * when this method returns.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Infrastructure.Licensing;
using ZalsaRen.Library.Models.Updates;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Library.Services.Broadsheet;
using ZalsaRen.Library.Services.ClassImport;
using ZalsaRen.Library.Services.EmployeeImport;
using ZalsaRen.Library.Services.Licensing;
using ZalsaRen.Library.Services.MarkCompletion;
using ZalsaRen.Library.Services.ReportCard;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Library.Services.Students;
using ZalsaRen.Library.Services.StudentImport;
using ZalsaRen.Library.Services.SubjectImport;
using ZalsaRen.Library.Services.Timetable;
using ZalsaRen.Library.Services.Updates;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Navigation;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.AccountImport;
using ZalsaRen.Windows.Services.Setup;
using ZalsaRen.Windows.Services.StandardExams;
using ZalsaRen.Windows.Services.Updates;
using ZalsaRen.Windows.ViewModels;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels.Pages;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.AcademicReport;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Finance;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.FinanceReport;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Registration;
using ZalsaRen.Windows.ViewModels.Reports;
using ZalsaRen.Windows.ViewModels.Settings;
using ZalsaRen.Windows.ViewModels.Setup;
using ZalsaRen.Windows.Views;
using ZalsaRen.Windows.Views.Forms;
using ZalsaRen.Windows.Views.Pages;
using ZalsaRen.Windows.Views.Pages.Submodules.Academics;
using ZalsaRen.Windows.Views.Pages.Submodules.AcademicReport;
using ZalsaRen.Windows.Views.Pages.Submodules.Finance;
using ZalsaRen.Windows.Views.Pages.Submodules.FinanceReport;
using ZalsaRen.Windows.Views.Pages.Submodules.Management;
using ZalsaRen.Windows.Views.Pages.Submodules.Registration;
using ZalsaRen.Windows.Views.Settings;
using ZalsaRen.Windows.Views.Setup;

namespace ZalsaRen.Windows.Infrastructure;

/// <summary>
/// Extension methods must live in a non-generic static class, which is why this type is static and
/// holds no state of its own.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Only adds service descriptors and returns the same collection, so further registrations can
    /// be chained after it. If it ran twice, every descriptor would be added twice. Single-service
    /// resolution would then use the last registration of each type, while IEnumerable resolution
    /// would return both.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Registers the passed instance under its static type IConfiguration, so every consumer
        // asking for IConfiguration gets this exact object. The container did not create it, so
        // the container will not dispose it either.
        services.AddSingleton(configuration);
        // Lets constructors in the types below take ILogger<T> parameters; this call adds no
        // logging providers of its own.
        services.AddLogging();
        // Takes the same configuration object that was just registered. Every repository interface
        // and ISchoolContext that the factories below request with GetRequiredService must be
        // registered in the container. If one is not, GetRequiredService throws
        // InvalidOperationException when that page or report is first resolved, not when this
        // method runs.
        services.AddSqliteDataAccess(configuration);
        // The printed verification address, from appsettings.json's DocumentVerification section.
        var verification = new DocumentVerificationOptions();
        verification.BaseUrl = configuration[$"{DocumentVerificationOptions.SectionName}:BaseUrl"] ?? verification.BaseUrl;
        services.AddSingleton(verification);

        // ---------------------------------------------------------------
        // Licensing & provisioning
        // ---------------------------------------------------------------
        services.AddLicensingAndProvisioning();
        // The factory runs once, on first resolution: it loads the public key XML and builds the
        // signature service from it. Any failure to load or parse the key surfaces as an exception
        // from that first resolve, not from this registration. The resulting instance is then
        // reused for the life of the provider.
        services.AddSingleton<IDigitalSignatureService>(_ =>
            RsaDigitalSignatureService.FromPublicKeyXml(LicensePublicKeyProvider.LoadPublicKeyXml()));
        // Registered by concrete type only, so consumers must ask for LicenseFileService itself;
        // no interface resolves to it.
        services.AddSingleton<LicenseFileService>();
        // Registered as a concrete singleton, so every consumer that takes StartupRouter shares
        // one instance.
        services.AddSingleton<StartupRouter>();

        // ---------------------------------------------------------------
        // First-run setup
        // ---------------------------------------------------------------
        services.AddTransient<SchoolSetupViewModel>();
        // The setup window and its view model are transient, so every resolution builds a new
        // pair. This matters because a WPF window cannot be shown again once it has been closed.
        services.AddTransient<SchoolSetupWindow>();

        // ---------------------------------------------------------------
        // App-wide services
        // ---------------------------------------------------------------
        services.AddSingleton<IHelpService, HelpService>();
        // The help service is one shared instance, while each help window gets its own fresh view
        // model.
        services.AddTransient<HelpWindowViewModel>();

        // One persistence object serves the whole process. ThemeService, the settings page view
        // model and the class list report view model all receive this same instance.
        services.AddSingleton<IThemePersistenceService, FileThemePersistenceService>();
        // Built by hand so the ThemeService constructor used is the one taking only the
        // persistence service. Because both are singletons, the theme service and the settings
        // page share one persistence object.
        services.AddSingleton<IThemeService>(sp =>
            new ThemeService(sp.GetRequiredService<IThemePersistenceService>()));

        // A single batch report service is shared by every consumer that takes
        // IClassBatchReportService.
        services.AddSingleton<IClassBatchReportService, ClassBatchReportService>();

        // Localization: language pick persistence and translation service.
        services.AddSingleton<ILocalizationPersistenceService, FileLocalizationPersistenceService>();
        // A single instance. Every view model below that takes ILocalizationService holds this
        // same object, so translation state is never split between screens.
        services.AddSingleton<ILocalizationService, LocalizationService>();

        // One session object for the whole process; every view model given IUserSessionService
        // reads the same instance. If it were transient, each consumer would get its own session,
        // and the data it holds would not be shared.
        services.AddSingleton<IUserSessionService, UserSessionService>();
        // The navigation catalog is a singleton shared by every consumer that resolves
        // INavigationCatalog.
        services.AddSingleton<INavigationCatalog, NavigationCatalog>();
        // Registered under its concrete type first, so the interface registration that follows can
        // forward to it.
        services.AddSingleton<NavigationService>();
        // Forwards the interface to the concrete singleton instead of registering
        // NavigationService a second time. Without this forwarding, asking for INavigationService
        // and asking for NavigationService would give two separate instances with separate state.
        services.AddSingleton<INavigationService>(sp => sp.GetRequiredService<NavigationService>());

        // Image handling.
        services.AddSingleton<IImageProcessor, ImageProcessor>();

        // ---------------------------------------------------------------
        // Reporting pipeline
        // ---------------------------------------------------------------
        services.AddSingleton<ISchoolBrandingProvider, SchoolBrandingProvider>();
        // The branding and design-patch providers are singletons, so every report run shares one
        // instance of each.
        services.AddSingleton<IReportDesignPatchProvider, ReportDesignPatchProvider>();

        // In-app updates.
        services.AddSingleton<IUpdateInstaller, WindowsUpdateInstaller>();
        // The lambda takes no parameters, so it cannot be the IServiceProvider factory overload;
        // the delegate itself is registered as the singleton instance. A consumer that takes
        // Func<ReleaseVersion> calls it and gets InstalledVersion() evaluated again on every call,
        // rather than a value captured at registration.
        services.AddSingleton<Func<ReleaseVersion>>(() => WindowsUpdateInstaller.InstalledVersion());
        // Concrete singleton, so consumers must ask for UpdateHostService by its class type.
        services.AddSingleton<UpdateHostService>();
        // A single designer service instance is shared by all of its consumers.
        services.AddSingleton<IReportDesignerService, ReportDesignerService>();

        // Report signing.
        services.AddSingleton<IReportEngineHost, ReportEngineHost>();
        // Registered next to the engine host and signing provider as singletons, so the signing
        // pipeline shares one protector instance.
        services.AddSingleton<ISignatureImageProtector, SignatureImageProtector>();
        // A single signing provider instance is shared across all report runs.
        services.AddSingleton<IReportSigningProvider, ReportSigningProvider>();

        // ReportRunner is given the provider itself, so it can resolve what it needs when a report
        // runs rather than at construction. Because it is a singleton, the provider passed in is
        // the root provider, and anything it resolves later comes from that root.
        services.AddSingleton<IReportRunner>(sp => new ReportRunner(sp));

        // One design service instance, which the settings page view model also receives.
        services.AddSingleton<IReportDesignService, ReportDesignService>();

        // The logo service is a single instance; the settings page view model receives this same
        // one.
        services.AddSingleton<ILogoService, LogoService>();
        // Concrete singleton, so it is resolved as LogoMigration itself, never through an
        // interface.
        services.AddSingleton<LogoMigration>();

        // ---------------------------------------------------------------
        // Busy indicator & report overlay
        // ---------------------------------------------------------------
        services.AddSingleton<IBusyService, BusyService>();
        // Many transient report and page view models below take IReportOverlayService, and all of
        // them receive this one shared instance.
        services.AddSingleton<IReportOverlayService, ReportOverlayService>();

        // ---------------------------------------------------------------
        // Subject xlsx import
        // ---------------------------------------------------------------
        services.AddSingleton<ISubjectImportService, SubjectImportService>();

        // ---------------------------------------------------------------
        // Bulk student, employee & class import
        // ---------------------------------------------------------------
        services.AddSingleton<IStudentImportService, StudentImportService>();
        // The import services are singletons, so each import reuses the same service object.
        services.AddSingleton<IEmployeeImportService, EmployeeImportService>();
        // Shared by every consumer that takes IClassImportService.
        services.AddSingleton<IClassImportService, ClassImportService>();

        // ---------------------------------------------------------------
        // Standard examinations catalogue
        // ---------------------------------------------------------------
        services.AddSingleton<IStandardExamsService, StandardExamsService>();

        // ---------------------------------------------------------------
        // Individual receipt report.
        // ---------------------------------------------------------------
        services.AddSingleton(sp => new ReceiptReportViewModel(
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICollectionRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IReportRunner>(),
            sp.GetService<IDocumentVerificationService>(),
            sp.GetService<IWriterContext>()));

        // Individual service enrollment receipt report.
        services.AddSingleton(sp => new ServiceReceiptReportViewModel(
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICollectionRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IReportRunner>(),
            sp.GetService<IDocumentVerificationService>(),
            sp.GetService<IWriterContext>()));

        // Individual receipt for other income.
        services.AddSingleton(sp => new OtherIncomeReceiptReportViewModel(
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICollectionRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IAccountRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IReportRunner>(),
            sp.GetService<IDocumentVerificationService>(),
            sp.GetService<IWriterContext>()));

        // ---------------------------------------------------------------
        // ViewModels
        // ---------------------------------------------------------------
        services.AddSingleton<MainWindowViewModel>();

        // Each login window gets a new view model, so nothing typed into a previous login window
        // carries over.
        services.AddTransient<LoginWindowViewModel>();

        // A transient home page view model that takes the singleton MainWindowViewModel, so every
        // home page built holds the same main window view model. The factory names all twelve
        // constructor arguments, so adding or reordering a constructor parameter means editing
        // this call to match.
        services.AddTransient(sp => new HomePageViewModel(
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IOptionRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IDepartmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IUserRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPostRepository>(),
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<INavigationService>(),
            sp.GetRequiredService<IUserSessionService>(),
            sp.GetRequiredService<MainWindowViewModel>()));
        // These are built by the container itself, which picks the constructor whose parameters it
        // can satisfy the most. Two equally good constructors would make resolution throw.
        services.AddTransient<RegistrationPageViewModel>();
        services.AddTransient<FinancePageViewModel>();
        services.AddTransient<FinanceReportPageViewModel>();
        services.AddTransient<AcademicsPageViewModel>();
        services.AddTransient<AcademicReportPageViewModel>();
        services.AddTransient<ManagementPageViewModel>();

        // Pages and the login window are transient, so navigating to a page twice yields two
        // separate instances.
        services.AddTransient<LoginWindow>();
        services.AddTransient<HomePage>();
        services.AddTransient<RegistrationPage>();
        services.AddTransient<FinancePage>();
        services.AddTransient<FinanceReportPage>();
        services.AddTransient<AcademicsPage>();
        services.AddTransient<AcademicReportPage>();
        services.AddTransient<ManagementPage>();

        // Eighteen arguments, listed in constructor order. Each one is resolved with
        // GetRequiredService, so any repository or service missing from the container stops this
        // page from being created with an InvalidOperationException.
        services.AddTransient(sp => new RegistrationStudentsPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IClassTransferService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<IStudentCodeGenerator>(),
            sp.GetRequiredService<IImageProcessor>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IParentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IUserRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IExamRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectTeacherRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceEnrollmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceRepository>()));
        // Built by the container, so a new constructor parameter only needs a registered service,
        // not an edit here.
        services.AddTransient<RegistrationSubjectsPageViewModel>();
        services.AddTransient<RegistrationClassesPageViewModel>();
        // Gets the shared overlay and session singletons alongside its repositories, so this
        // page's report overlay is the same one the other pages use.
        services.AddTransient(sp => new RegistrationEmployeesPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IEmployeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IDepartmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IUserRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<IImageProcessor>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectTeacherRepository>(),
            sp.GetRequiredService<IReportOverlayService>(),
            sp.GetRequiredService<IUserSessionService>()));
        // Container-built transient, like the subjects and classes view models.
        services.AddTransient<RegistrationRegistrationsPageViewModel>();
        // Takes only the exam setup service plus shared context, localization and session; the
        // exam logic lives behind IExamSetupService.
        services.AddTransient(sp => new RegistrationExamsPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.IExamSetupService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>()));

        // Receives the ReceiptReportViewModel singleton, so every fee collection page prints
        // through the same receipt view model, even though the page is transient. Whatever state
        // that receipt view model holds carries over between page instances. It was built with
        // GetService for document verification and writer context, so it receives null for either
        // one when that service is not registered.
        services.AddTransient(sp => new FinanceFeeCollectionPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICollectionRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IFeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISchoolFeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IAccountRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IDiscountRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ReceiptReportViewModel>()));
        // Twenty-one arguments: the same student-registration repositories the registration
        // students page takes, plus collection, service and account repositories. The last
        // argument is the shared ServiceReceiptReportViewModel singleton, which carries the same
        // null-when-unregistered verification and writer context as the fee receipt.
        services.AddTransient(sp => new FinanceServiceCollectionPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IClassTransferService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICollectionRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceEnrollmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IAccountRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<IStudentCodeGenerator>(),
            sp.GetRequiredService<IImageProcessor>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IParentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IUserRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IExamRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectTeacherRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectRepository>(),
            sp.GetRequiredService<ServiceReceiptReportViewModel>()));
        // Container-built transients. A constructor here that takes
        // OtherIncomeReceiptReportViewModel receives the one singleton instance registered for it.
        services.AddTransient<FinanceCashPaymentPageViewModel>();
        services.AddTransient<FinanceOtherIncomePageViewModel>();
        // Each record dialog gets a fresh view model, so a previous entry's values are never
        // reused.
        services.AddTransient<RecordOtherIncomeViewModel>();
        // Needs only localization, the account repository and school context.
        services.AddTransient(sp => new FinanceAccountManagementPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IAccountRepository>(),
            sp.GetRequiredService<ISchoolContext>()));
        // The analysis page reads collections, payments, fees, students, classes and accounts
        // through the repositories passed here; all nine are required.
        services.AddTransient(sp => new FinanceReportAnalysisPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICollectionRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPaymentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISchoolFeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IFeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IAccountRepository>(),
            sp.GetRequiredService<ISchoolContext>()));
        // Gets the shared overlay and session singletons plus the fee, discount and student
        // repositories, in the constructor's exact parameter order.
        services.AddTransient(sp => new FinanceReportFeeControlPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>(),
            sp.GetRequiredService<IReportOverlayService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICollectionRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISchoolFeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IFeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IDiscountRepository>()));
        // Container-built transient.
        services.AddTransient<FinanceReportPersonnelPageViewModel>();
        // Includes the payroll entry and service repositories alongside the fee and payment ones,
        // so this page draws on payroll as well as fee data.
        services.AddTransient(sp => new FinanceReportStatementsPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICollectionRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPaymentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISchoolFeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IFeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IServiceRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IAccountRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPayrollEntryRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>(),
            sp.GetRequiredService<IReportOverlayService>()));
        // Container-built transient.
        services.AddTransient<FinanceReportOtherPageViewModel>();

        // Eight arguments, mixing class, student, enrolment, subject registration, subject teacher
        // and exam registration repositories.
        services.AddTransient(sp => new AcademicsCourseEnrollmentPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectTeacherRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IExamRegistrationRepository>()));
        // The approval page takes the teaching scope service, so what it lists can depend on the
        // signed-in user from the shared session.
        services.AddTransient(sp => new AcademicsMarkApprovalPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IUserRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ITeachingScopeService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>()));
        // Nineteen arguments. INavigationService resolves through the forwarding registration to
        // the one NavigationService singleton. The mark window service and school clock are
        // required, as is the subject exemption repository at the end.
        services.AddTransient(sp => new AcademicsMarkEntryPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ICourseEnrollmentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IExamRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IExaminationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectTeacherRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IUserRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IEmployeeRepository>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>(),
            sp.GetRequiredService<IReportOverlayService>(),
            sp.GetRequiredService<INavigationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ITeachingScopeService>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.IMarkWindowService>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ISchoolClock>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectExemptionRepository>()));
        // Uses the school clock and the deadline, session and examination repositories; the clock
        // is the same service the mark entry page and results page take.
        services.AddTransient(sp => new AcademicsMarkDeadlinesPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IExaminationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISessionRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IMarkDeadlineRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IEmployeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ISchoolClock>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>()));
        // The timetable tool view models are all transient, so each window opens with fresh state.
        services.AddTransient<AcademicsDisciplinePageViewModel>();
        services.AddTransient<AcademicsOtherPageViewModel>();
        services.AddTransient<AcademicsTimeTablePageViewModel>();
        services.AddTransient<TimetableManagerViewModel>();
        services.AddTransient<RoomsManagerViewModel>();
        services.AddTransient<TimeSlotsManagerViewModel>();
        services.AddTransient<TimeSlotWizardViewModel>();
        services.AddTransient<RestoreFromServerViewModel>();
        services.AddTransient<TeachingGroupsManagerViewModel>();
        services.AddTransient<TeacherAvailabilityViewModel>();
        services.AddTransient<TimetableGenerateViewModel>();
        services.AddTransient<TimetableEntryEditViewModel>();
        services.AddTransient<SubjectTeacherManagerViewModel>();
        // A new edit window per resolution, matching its transient view model.
        services.AddTransient<Views.Forms.TimetableEntryEditWindow>();

        // The timetable report page reads through ITimetableService and the timetable type
        // repository and shows output through the shared overlay.
        services.AddTransient(sp => new AcademicReportTimeTablePageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ITimetableService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ITimetableTypeRepository>(),
            sp.GetRequiredService<IReportOverlayService>()));
        // Takes a MarkCompletionReportViewModel that is registered after it. Order does not
        // matter, because factories run at resolve time. Since that view model is transient, each
        // results page gets its own instance.
        services.AddTransient(sp => new AcademicReportResultsPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<IReportCardService>(),
            sp.GetRequiredService<IBroadsheetService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<MarkCompletionReportViewModel>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IMarkDeadlineRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Academics.ISchoolClock>()));
        // Built from the mark completion service and the shared overlay. A new instance is created
        // every time it is resolved, including each time a results page is built.
        services.AddTransient(sp => new MarkCompletionReportViewModel(
            sp.GetRequiredService<IMarkCompletionService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IReportOverlayService>()));
        // Report cards share IReportCardService with the results page, but this page takes no
        // broadsheet service.
        services.AddTransient(sp => new AcademicReportCardsPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<IReportCardService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IReportOverlayService>()));
        // Container-built transient.
        services.AddTransient<AcademicReportTranscriptsPageViewModel>();

        // Container-built transient.
        services.AddTransient<ManagementUsersPageViewModel>();
        // Nine arguments, including the class transfer service and the ID and student code
        // generators, which the registration students page also takes.
        services.AddTransient(sp => new ManagementStudentsPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IClassTransferService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<IStudentCodeGenerator>(),
            sp.GetRequiredService<IImageProcessor>()));
        // Sixteen arguments, most of them payroll repositories plus IPayrollRunService. Adding a
        // payroll dependency to the constructor means extending this list in the same position.
        services.AddTransient(sp => new ManagementEmployeesPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IEmployeeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IDepartmentRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectTeacherRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPayrollPeriodRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPayrollEntryRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPayrollGradeRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPayComponentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISalaryAdvanceRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IEmployeePayProfileRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Payroll.IPayrollRunService>(),
            sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<IReportOverlayService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPayrollHistoryRepository>()));
        // Gets both theme services, the report design and logo services, the sync tracker and the
        // schedule settings repository. Theme, design and logo services are singletons, so changes
        // made through this page act on the objects every other consumer holds.
        services.AddTransient(sp => new ManagementSettingsPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IThemePersistenceService>(),
            sp.GetRequiredService<IThemeService>(),
            sp.GetRequiredService<IReportDesignService>(),
            sp.GetRequiredService<ILogoService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISchoolRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.ISyncTracker>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISchoolScheduleSettingsRepository>()));
        // Takes both the post repository and IPostService, together with the shared session.
        services.AddTransient(sp => new ManagementPostsPageViewModel(
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IPostRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Services.Content.IPostService>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>()));

        // Subject structure service.
        services.AddTransient<ZalsaRen.Library.Services.DataTransfer.ISubjectStructureService,
            ZalsaRen.Library.Services.DataTransfer.SubjectStructureService>();

        // School data page.
        services.AddTransient<SchoolDataViewModel>();
        // The school data view and its view model are transient, so each opening starts from fresh
        // state.
        services.AddTransient<SchoolDataView>();

        // ---------------------------------------------------------------
        // Reports
        // ---------------------------------------------------------------
        services.AddTransient(sp => new ClassListReportViewModel(
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IClassRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IStudentRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectRegistrationRepository>(),
            sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.ISubjectTeacherRepository>(),
            sp.GetRequiredService<ISchoolContext>(),
            sp.GetRequiredService<IUserSessionService>(),
            sp.GetRequiredService<IThemePersistenceService>(),
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetRequiredService<IReportOverlayService>()));

        // ---------------------------------------------------------------
        // Views
        // ---------------------------------------------------------------
        services.AddTransient<RegistrationStudentsPage>();
        // Views are transient, so every navigation builds a new page object.
        services.AddTransient<RegistrationSubjectsPage>();
        services.AddTransient<RegistrationClassesPage>();
        services.AddTransient<RegistrationEmployeesPage>();
        services.AddTransient<RegistrationRegistrationsPage>();
        services.AddTransient<RegistrationExamsPage>();

        // Finance views, each a new instance per resolution.
        services.AddTransient<FinanceFeeCollectionPage>();
        services.AddTransient<FinanceServiceCollectionPage>();
        services.AddTransient<FinanceCashPaymentPage>();
        services.AddTransient<FinanceOtherIncomePage>();
        services.AddTransient<FinanceAccountManagementPage>();
        services.AddTransient<FinanceReportAnalysisPage>();
        services.AddTransient<FinanceReportFeeControlPage>();
        services.AddTransient<FinanceReportPersonnelPage>();
        services.AddTransient<FinanceReportStatementsPage>();
        services.AddTransient<FinanceReportOtherPage>();

        // Academic views and the timetable tool windows. Windows must be transient, because a
        // closed WPF window cannot be shown again.
        services.AddTransient<AcademicsCourseEnrollmentPage>();
        services.AddTransient<AcademicsMarkEntryPage>();
        services.AddTransient<AcademicsMarkDeadlinesPage>();
        services.AddTransient<Views.Forms.MarkApprovalWindow>();
        services.AddTransient<Views.Forms.MarkEntryFormWindow>();
        services.AddTransient<AcademicsDisciplinePage>();
        services.AddTransient<AcademicsOtherPage>();
        services.AddTransient<AcademicsTimeTablePage>();
        services.AddTransient<TimetableManagerWindow>();
        services.AddTransient<RoomsManagerWindow>();
        services.AddTransient<TimeSlotsManagerWindow>();
        services.AddTransient<TimeSlotWizardWindow>();
        services.AddTransient<RestoreFromServerWindow>();
        services.AddTransient<TeachingGroupsManagerWindow>();
        services.AddTransient<TeacherAvailabilityWindow>();
        services.AddTransient<TimetableGenerateWindow>();
        services.AddTransient<SubjectTeacherManagerWindow>();

        // Report views, each built anew per resolution.
        services.AddTransient<AcademicReportTimeTablePage>();
        services.AddTransient<AcademicReportResultsPage>();
        services.AddTransient<AcademicReportCardsPage>();
        services.AddTransient<AcademicReportTranscriptsPage>();

        // Management views, transient like the rest.
        services.AddTransient<ManagementUsersPage>();
        services.AddTransient<ManagementStudentsPage>();
        services.AddTransient<ManagementEmployeesPage>();
        services.AddTransient<ManagementSettingsPage>();
        services.AddTransient<ManagementPostsPage>();

        // ---------------------------------------------------------------
        // Accounts xlsx import
        // ---------------------------------------------------------------
        services.AddSingleton<IAccountImportService>(sp =>
            new AccountImportService(sp.GetRequiredService<ZalsaRen.Library.Repositories.Interfaces.IAccountRepository>()));

        // Form windows are transient, so each open creates a new window instance, for the same
        // reason the other windows are.
        services.AddTransient<Views.Forms.SubjectFormWindow>();
        services.AddTransient<Views.Forms.DepartmentOptionFormWindow>();
        services.AddTransient<Views.Forms.QuickAddEmployeeFormWindow>();
        services.AddTransient<EmployeeFormWindow>();
        services.AddTransient<QuickEditStudentsWindow>();

        // The same collection that was passed in is returned, so the caller can keep chaining
        // registrations.
        return services;
    }
}
