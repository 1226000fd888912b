/*
 * Backs the management settings page: a searchable list of sections on the left, each known by a
 * stable key, with one section shown at a time through the Is*Section flags. Choosing a section
 * asks it to load through EnsureLoadedAsync, so school details, working days, report cards, the
 * sync backlog and the branding, remarks, promotion, data and update view models are read when a
 * section is opened rather than all at construction. School and schedule fields are tracked for
 * unsaved changes by mapping property names to section keys, and the _loadingFields flag keeps
 * values read from storage from counting as edits. Theme swatches write straight to IThemeService,
 * report-design cards call back into this object to save, preview and customise, and sync repair
 * and restore reach their services through App.Services.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels.Settings;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

public class ManagementSettingsPageViewModel : PlaceholderSubmoduleViewModel
{
    private readonly IThemePersistenceService _preferences;
    private readonly IThemeService _themeService;
    private readonly IReportDesignService _reportDesigns;
    private readonly ILogoService _logoService;
    private readonly ISchoolRepository _schoolRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ISyncTracker _syncTracker;
    private readonly ILocalizationService _localization;
    private readonly ISchoolScheduleSettingsRepository _scheduleRepo;
    /// <summary>
    /// Schedule row read by LoadScheduleSettingsAsync and written back by
    /// SaveScheduleSettingsAsync; it stays null until a load or save for a valid school has fetched
    /// it.
    /// </summary>
    private SchoolScheduleSettings? _scheduleSettings;
    /// <summary>
    /// Last backlog read by RefreshBacklogAsync for the current school, kept so the summary and
    /// detail texts come from one read.
    /// </summary>
    private SyncBacklog? _backlog;

    // The questions, each one its own page. Keys are stable; the words around
    // them come from the active language.
    public const string SectionSchool = "school";
    public const string SectionAppearance = "appearance";
    public const string SectionSchedule = "schedule";
    public const string SectionBranding = "branding";
    public const string SectionRemarks = "remarks";
    public const string SectionPromotion = "promotion";
    public const string SectionDesigns = "designs";
    public const string SectionSync = "sync";
    public const string SectionData = "schooldata";
    public const string SectionUpdates = "updates";

    /// <summary>
    /// Every section in its fixed display order, filled once by BuildSections; VisibleSections is
    /// rebuilt from this list on each filter, so sections are never lost by searching.
    /// </summary>
    private readonly List<SettingsSectionViewModel> _allSections = [];

    public ManagementSettingsPageViewModel(
        ILocalizationService localization,
        IThemePersistenceService preferences,
        IThemeService themeService,
        IReportDesignService reportDesigns,
        ILogoService logoService,
        ISchoolRepository schoolRepo,
        ISchoolContext schoolContext,
        ISyncTracker syncTracker,
        ISchoolScheduleSettingsRepository scheduleRepo)
        : base(localization, "Submodule_Management_Settings_Title", "Submodule_Management_Settings_Subtitle", "CogOutline", "management.settings")
    {
        // Every dependency is required; a null one fails construction at once instead of on first
        // use inside a section.
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        _reportDesigns = reportDesigns ?? throw new ArgumentNullException(nameof(reportDesigns));
        _logoService = logoService ?? throw new ArgumentNullException(nameof(logoService));
        _schoolRepo = schoolRepo ?? throw new ArgumentNullException(nameof(schoolRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
        _scheduleRepo = scheduleRepo ?? throw new ArgumentNullException(nameof(scheduleRepo));

        // An option starts selected when its name matches the theme's current primary swatch,
        // ignoring case; if no name matches, no option is selected. Each option carries
        // SelectPrimarySwatch as the callback it runs when clicked.
        PrimarySwatchOptions = new ObservableCollection<SwatchOptionViewModel>(
            _themeService.AvailablePrimarySwatches.Select(s => new SwatchOptionViewModel(
                s, string.Equals(s.Name, _themeService.PrimarySwatchName, StringComparison.OrdinalIgnoreCase), SelectPrimarySwatch)));
        SecondarySwatchOptions = new ObservableCollection<SwatchOptionViewModel>(
            _themeService.AvailableSecondarySwatches.Select(s => new SwatchOptionViewModel(
                s, string.Equals(s.Name, _themeService.SecondarySwatchName, StringComparison.OrdinalIgnoreCase), SelectSecondarySwatch)));
        // The dark lists start with an Auto entry, selected when the stored dark swatch name is
        // null, followed by the same swatches as the light list.
        PrimaryDarkSwatchOptions = BuildDarkOptions(_themeService.AvailablePrimarySwatches, _themeService.PrimaryDarkSwatchName, _themeService.AutoPrimaryDarkColor, SelectPrimaryDarkSwatch);
        SecondaryDarkSwatchOptions = BuildDarkOptions(_themeService.AvailableSecondarySwatches, _themeService.SecondaryDarkSwatchName, _themeService.AutoSecondaryDarkColor, SelectSecondaryDarkSwatch);

        ReportTypeCards = new ObservableCollection<ReportTypeCardViewModel>();

        // When signatories are saved in the branding section, every report-design card reloads its
        // signatory list, so a new signatory can be chosen there without reopening the page.
        ReportBranding = new ReportBrandingViewModel(App.Services, localization);
        ReportBranding.SignatoriesSaved += async (_, _) => await RefreshSignatoryOptionsAsync();
        GradeRemarks = new GradeRemarksViewModel(App.Services, localization, null);
        Promotion = new PromotionSettingsViewModel(App.Services, localization, null, null);
        Updates = new UpdateSettingsViewModel(App.Services, localization);
        SchoolData = App.Services.GetRequiredService<SchoolDataViewModel>();

        // Commands wrap the async methods below; RemoveLogoCommand is enabled only while HasLogo
        // is true, which RefreshLogoPreviewAsync sets.
        BrowseLogoCommand = new AsyncRelayCommand(_ => BrowseLogoAsync());
        RemoveLogoCommand = new AsyncRelayCommand(_ => RemoveLogoAsync(), _ => HasLogo);
        SaveSchoolInfoCommand = new AsyncRelayCommand(SaveSchoolInfoAsync);
        SaveScheduleCommand = new AsyncRelayCommand(_ => SaveScheduleSettingsAsync());
        RestoreFromServerCommand = new AsyncRelayCommand(_ => RestoreFromServerAsync());
        RefreshBacklogCommand = new AsyncRelayCommand(_ => RefreshBacklogAsync());
        RetryStalledCommand = new AsyncRelayCommand(_ => RetryStalledAsync());

        // The preview load is started and not awaited; it yields to let the window paint before
        // reading the logo bytes.
        _ = RefreshLogoPreviewAsync();
        // Sections are built and named, and the first one selected, only after the sub view models
        // and commands above exist.
        BuildSections();

        // A language change re-translates every section's title and keywords and reapplies the
        // filter, so the current search is matched against the words of the new language.
        _localization.LanguageChanged += (_, _) => NameSections();
        // Dirty tracking listens to this object's own property notifications, hooked last so
        // nothing set during construction counts as an edit.
        PropertyChanged += OnFieldChanged;
    }

    /// <summary>The questions that match the search (or all of them) — what the
    /// list on the left shows.</summary>
    public System.Collections.ObjectModel.ObservableCollection<SettingsSectionViewModel> VisibleSections { get; } = [];

    private string _sectionSearch = string.Empty;
    /// <summary>
    /// The setter reapplies the filter every time it runs. With the English fallback keywords, a
    /// search for "logo" finds that word only in the School section's keywords.
    /// </summary>
    public string SectionSearch
    {
        get => _sectionSearch;
        set
        {
            SetField(ref _sectionSearch, value);
            ApplySectionFilter();
        }
    }

    private SettingsSectionViewModel? _selectedSection;
    public SettingsSectionViewModel? SelectedSection
    {
        get => _selectedSection;
        set
        {
            // The list rebuilds when the search changes, and WPF then knows the
            // selected question by what it *was* — which equals nothing after
            // the rebuild — so it hands us null. We keep our place; only a
            // deliberate choice of another question (or none) moves us.
            if (value is null && _selectedSection is not null && VisibleSections.Contains(_selectedSection))
            {
                return;
            }
            // When SetFieldChanged reports no change, no flags are raised and no load is started.
            if (!SetFieldChanged(ref _selectedSection, value)) return;

            NotifySectionVisibility();
            // The load is started and not awaited; choosing no section (null) loads nothing.
            _ = value?.EnsureLoadedAsync();
        }
    }

    /// <summary>
    /// Each flag compares the selected key with one section constant, so at most one is true, and
    /// all are false when nothing is selected.
    /// </summary>
    public bool IsSchoolSection => _selectedSection?.Key == SectionSchool;
    public bool IsAppearanceSection => _selectedSection?.Key == SectionAppearance;
    public bool IsScheduleSection => _selectedSection?.Key == SectionSchedule;
    public bool IsBrandingSection => _selectedSection?.Key == SectionBranding;
    public bool IsRemarksSection => _selectedSection?.Key == SectionRemarks;
    public bool IsPromotionSection => _selectedSection?.Key == SectionPromotion;
    public bool IsDesignsSection => _selectedSection?.Key == SectionDesigns;
    public bool IsUpdatesSection => _selectedSection?.Key == SectionUpdates;
    public bool IsSyncSection => _selectedSection?.Key == SectionSync;
    public bool IsDataSection => _selectedSection?.Key == SectionData;

    /// <summary>True when the search has matched nothing.</summary>
    public bool HasNoSectionMatch => VisibleSections.Count == 0;

    /// <summary>
    /// The flags are computed from _selectedSection, so each must be raised by name whenever the
    /// selection changes; a new section needs its own flag added here.
    /// </summary>
    private void NotifySectionVisibility()
    {
        OnPropertyChanged(nameof(IsSchoolSection));
        OnPropertyChanged(nameof(IsAppearanceSection));
        OnPropertyChanged(nameof(IsScheduleSection));
        OnPropertyChanged(nameof(IsBrandingSection));
        OnPropertyChanged(nameof(IsRemarksSection));
        OnPropertyChanged(nameof(IsPromotionSection));
        OnPropertyChanged(nameof(IsDesignsSection));
        OnPropertyChanged(nameof(IsUpdatesSection));
        OnPropertyChanged(nameof(IsSyncSection));
        OnPropertyChanged(nameof(IsDataSection));
    }

    /// <summary>
    /// The order of this list is the order shown on the page. Appearance has no loader because its
    /// swatch options are built in the constructor, and Sync uses RefreshBacklogAsync as its
    /// loader, so opening it reads the backlog afresh.
    /// </summary>
    private void BuildSections()
    {
        _allSections.AddRange([
            new SettingsSectionViewModel(SectionSchool, "SchoolOutline", LoadSchoolInfoAsync),
            new SettingsSectionViewModel(SectionAppearance, "PaletteOutline"),
            new SettingsSectionViewModel(SectionSchedule, "CalendarWeekOutline", LoadScheduleSettingsAsync),
            new SettingsSectionViewModel(SectionBranding, "FormatPaint", async () => await ReportBranding.LoadAsync()),
            new SettingsSectionViewModel(SectionRemarks, "CommentCheckOutline", async () => await GradeRemarks.LoadAsync()),
            new SettingsSectionViewModel(SectionPromotion, "TrendingUp", async () => await Promotion.LoadAsync()),
            new SettingsSectionViewModel(SectionDesigns, "FileDocumentOutline", LoadReportCardsAsync),
            new SettingsSectionViewModel(SectionSync, "CloudSyncOutline", RefreshBacklogAsync),
            new SettingsSectionViewModel(SectionData, "DatabaseArrowRightOutline", async () => await SchoolData.LoadAsync()),
            new SettingsSectionViewModel(SectionUpdates, "DownloadOutline", async () => await Updates.LoadAsync()),
        ]);
        // Titles and keywords are set before the first filter runs, since NameSections ends by
        // filling VisibleSections.
        NameSections();

        // The field is set directly, skipping the SelectedSection setter, so no load starts during
        // construction; InitializeAsync performs the first load.
        _selectedSection = _allSections[0];
        NotifySectionVisibility();
    }

    /// <summary>Names the questions, and the words they may be found by, from
    /// the active language.</summary>
    private void NameSections()
    {
        // Each lookup passes an English text that Translate is given alongside the key.
        string T(string key, string fallback) => _localization.Translate(key, fallback);

        foreach (var section in _allSections)
        {
            switch (section.Key)
            {
                case SectionSchool:
                    section.SetText(T("ManagementSettings_Nav_School", "School information"),
                        T("ManagementSettings_Keywords_School", "name address telephone email motto logo registration level"));
                    break;

                case SectionAppearance:
                    section.SetText(T("ManagementSettings_Nav_Appearance", "Appearance"),
                        T("ManagementSettings_Keywords_Appearance", "theme dark light colour swatch language"));
                    break;

                case SectionSchedule:
                    section.SetText(T("ManagementSettings_Nav_Schedule", "Schedule"),
                        T("ManagementSettings_Keywords_Schedule", "working days week timetable periods"));
                    break;

                case SectionBranding:
                    section.SetText(T("ManagementSettings_Nav_Branding", "Report branding"),
                        T("ManagementSettings_Keywords_Branding", "letterhead signature stamp signatory government heading emblem font colour bank"));
                    break;

                case SectionRemarks:
                    section.SetText(T("ManagementSettings_Nav_Remarks", "Grade remarks"),
                        T("ManagementSettings_Keywords_Remarks", "competence scale band average remark report card"));
                    break;

                case SectionPromotion:
                    section.SetText(T("ManagementSettings_Nav_Promotion", "Promotion"),
                        T("ManagementSettings_Keywords_Promotion", "promote promotion repeat next class end of year criteria average papers passed council"));
                    break;

                case SectionDesigns:
                    section.SetText(T("ManagementSettings_Nav_Designs", "Report designs"),
                        T("ManagementSettings_Keywords_Designs", "layout look default classic modern letterhead preview"));
                    break;

                case SectionSync:
                    section.SetText(T("ManagementSettings_Nav_Sync", "Sync and restore"),
                        T("ManagementSettings_Keywords_Sync", "backlog stalled server restore repair backup"));
                    break;

                case SectionUpdates:
                    section.SetText(T("ManagementSettings_Nav_Updates", "Updates"),
                        T("ManagementSettings_Keywords_Updates", "update version upgrade download install new release latest"));
                    break;

                case SectionData:
                    section.SetText(T("SchoolData_Nav_Title", "School data"),
                        T("SchoolData_Keywords", "export import backup move computer transfer migrate copy restore package"));
                    break;
            }
        }

        // The filter is reapplied so the visible list and HasNoSectionMatch reflect the newly
        // translated words.
        ApplySectionFilter();
    }

    /// <summary>
    /// Clearing and refilling the collection is what makes WPF hand SelectedSection a null, which
    /// its setter ignores while the chosen section is still visible.
    /// </summary>
    private void ApplySectionFilter()
    {
        VisibleSections.Clear();
        foreach (var section in _allSections.Where(s => s.Matches(_sectionSearch)))
        {
            VisibleSections.Add(section);
        }
        // HasNoSectionMatch is computed from the collection, so it is raised after every rebuild.
        OnPropertyChanged(nameof(HasNoSectionMatch));
    }

    /// <summary>
    /// Loads the section selected in BuildSections; later selections load through the
    /// SelectedSection setter instead. With no section selected it does nothing.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_selectedSection is not null)
        {
            await _selectedSection.EnsureLoadedAsync();
        }
    }

    // ---- unsaved-changes tracking (per section) ----

    // The questions a person is really answering. The tools that merely sit in the
    // list — the backup, the repair — are not answers, so they are never asked to
    // save anything.
    private static readonly Dictionary<string, string> DirtyFields = new()
    {
        [nameof(SchoolAddress)] = SectionSchool,
        [nameof(SchoolTelephone)] = SectionSchool,
        [nameof(SchoolEmail)] = SectionSchool,
        [nameof(SchoolMotto)] = SectionSchool,
        [nameof(Description)] = SectionSchool,
        [nameof(RegistrationNumber)] = SectionSchool,
        [nameof(SelectedLevel)] = SectionSchool,
        [nameof(WorkdayMon)] = SectionSchedule,
        [nameof(WorkdayTue)] = SectionSchedule,
        [nameof(WorkdayWed)] = SectionSchedule,
        [nameof(WorkdayThu)] = SectionSchedule,
        [nameof(WorkdayFri)] = SectionSchedule,
        [nameof(WorkdaySat)] = SectionSchedule,
        [nameof(WorkdaySun)] = SectionSchedule,
    };

    /// <summary>
    /// True while a loader copies stored values into the fields, so OnFieldChanged ignores them;
    /// each loader clears it in a finally block so a failed read cannot leave tracking switched
    /// off.
    /// </summary>
    private bool _loadingFields;

    /// <summary>
    /// Typing in SchoolEmail raises "SchoolEmail", which DirtyFields maps to "school", so that
    /// section is marked unsaved. A name not in the map, such as SectionSearch or SelectedSection,
    /// is ignored.
    /// </summary>
    private void OnFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_loadingFields || e.PropertyName is null) return;
        if (DirtyFields.TryGetValue(e.PropertyName, out var section)) MarkDirty(section, true);
    }

    /// <summary>
    /// An unknown key changes no section, but the four summary properties are still raised, since
    /// any of them may depend on the flag just set.
    /// </summary>
    private void MarkDirty(string sectionKey, bool dirty)
    {
        var section = _allSections.FirstOrDefault(s => s.Key == sectionKey);
        if (section is not null) section.HasUnsavedChanges = dirty;

        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(UnsavedWarning));
        OnPropertyChanged(nameof(SchoolHasChanges));
        OnPropertyChanged(nameof(ScheduleHasChanges));
    }

    // The two question pages that keep their own save button.
    public bool SchoolHasChanges => IsDirty(SectionSchool);
    /// <summary>
    /// Only the School and Schedule sections are ever marked, because DirtyFields maps every
    /// tracked property to one of these two keys.
    /// </summary>
    public bool ScheduleHasChanges => IsDirty(SectionSchedule);

    /// <summary>
    /// The comparison with true turns a missing section (null) into false.
    /// </summary>
    private bool IsDirty(string key) => _allSections.FirstOrDefault(s => s.Key == key)?.HasUnsavedChanges == true;

    /// <summary>One place saves several things, so a change left behind is
    /// named plainly.</summary>
    public bool HasUnsavedChanges => _allSections.Any(s => s.HasUnsavedChanges);

    public string UnsavedWarning
    {
        get
        {
            // Titles are listed in section order. With both tracked sections marked and English
            // titles, the warning reads "Unsaved changes in School information, Schedule."
            var dirty = _allSections.Where(s => s.HasUnsavedChanges).Select(s => s.Title).ToList();
            if (dirty.Count == 0) return string.Empty;

            // Replace is used rather than string.Format, so a translation containing other braces
            // is shown as written instead of throwing.
            return _localization.Translate("ManagementSettings_Unsaved_Warning", "Unsaved changes in {0}.")
                .Replace("{0}", string.Join(", ", dirty));
        }
    }

    // Branding, remarks and promotion carry their own view models and load rules.
    public ReportBrandingViewModel ReportBranding { get; }
    public GradeRemarksViewModel GradeRemarks { get; }
    public PromotionSettingsViewModel Promotion { get; }

    public ObservableCollection<SwatchOptionViewModel> PrimarySwatchOptions { get; }
    public ObservableCollection<SwatchOptionViewModel> SecondarySwatchOptions { get; }

    // Dark-mode counterparts list an "Auto" entry (the swatch's own dark shade)
    // followed by the light swatches.
    public ObservableCollection<SwatchOptionViewModel> PrimaryDarkSwatchOptions { get; }

    public ObservableCollection<SwatchOptionViewModel> SecondaryDarkSwatchOptions { get; }

    /// <summary>
    /// The theme is changed first, then exactly the clicked option is marked selected by reference.
    /// The Auto preview in the dark list reads AutoPrimaryDarkColor after the change, so it shows
    /// the dark shade of the newly chosen swatch.
    /// </summary>
    internal void SelectPrimarySwatch(SwatchOptionViewModel swatch)
    {
        _themeService.SetPrimarySwatch(swatch.Name);
        foreach (var option in PrimarySwatchOptions) option.IsSelected = ReferenceEquals(option, swatch);
        RefreshAutoPreview(PrimaryDarkSwatchOptions, _themeService.AutoPrimaryDarkColor);
    }

    /// <summary>
    /// Same order as the primary case, applied to the secondary lists and the secondary Auto
    /// colour.
    /// </summary>
    internal void SelectSecondarySwatch(SwatchOptionViewModel swatch)
    {
        _themeService.SetSecondarySwatch(swatch.Name);
        foreach (var option in SecondarySwatchOptions) option.IsSelected = ReferenceEquals(option, swatch);
        RefreshAutoPreview(SecondaryDarkSwatchOptions, _themeService.AutoSecondaryDarkColor);
    }

    /// <summary>
    /// Choosing Auto stores null, which BuildDarkOptions reads back as Auto being the selected
    /// entry.
    /// </summary>
    internal void SelectPrimaryDarkSwatch(SwatchOptionViewModel swatch)
    {
        _themeService.SetPrimaryDarkSwatch(swatch.IsAuto ? null : swatch.Name);
        foreach (var option in PrimaryDarkSwatchOptions) option.IsSelected = ReferenceEquals(option, swatch);
    }

    internal void SelectSecondaryDarkSwatch(SwatchOptionViewModel swatch)
    {
        _themeService.SetSecondaryDarkSwatch(swatch.IsAuto ? null : swatch.Name);
        foreach (var option in SecondaryDarkSwatchOptions) option.IsSelected = ReferenceEquals(option, swatch);
    }

    /// <summary>
    /// A list without an Auto entry is left unchanged.
    /// </summary>
    private static void RefreshAutoPreview(ObservableCollection<SwatchOptionViewModel> options, System.Windows.Media.Color autoColor)
        => options.FirstOrDefault(o => o.IsAuto)?.UpdateAutoColor(autoColor);

    /// <summary>
    /// The Auto label is translated once, when the list is built. Swatch names match
    /// case-insensitively; a null current name selects only Auto, and a name found nowhere in the
    /// list leaves every option unselected.
    /// </summary>
    private ObservableCollection<SwatchOptionViewModel> BuildDarkOptions(IReadOnlyList<SwatchInfo> swatches, string? currentName, System.Windows.Media.Color autoColor, Action<SwatchOptionViewModel> onSelect)
    {
        var autoLabel = _localization.Translate("Settings_Appearance_Auto", "Auto");
        var options = new ObservableCollection<SwatchOptionViewModel>
        {
            new(autoLabel, autoColor, currentName == null, onSelect),
        };
        foreach (var swatch in swatches)
            options.Add(new SwatchOptionViewModel(swatch, string.Equals(swatch.Name, currentName, StringComparison.OrdinalIgnoreCase), onSelect));
        return options;
    }
    public ObservableCollection<ReportTypeCardViewModel> ReportTypeCards { get; }

    /// <summary>Exporting and importing the school's data as a backup package.</summary>
    public SchoolDataViewModel SchoolData { get; }

    /// <summary>Checking whether a newer version is available.</summary>
    public UpdateSettingsViewModel Updates { get; }

    /// <summary>Copies the school held on the main server to this computer.</summary>
    public ICommand RestoreFromServerCommand { get; }

    private string _restoreStatusMessage = string.Empty;
    public string RestoreStatusMessage
    {
        get => _restoreStatusMessage;
        private set => SetField(ref _restoreStatusMessage, value);
    }

    /// <summary>
    /// The earlier message is cleared first, so a cancelled restore leaves no stale text behind.
    /// </summary>
    private async Task RestoreFromServerAsync()
    {
        RestoreStatusMessage = string.Empty;

        try
        {
            // A fresh view model is requested from the container each time the restore is started.
            var viewModel = App.Services.GetRequiredService<RestoreFromServerViewModel>();

            // PrepareAsync returning false means there is nothing to copy, so no window opens and
            // the sync worker is never stopped.
            if (!await viewModel.PrepareAsync())
            {
                RestoreStatusMessage = _localization.Translate("Settings_Restore_Unavailable",
                    "There is nothing to copy: either this computer already holds data for the school, or the server has none.");
                return;
            }

            // GetService returns null when no worker is registered; the copy then runs without
            // anything to stop or restart.
            var worker = App.Services.GetService<ISyncWorker>();

            // The sync worker is stopped while the copy runs, so nothing goes out
            // before it has come in.
            if (worker is not null) worker.Stop();
            // The worker is restarted in a finally block, so it resumes even if the window throws,
            // using the school id read after the dialog has closed.
            try
            {
                var window = new Views.Forms.RestoreFromServerWindow(viewModel)
                {
                    Owner = System.Windows.Application.Current?.MainWindow,
                };
                window.ShowDialog();
            }
            finally
            {
                if (worker is not null) worker.Start(_schoolContext.CurrentSchoolId);
            }

            // A restore that did not complete, such as a closed window, leaves the message empty.
            RestoreStatusMessage = viewModel.Restored
                ? _localization.Translate("Settings_Restore_Done", "The school's data has been copied to this computer.")
                : string.Empty;

            // The backlog is re-read so the sync section reflects the copied data.
            await RefreshBacklogAsync();
        }
        catch (Exception ex)
        {
            // Any failure, including one from PrepareAsync or the window, is shown as the
            // exception's own message.
            RestoreStatusMessage = ex.Message;
        }
    }

    // ---- sync repair: see, and send again, what could not be synced ----

    /// <summary>One sync problem: whether its detail is open, whether it is
    /// being sent again, and what that came to.</summary>
    public sealed class SyncProblemVm : ViewModelBase
    {
        /// <summary>
        /// The problem as read from the server, kept so Reason, RawError and Technical are computed
        /// from it on each read.
        /// </summary>
        private readonly ZalsaRen.Library.Services.SyncProblemRow _row;
        /// <summary>
        /// Sends one log entry again by its id; the page supplies it with the school already bound
        /// in.
        /// </summary>
        private readonly Func<long, Task<SyncResendOutcome>> _resend;
        private bool _detailShown;
        private bool _isBusy;
        private string _outcome = string.Empty;
        private bool _wasSent;

        public SyncProblemVm(
            ZalsaRen.Library.Services.SyncProblemRow row,
            Func<long, Task<SyncResendOutcome>> resend,
            string recordWord,
            string whenWord)
        {
            _row = row;
            _resend = resend;
            // Built once from the record name and the formatted time, joined by a middle dot.
            Headline = $"{recordWord} · {whenWord}";
            // Resending is allowed only while no send for this row is running.
            ResendCommand = new AsyncRelayCommand(_ => ResendAsync(), _ => !IsBusy);
        }

        public long LogId => _row.LogId;

        public string Headline { get; }

        // What someone reads: plain words first, the server's sentence underneath
        // when the words were not enough, the ids only when someone is looking
        // for them.
        public string Reason => SyncProblemExplainer.Describe(_row.EntityName, _row.ErrorMessage);
        /// <summary>
        /// Falls back to a fixed sentence when the server's message is blank or whitespace.
        /// </summary>
        public string RawError => string.IsNullOrWhiteSpace(_row.ErrorMessage) ? "(the server gave no message)" : _row.ErrorMessage;
        /// <summary>
        /// With entity "students", id 42, operation "UPDATE" and log 7, this reads "students #42 ·
        /// UPDATE · log 7".
        /// </summary>
        public string Technical => $"{_row.EntityName} #{_row.EntityId} · {_row.OperationType} · log {_row.LogId}";

        public bool IsGivenUpOn => _row.IsGivenUpOn;
        public int RetryCount => _row.RetryCount;

        public bool DetailShown
        {
            get => _detailShown;
            set => SetField(ref _detailShown, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                SetField(ref _isBusy, value);
                // Asks WPF to re-run CanExecute checks, so commands that listen to
                // RequerySuggested see the new IsBusy value.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>What happened the last time this one was sent again.</summary>
        public string Outcome
        {
            get => _outcome;
            private set
            {
                SetField(ref _outcome, value);
                // HasOutcome is computed from Outcome, so it is raised whenever Outcome is set.
                OnPropertyChanged(nameof(HasOutcome));
            }
        }

        /// <summary>
        /// An empty message counts as no outcome, even after a send.
        /// </summary>
        public bool HasOutcome => Outcome.Length > 0;
        public bool WasSent
        {
            get => _wasSent;
            private set => SetField(ref _wasSent, value);
        }

        public ICommand ResendCommand { get; }

        public void ToggleDetail() => DetailShown = !DetailShown;

        /// <summary>
        /// IsBusy is reset in finally, so the button comes back even when the send throws; an
        /// exception leaves WasSent and Outcome as they were and passes on to the caller.
        /// </summary>
        private async Task ResendAsync()
        {
            IsBusy = true;
            try
            {
                var result = await _resend(_row.LogId);
                WasSent = result.Sent;
                Outcome = result.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// What the background pass reads for one report type, so the cards can be built afterwards on
    /// the calling thread. Letterhead is null for designs that do not draw in bands.
    /// </summary>
    private sealed record PreparedReportType(
        ReportTypeInfo Type,
        IReadOnlyList<ReportDesignInfo> Designs,
        long SelectedId,
        ReportSigningChoice Signing,
        string? Letterhead);

    /// <summary>
    /// Rebuilt by LoadSyncProblemsAsync each time the backlog is refreshed.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SyncProblemVm> SyncProblems { get; } = [];

    public ICommand RefreshBacklogCommand { get; }
    public ICommand RetryStalledCommand { get; }

    private bool _hasSyncProblems;
    public bool HasSyncProblems { get => _hasSyncProblems; private set => SetField(ref _hasSyncProblems, value); }

    private string _syncBacklogSummary = string.Empty;
    public string SyncBacklogSummary { get => _syncBacklogSummary; private set => SetField(ref _syncBacklogSummary, value); }

    private string _syncBacklogDetail = string.Empty;
    public string SyncBacklogDetail { get => _syncBacklogDetail; private set => SetField(ref _syncBacklogDetail, value); }

    /// <summary>This computer's own id as the server knows it: the configured
    /// device id, or else the machine id.</summary>
    public string ThisDeviceId
    {
        get
        {
            // A missing SyncSettings or a blank DeviceId both fall back to the machine id, which
            // is computed again on every read.
            var configured = App.Services.GetService<SyncSettings>()?.DeviceId;
            return string.IsNullOrWhiteSpace(configured)
                ? ZalsaRen.Library.Services.Licensing.ActivationKeyService.ComputeMachineId()
                : configured;
        }
    }

    /// <summary>
    /// When no synchronisation service is registered, the method returns and the previous summary,
    /// detail and list stay as they were.
    /// </summary>
    private async Task RefreshBacklogAsync()
    {
        try
        {
            var sync = App.Services.GetService<ISynchronizationService>();
            if (sync is null) return;
            // The school id is narrowed to int, as GetBacklogAsync takes it.
            _backlog = await sync.GetBacklogAsync((int)_schoolContext.CurrentSchoolId);
            HasSyncProblems = _backlog.HasProblems;
            // With 2 failed sends and 1 quarantined change, the English text reads "2 change(s)
            // could not be sent and 1 could not be applied here."; with no problems it reports
            // PendingPush instead.
            SyncBacklogSummary = _backlog.HasProblems
                ? string.Format(_localization.Translate("Settings_SyncRepair_Problems", "{0} change(s) could not be sent and {1} could not be applied here."), _backlog.FailedPush, _backlog.Quarantined)
                : string.Format(_localization.Translate("Settings_SyncRepair_Healthy", "Everything has been sent. {0} change(s) waiting to go out."), _backlog.PendingPush);
            // No last error shows as an empty detail.
            SyncBacklogDetail = _backlog.LastError ?? string.Empty;
            // The problem list is refreshed in the same pass, so the summary and the rows come
            // from the same moment.
            await LoadSyncProblemsAsync(sync);
        }
        catch (Exception)
        {
        }
    }

    private async Task LoadSyncProblemsAsync(ISynchronizationService sync)
    {
        try
        {
            var schoolId = (int)_schoolContext.CurrentSchoolId;
            // At most 100 problem rows are read for the list.
            var problems = await sync.GetProblemsAsync(schoolId, 100);

            // The list is cleared only after the fetch succeeds, so a failed fetch keeps the
            // previous rows.
            SyncProblems.Clear();
            foreach (var row in problems)
            {
                // Each row gets a resend function that captures this school id and service, so a
                // row can be sent again without going back through the page.
                SyncProblems.Add(new SyncProblemVm(
                    row,
                    logId => sync.ResendAsync(schoolId, logId),
                    SyncProblemExplainer.RecordName(row.EntityName),
                    row.CreatedAt.ToLocalTime().ToString("dd MMM yyyy, HH:mm")));
            }
            // HasSyncProblemList is computed from the collection, so it is raised once the list
            // has been rebuilt.
            OnPropertyChanged(nameof(HasSyncProblemList));
        }
        catch (Exception)
        {
        }
    }

    public bool HasSyncProblemList => SyncProblems.Count > 0;

    private async Task RetryStalledAsync()
    {
        try
        {
            var sync = App.Services.GetService<ISynchronizationService>();
            if (sync is null) return;
            // The count returned is the number of stalled changes queued for another attempt.
            var changed = await sync.RetryStalledAsync((int)_schoolContext.CurrentSchoolId);
            SyncBacklogDetail = string.Format(_localization.Translate("Settings_SyncRepair_Retried", "{0} change(s) will be tried again on the next sync."), changed);
            await RefreshBacklogAsync();
        }
        catch (Exception ex)
        {
            SyncBacklogDetail = ex.Message;
        }
    }

    private string _reportStatusMessage = string.Empty;
    public string ReportStatusMessage
    {
        get => _reportStatusMessage;
        private set => SetField(ref _reportStatusMessage, value);
    }

    /// <summary>
    /// Who can sign and which layouts are customised are each read once and shared by every card;
    /// the per-type reads then run on the thread pool, and the cards are built afterwards on the
    /// calling context.
    /// </summary>
    private async Task LoadReportCardsAsync()
    {
        try
        {
            // One lookup of who can sign, reused by every card.
            var (signatoryOptions, stampAvailable) = await LoadSignatoryOptionsAsync();
            // The letterhead choices are built from the active language and handed only to cards
            // whose design has a letterhead.
            var letterheadOptions = LetterheadOption.All(_localization);

            // Which layouts the school has customised. Read once, used by every card.
            IReadOnlySet<string> customised;
            try
            {
                customised = await App.Services.GetRequiredService<IReportDesignerService>().CustomisedLooksAsync();
            }
            catch (Exception)
            {
                // If the customised looks cannot be read, an empty set is used, so no card is
                // marked customised and the cards still load.
                customised = new HashSet<string>();
            }

            // Runs on the thread pool because every type needs several service calls and IsBanded
            // may load a template from disk.
            var prepared = await Task.Run(async () =>
            {
                var built = new List<PreparedReportType>();
                var types = await _reportDesigns.GetReportTypesAsync();
                foreach (var type in types)
                {
                    try
                    {
                        var designs = await _reportDesigns.GetDesignsAsync(type.Code);
                        // Report types with no designs get no card at all.
                        if (designs.Count == 0) continue;

                        var selected = await _reportDesigns.GetSelectedDesignAsync(type.Code);
                        var signing = await _reportDesigns.GetSigningAsync(type.Code);

                        // Only designs that draw in bands have a letterhead layer; the
                        // others print the plain way, so the chooser has nothing to bind.
                        var letterhead = IsBanded(selected)
                            ? (await _reportDesigns.GetLetterheadAsync(type.Code)).Code
                            : null;

                        built.Add(new PreparedReportType(type, designs, selected.Id, signing, letterhead));
                    }
                    catch (Exception)
                    {
                        // One broken report must not blank the whole page; the rest still load.
                    }
                }
                return built;
            });

            foreach (var report in prepared)
            {
                // Cards without a letterhead get null options, so their chooser has nothing to
                // offer.
                var card = new ReportTypeCardViewModel(report.Type, report.Designs, report.SelectedId, this, signatoryOptions, report.Signing, stampAvailable, report.Letterhead is null ? null : letterheadOptions, report.Letterhead);
                // Marks whether this card's layout is among the customised ones read above.
                card.MarkCustomised(customised);
                ReportTypeCards.Add(card);
            }
        }
        catch (Exception ex)
        {
            ReportStatusMessage = "Failed to load reports: " + ex.Message;
        }
    }

    /// <summary>
    /// The choice is saved before the items change, so a failed save leaves the old selection
    /// marked and shows the error instead.
    /// </summary>
    internal async Task SelectDesignAsync(ReportTypeCardViewModel card, long designId)
    {
        try
        {
            await _reportDesigns.SetSelectedDesignAsync(card.Code, designId);
            // Exactly one design in the card ends up selected: the one whose id was saved.
            foreach (var design in card.Designs)
                design.IsSelected = design.Id == designId;
            // The fallback text carries the card's name; it is shown when no translation is found
            // for the key.
            ReportStatusMessage = _localization.Translate("Settings_ReportDesigns_Saved", "Selected design for " + card.Name + ".");
        }
        catch (Exception ex)
        {
            ReportStatusMessage = "Could not save selection: " + ex.Message;
        }
    }

    // Who can sign the documents, as the combo offers them. "No signature" is
    // always there.
    private async Task<(IReadOnlyList<SignatoryOption> Options, bool StampAvailable)> LoadSignatoryOptionsAsync()
    {
        // "No signature" always comes first, with a null id, so the list is never empty.
        var options = new List<SignatoryOption>
        {
            new(null, _localization.Translate("Settings_ReportDesigns_NoSignature", "No signature")),
        };

        try
        {
            var repository = App.Services.GetRequiredService<ISchoolSignatoryRepository>();
            var schoolId = _schoolContext.CurrentSchoolId;

            // OrderByDescending on a boolean puts default signatures first; the others keep the
            // order the repository returned.
            foreach (var signature in (await repository.GetSignaturesAsync(schoolId))
                         .OrderByDescending(s => s.IsDefault))
            {
                // The title follows the active language: French uses TitleFr, any other language
                // TitleEn.
                var title = _localization.CurrentLanguage == Language.French ? signature.TitleFr : signature.TitleEn;
                // Name "A" with title "Principal" gives "A — Principal"; a name with no title
                // gives the name alone; no name gives the title, and a null title gives the id,
                // such as "#5".
                var label = !string.IsNullOrWhiteSpace(signature.Name)
                    ? (string.IsNullOrWhiteSpace(title) ? signature.Name : signature.Name + " — " + title)
                    : title ?? $"#{signature.Id}";
                options.Add(new SignatoryOption(signature.Id, label));
            }

            // The stamp checkbox is offered only when the repository holds a stamp for the school.
            return (options, stampAvailable: await repository.GetStampAsync(schoolId) is not null);
        }
        catch (Exception)
        {
            // An empty list still leaves the combo usable ("No signature"); a
            // failure here must not stop the rest of the section from loading.
            return (options, stampAvailable: false);
        }
    }

    /// <summary>The signatories changed in the tab above: every card offers the
    /// new list.</summary>
    private async Task RefreshSignatoryOptionsAsync()
    {
        // When the designs section has not been opened, there are no cards yet and nothing is
        // replaced.
        var (options, stampAvailable) = await LoadSignatoryOptionsAsync();
        foreach (var card in ReportTypeCards)
        {
            card.ReplaceSignatoryOptions(options, stampAvailable);
        }
    }

    /// <summary>Whether the design is one built by banding, so it has a
    /// letterhead. Reads the template itself.</summary>
    private static bool IsBanded(ReportDesignInfo design)
    {
        // Designs that do not use the report engine have no template to read and are never treated
        // as banded.
        if (!design.UsesReportEngine) return false;

        try
        {
            // Loads the template to read its page's Bands setting; any failure to load counts as
            // not banded, so that card simply offers no letterhead.
            var template = App.Services.GetRequiredService<Reporting.Hosting.IReportEngineHost>()
                .LoadTemplate(design.TemplatePath);
            return template.Template.Page.Bands;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal async Task SaveLetterheadAsync(ReportTypeCardViewModel card)
    {
        var selected = card.SelectedLetterhead;
        // With no letterhead chosen, nothing is saved and no message changes.
        if (selected is null) return;

        try
        {
            // On success the message names the report and the chosen letterhead, as in "{0} now
            // prints under the {1} letterhead."
            await _reportDesigns.SetLetterheadAsync(card.Code, selected.Code);
            ReportStatusMessage = string.Format(
                _localization.Translate("Settings_ReportDesigns_LetterheadSaved", "{0} now prints under the {1} letterhead."),
                card.Name, selected.Name);
        }
        catch (Exception ex)
        {
            ReportStatusMessage = "Could not save the letterhead: " + ex.Message;
        }
    }

    internal async Task SaveSigningAsync(ReportTypeCardViewModel card)
    {
        try
        {
            // A null signatory id saves "no signature"; the stamp choice is saved in the same
            // call.
            await _reportDesigns.SetSigningAsync(card.Code, card.SelectedSignatory?.Id, card.ShowStamp);

            // A sign-off kept open for this report must not keep being replayed
            // with the person it was opened for.
            App.Services.GetRequiredService<Reporting.Hosting.IReportSigningProvider>().Invalidate();

            ReportStatusMessage = _localization.Translate("Settings_ReportDesigns_SigningSaved", "Saved who signs " + card.Name + ".");
        }
        catch (Exception ex)
        {
            ReportStatusMessage = "Could not save the signature setting: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs as async void, so every failure of the preview itself is caught here and shown as a
    /// message rather than left to escape.
    /// </summary>
    internal async void PreviewDesign(ReportTypeCardViewModel card, ReportDesignItemViewModel design)
    {
        // Designs outside the report engine, and report codes SampleFor does not know, have no
        // sample to show.
        var sample = design.UsesReportEngine ? SampleFor(card.Code, design) : null;
        if (sample is null)
        {
            ReportStatusMessage = _localization.Translate("Settings_ReportDesigns_PreviewComingSoon", "Preview for '" + design.Name + "' is coming soon.");
            return;
        }

        try
        {
            await sample();
        }
        catch (Exception ex)
        {
            ReportStatusMessage = string.Format(_localization.Translate("Report_Engine_TemplateMissing", "The design '{0}' could not be opened: {1}"), design.Name, ex.Message);
        }
    }

    internal void CustomiseDesign(ReportTypeCardViewModel card, ReportDesignItemViewModel design)
    {
        // Only report-engine designs have a template the designer can open.
        if (!design.UsesReportEngine)
        {
            ReportStatusMessage = _localization.Translate("ReportDesigner_NoTemplate", "This design has no drawing that can be customised.");
            return;
        }

        // Started without awaiting; OpenDesignerAsync reports its own failures in
        // ReportStatusMessage.
        _ = OpenDesignerAsync(card, design);
    }

    private async Task OpenDesignerAsync(ReportTypeCardViewModel card, ReportDesignItemViewModel design)
    {
        try
        {
            var designer = App.Services.GetRequiredService<IReportDesignerService>();
            // The sample delegate may be null, in which case the designer receives no sample for
            // this report.
            var viewModel = new ReportDesignerViewModel(designer, _localization, SampleFor(card.Code, design));

            // The designer's font picker lists what is actually available here.
            var engine = App.Services.GetRequiredService<Reporting.Hosting.IReportEngineHost>();

            // The engine's installed font families are passed so the designer's font picker lists
            // only those; a false result means the design could not be loaded, and its status text
            // is shown instead of a window.
            if (!await viewModel.LoadAsync(card.Code, design.Code, engine.Fonts.Families))
            {
                ReportStatusMessage = viewModel.Status;
                return;
            }

            var window = new Views.Forms.ReportDesignerWindow(viewModel)
            {
                Owner = System.Windows.Application.Current?.MainWindow,
            };
            // ShowDialog blocks until the designer closes, so the customised set read next
            // reflects anything saved in it.
            window.ShowDialog();

            // Saving from the designer marks this layout as the school's own.
            card.MarkCustomised(await designer.CustomisedLooksAsync());
        }
        catch (Exception ex)
        {
            ReportStatusMessage = string.Format(_localization.Translate("ReportDesigner_LoadFailed", "This design could not be opened: {0}"), ex.Message);
        }
    }

    // The designs for which the app knows how to draw a sample report.
    private static Func<Task>? SampleFor(string reportTypeCode, ReportDesignItemViewModel design)
    {
        // The services, template path and design name are read now, so the delegate uses these
        // values even if the item's properties change later.
        var services = App.Services;
        var templatePath = design.TemplatePath;
        var designName = design.Name;

        // Student cards, student letters and receipts are recognised by lookups tried in this
        // order before the fixed codes below; the first match wins.
        if (Reporting.Hosting.StudentCardReports.Find(reportTypeCode) is { } cardKind)
        {
            return () => Reporting.Hosting.StudentCardReports.PreviewSampleAsync(services, cardKind, templatePath, designName);
        }

        if (Reporting.Hosting.StudentLetterReports.Find(reportTypeCode) is { } letterKind)
        {
            return () => Reporting.Hosting.StudentLetterReports.PreviewSampleAsync(services, letterKind, templatePath, designName);
        }

        if (Reporting.Hosting.ReceiptReports.IsReceipt(reportTypeCode))
        {
            return () => Reporting.Hosting.ReceiptReports.PreviewSampleAsync(services, reportTypeCode, templatePath, designName);
        }

        // Codes that share a preview method pass the code along so that method can tell them
        // apart; any other code returns null, meaning no preview.
        return reportTypeCode switch
        {
            "FeeRequest" => () => Reporting.Hosting.FeeRequestReports.PreviewSampleAsync(services, templatePath, designName, null),
            "MarkReminderLetter" => () => Reporting.Hosting.MarkReminderReports.PreviewSampleAsync(services, templatePath, designName),
            "Payslip" => () => Reporting.Hosting.PayslipReports.PreviewSampleAsync(services, templatePath, designName),
            "UserCredentialSlip" => () => Reporting.Hosting.CredentialSlipReports.PreviewSampleAsync(services, templatePath, designName),
            "ClassStudentList" or "ClassSubjectList" => () => Reporting.Hosting.ClassListReports.PreviewSampleAsync(services, reportTypeCode, templatePath, designName),
            "StaffList" => () => Reporting.Hosting.StaffListReports.PreviewSampleAsync(services, templatePath, designName),
            "UserCredentials" => () => Reporting.Hosting.UserCredentialListReports.PreviewSampleAsync(services, templatePath, designName),
            "FeeControl" or "FeeSummary" => () => Reporting.Hosting.FeeReports.PreviewSampleAsync(services, reportTypeCode, templatePath, designName),
            "IncomeStatement" or "ExpenditureStatement" or "IncomeExpenditureStatement" => () => Reporting.Hosting.StatementReports.PreviewSampleAsync(services, reportTypeCode, templatePath, designName),
            "PayrollRegister" or "PayrollBankTransfer" => () => Reporting.Hosting.PayrollListReports.PreviewSampleAsync(services, reportTypeCode, templatePath, designName),
            "SuspiciousMarks" or "MarkTeacherProgress" or "MarkCompletion" => () => Reporting.Hosting.MarkReports.PreviewSampleAsync(services, reportTypeCode, templatePath, designName),
            "Marksheet" or "StudentFormB" => () => Reporting.Hosting.StudentMarkReports.PreviewSampleAsync(services, reportTypeCode, templatePath, designName),
            "StaffDetails" => () => Reporting.Hosting.StaffDetailsReports.PreviewSampleAsync(services, templatePath, designName),
            "GeneralTimetable" or "TeacherTimetable" => () => Reporting.Hosting.TimetableReports.PreviewSampleAsync(services, reportTypeCode, templatePath, designName),
            "ReportCard" => () => Reporting.Hosting.ReportCardReports.PreviewSampleAsync(services, templatePath, designName),
            "Broadsheet" => () => Reporting.Hosting.BroadsheetReports.PreviewSampleAsync(services, templatePath, designName),
            "Transcript" => () => Reporting.Hosting.TranscriptReports.PreviewSampleAsync(services, templatePath, designName),
            _ => null,
        };
    }

    // ---- school logo (branded header for the report cards) ----

    private BitmapImage? _logoPreviewSource;
    public BitmapImage? LogoPreviewSource { get => _logoPreviewSource; private set => SetField(ref _logoPreviewSource, value); }

    private bool _hasLogo;
    /// <summary>
    /// Set by RefreshLogoPreviewAsync; the remove command reads it to decide whether it can run.
    /// </summary>
    public bool HasLogo { get => _hasLogo; private set => SetField(ref _hasLogo, value); }

    public ICommand BrowseLogoCommand { get; }
    public ICommand RemoveLogoCommand { get; }
    public ICommand SaveSchoolInfoCommand { get; }

    public ICommand SaveScheduleCommand { get; }

    private bool _workdayMon;
    /// <summary>
    /// The seven workday flags map to bits of WorkdaysMask: Monday 1, Tuesday 2, Wednesday 4,
    /// Thursday 8, Friday 16, Saturday 32, Sunday 64.
    /// </summary>
    public bool WorkdayMon { get => _workdayMon; set => SetField(ref _workdayMon, value); }

    private bool _workdayTue;
    public bool WorkdayTue { get => _workdayTue; set => SetField(ref _workdayTue, value); }

    private bool _workdayWed;
    public bool WorkdayWed { get => _workdayWed; set => SetField(ref _workdayWed, value); }

    private bool _workdayThu;
    public bool WorkdayThu { get => _workdayThu; set => SetField(ref _workdayThu, value); }

    private bool _workdayFri;
    public bool WorkdayFri { get => _workdayFri; set => SetField(ref _workdayFri, value); }

    private bool _workdaySat;
    public bool WorkdaySat { get => _workdaySat; set => SetField(ref _workdaySat, value); }

    private bool _workdaySun;
    public bool WorkdaySun { get => _workdaySun; set => SetField(ref _workdaySun, value); }

    private string _scheduleStatusMessage = string.Empty;
    public string ScheduleStatusMessage { get => _scheduleStatusMessage; private set => SetField(ref _scheduleStatusMessage, value); }

    private async Task LoadScheduleSettingsAsync()
    {
        long sid;
        try
        {
            // A school id that cannot be read counts as 0, and no school (0 or less) leaves the
            // fields and the cached row as they were.
            sid = 0;
            try { sid = _schoolContext.CurrentSchoolId; } catch { }
            if (sid <= 0) return;
            // GetOrCreateAsync is run on the thread pool; the row it returns is kept for saving.
            _scheduleSettings = await Task.Run(() => _scheduleRepo.GetOrCreateAsync(sid));
            // A mask of 31 (1+2+4+8+16) ticks Monday to Friday and leaves Saturday and Sunday
            // clear.
            var mask = _scheduleSettings.WorkdaysMask;
            // Writing the flags here must not mark the schedule section unsaved, so tracking is
            // paused until the finally block.
            _loadingFields = true;
            try
            {
                WorkdayMon = (mask & 1) != 0;
                WorkdayTue = (mask & 2) != 0;
                WorkdayWed = (mask & 4) != 0;
                WorkdayThu = (mask & 8) != 0;
                WorkdayFri = (mask & 16) != 0;
                WorkdaySat = (mask & 32) != 0;
                WorkdaySun = (mask & 64) != 0;
            }
            finally
            {
                _loadingFields = false;
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task SaveScheduleSettingsAsync()
    {
        // Busy stays on until the method returns, whatever path it takes.
        using var busy = Busy.Begin();
        try
        {
            long sid = 0;
            try { sid = _schoolContext.CurrentSchoolId; } catch { }
            if (sid <= 0) return;
            // If the section was never loaded, the row is fetched now so the save still has a row
            // to update.
            if (_scheduleSettings is null)
            {
                _scheduleSettings = await _scheduleRepo.GetOrCreateAsync(sid);
            }
            // Ticking Monday, Wednesday and Friday gives 1 | 4 | 16 = 21.
            _scheduleSettings.WorkdaysMask = (WorkdayMon ? 1 : 0)
                | (WorkdayTue ? 2 : 0)
                | (WorkdayWed ? 4 : 0)
                | (WorkdayThu ? 8 : 0)
                | (WorkdayFri ? 16 : 0)
                | (WorkdaySat ? 32 : 0)
                | (WorkdaySun ? 64 : 0);
            await _scheduleRepo.UpdateAsync(sid, _scheduleSettings);
            // The section is marked clean only after UpdateAsync returns; a failure leaves it
            // unsaved and shows the error instead.
            MarkDirty(SectionSchedule, false);
            ScheduleStatusMessage = _localization.Translate("ManagementSettings_Schedule_Saved", "Schedule settings saved.");
        }
        catch (Exception ex)
        {
            ScheduleStatusMessage = "Failed to save: " + ex.Message;
        }
    }

    private string _schoolAddress = string.Empty;
    public string SchoolAddress { get => _schoolAddress; set => SetField(ref _schoolAddress, value); }

    private string? _schoolTelephone;
    public string? SchoolTelephone { get => _schoolTelephone; set => SetField(ref _schoolTelephone, value); }

    private string? _schoolEmail;
    public string? SchoolEmail { get => _schoolEmail; set => SetField(ref _schoolEmail, value); }

    private string? _schoolMotto;
    public string? SchoolMotto { get => _schoolMotto; set => SetField(ref _schoolMotto, value); }

    private string? _description;
    public string? Description { get => _description; set => SetField(ref _description, value); }

    private string? _registrationNumber;
    public string? RegistrationNumber { get => _registrationNumber; set => SetField(ref _registrationNumber, value); }

    private string _selectedLevel = "Secondary";
    /// <summary>
    /// Starts as "Secondary", the same value used when a stored level is null.
    /// </summary>
    public string SelectedLevel { get => _selectedLevel; set => SetField(ref _selectedLevel, value); }

    private async Task BrowseLogoAsync()
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select School Logo",
            Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif"
        };

        // A cancelled file dialog ends the action with no message.
        if (picker.ShowDialog() != true) return;

        // The school is checked after the file is chosen; with no school, a warning is shown and
        // nothing is imported.
        var schoolId = CurrentSchoolIdOrZero();
        if (schoolId <= 0)
        {
            MessageBox.Show(
                _localization.Translate("ManagementSettings_LogoNeedsSchool", "Sign in to a school before setting its logo."),
                _localization.Translate("ManagementSettings_LogoFailedTitle", "Logo Import Failed"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // ImportAsync returns null when the file cannot be imported, which is reported as an
        // invalid image.
        var storedPath = await _logoService.ImportAsync(picker.FileName, schoolId);
        if (storedPath is null)
        {
            MessageBox.Show(
                _localization.Translate("ManagementSettings_LogoFailed", "The selected file could not be imported. Please choose a valid PNG, JPG, BMP or GIF image."),
                _localization.Translate("ManagementSettings_LogoFailedTitle", "Logo Import Failed"),
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
            return;
        }

        await AfterLogoChangedAsync();
    }

    private async Task RemoveLogoAsync()
    {
        using var busy = Busy.Begin();
        var schoolId = CurrentSchoolIdOrZero();
        // With no school, nothing is removed and the preview is left as it is.
        if (schoolId <= 0) return;
        await _logoService.RemoveAsync(schoolId);
        await AfterLogoChangedAsync();
    }

    /// <summary>
    /// Any exception from reading the current school id becomes 0, which every caller treats as no
    /// school.
    /// </summary>
    private long CurrentSchoolIdOrZero()
    {
        try
        {
            return _schoolContext.CurrentSchoolId;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Refreshes the settings preview of the per-school logo and tells the report branding and
    /// the Management shell's header, so importing or removing a logo takes effect at once.
    /// </summary>
    private async Task AfterLogoChangedAsync()
    {
        // The preview is refreshed first, so HasLogo and the remove command follow the new state
        // even if the steps below fail.
        await RefreshLogoPreviewAsync();

        try
        {
            // Report cards bind the provider's cached branding, so it is dropped here.
            App.Services.GetRequiredService<Reporting.Hosting.ISchoolBrandingProvider>().Invalidate();

            // …and the open Management window refreshes its own header in the same breath.
            (System.Windows.Application.Current?.MainWindow?.DataContext as MainWindowViewModel)?.RefreshLogo();
        }
        catch (Exception)
        {
            // Best effort; the shell header will update on the next sign-in.
        }
    }

    /// <summary>Reads the per-school logo and shows it in the settings preview.</summary>
    private async Task RefreshLogoPreviewAsync()
    {
        // Let WPF draw first, then read the logo.
        await UiPause.LetTheWindowPaintAsync();
        // With no school, no bytes are read and the preview is cleared.
        var schoolId = CurrentSchoolIdOrZero();
        byte[]? bytes = schoolId > 0 ? await _logoService.GetBytesAsync(schoolId) : null;
        // An empty byte array counts as no logo.
        HasLogo = bytes is not null && bytes.Length > 0;

        if (bytes is not null)
        {
            // Bytes that do not decode as an image leave the preview empty rather than throwing.
            try
            {
                using var stream = new System.IO.MemoryStream(bytes);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // Cache the bytes now so the MemoryStream can be disposed when this scope exits.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only, so it can be handed to the bound image
                // without further change.
                bitmap.Freeze();
                LogoPreviewSource = bitmap;
            }
            catch
            {
                LogoPreviewSource = null;
            }
        }
        else
        {
            LogoPreviewSource = null;
        }
    }

    /// <summary>Loads the current school's saved details into the info-section fields.</summary>
    private async Task LoadSchoolInfoAsync()
    {
        long sid;
        try
        {
            sid = 0;
            try
            {
                sid = _schoolContext.CurrentSchoolId;
            }
            catch
            {
            }

            // A school id that cannot be read counts as 0, and no school leaves the fields as they
            // were.
            if (sid <= 0) return;

            // The read runs on the thread pool; a missing school leaves the fields unchanged.
            var school = await Task.Run(() => _schoolRepo.GetSchoolByIdAsync(sid));
            if (school is null) return;

            // Stored values must not mark the school section unsaved, so tracking is paused until
            // the finally block.
            _loadingFields = true;
            try
            {
                // A null address becomes an empty string and a null level becomes "Secondary",
                // matching the defaults of these fields.
                SchoolAddress = school.Address ?? string.Empty;
                SchoolTelephone = school.Telephone;
                SchoolEmail = school.Email;
                SchoolMotto = school.Motto;
                Description = school.Description;
                RegistrationNumber = school.RegistrationNumber;
                SelectedLevel = school.Level ?? "Secondary";
            }
            finally
            {
                _loadingFields = false;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Saves the editable school details and queues a sync.</summary>
    private async Task SaveSchoolInfoAsync(object? _)
    {
        try
        {
            long sid = 0;
            try
            {
                sid = _schoolContext.CurrentSchoolId;
            }
            catch
            {
            }

            // A missing school, a missing row, a false update and an exception all show the same
            // failure text, and none of them clears the unsaved mark.
            if (sid <= 0)
            {
                MessageBox.Show(_localization.Translate("Settings_SchoolInformation_SaveError", "Failed to save school information."), _localization.Translate("Settings_SchoolInformation_Save", "Save"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The stored row is read fresh, so fields this page does not edit keep their stored
            // values when it is written back.
            var school = await _schoolRepo.GetSchoolByIdAsync(sid);
            if (school is null)
            {
                MessageBox.Show(_localization.Translate("Settings_SchoolInformation_SaveError", "Failed to save school information."), _localization.Translate("Settings_SchoolInformation_Save", "Save"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Null address and level are turned into the same defaults used when loading.
            school.Address = SchoolAddress ?? string.Empty;
            school.Telephone = SchoolTelephone;
            school.Email = SchoolEmail;
            school.Motto = SchoolMotto;
            school.Description = Description;
            school.RegistrationNumber = RegistrationNumber;
            school.Level = SelectedLevel ?? "Secondary";

            var ok = await _schoolRepo.UpdateSchoolAsync(school);
            if (ok)
            {
                // The change is logged for sync only after the update succeeds, so a failed save
                // queues nothing.
                await _syncTracker.LogChangeAsync("schools", "UPDATE", sid, sid, school);
                // Cached report branding is dropped so the next printed report uses the saved
                // details.
                App.Services.GetRequiredService<Reporting.Hosting.ISchoolBrandingProvider>().Invalidate();
                // The section is marked clean before the confirmation box, so the warning has
                // already cleared when the message shows.
                MarkDirty(SectionSchool, false);
                MessageBox.Show(_localization.Translate("Settings_SchoolInformation_Saved", "School information saved."), _localization.Translate("Settings_SchoolInformation_Save", "Save"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(_localization.Translate("Settings_SchoolInformation_SaveError", "Failed to save school information."), _localization.Translate("Settings_SchoolInformation_Save", "Save"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception)
        {
            MessageBox.Show(_localization.Translate("Settings_SchoolInformation_SaveError", "Failed to save school information."), _localization.Translate("Settings_SchoolInformation_Save", "Save"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
