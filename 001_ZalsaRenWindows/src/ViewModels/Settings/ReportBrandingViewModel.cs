/*
 * The Settings page's report branding section: what every printed report takes from the school.
 * LoadAsync reads the school's report profile (French name, bank, government heading, brand
 * colours, fonts, letterhead options, emblem) and its signatories. SaveAsync writes the profile
 * and drops the cached branding so the next report picks it up. Each signatory row (a signature,
 * or the school's one stamp) is saved or deleted on its own; its picture is cleaned to a
 * transparent PNG and sealed before it is stored. Saving or deleting a signatory raises
 * SignatoriesSaved so the report design cards can offer it. Services are resolved from the
 * provider when they are needed.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Reports;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Reporting.Core.Assets;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// Edits the school's report profile and its signatories for the printed reports. Every profile
/// field reads and writes the in-memory _profile through Set, so nothing reaches the store until
/// SaveAsync, which updates it and invalidates the cached branding. LoadAsync replaces _profile,
/// refreshes all bindings at once and rebuilds the signatory rows from the repository. Each
/// SignatoryRowViewModel holds its own SchoolSignatory and calls back into this class to save,
/// delete or change its picture; a save reloads the whole section, and a save or delete raises
/// SignatoriesSaved. Commands depend on IsBusy and CanManage, and services are resolved from the
/// provider at each use.
/// </summary>
public sealed class ReportBrandingViewModel : ViewModelBase
{
    /// <summary>
    /// The permission code that CanManage asks the session for; without it the save, emblem and add
    /// commands stay disabled.
    /// </summary>
    public const string Permission = "MANAGE_REPORT_BRANDING";

    /// <summary>
    /// Ten hex colours, each made into a swatch in both the primary and the accent list; a stored
    /// colour outside this list marks no swatch.
    /// </summary>
    private static readonly string[] BrandPalette =
        ["#0D47A1", "#1565C0", "#00838F", "#00897B", "#2E7D32", "#6A1B9A", "#AD1457", "#B71C1C", "#E65100", "#37474F"];

    private readonly IServiceProvider _services;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Starts as an empty profile so that bindings read before LoadAsync have an object; LoadAsync
    /// replaces the whole instance.
    /// </summary>
    private SchoolReportProfile _profile = new();
    private bool _isBusy;
    private string _status = string.Empty;

    public ReportBrandingViewModel(IServiceProvider services, ILocalizationService localization)
    {
        _services = services;
        _localization = localization;

        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(), _ => !IsBusy && CanManage);
        BrowseEmblemCommand = new RelayCommand(_ => BrowseEmblem(), _ => !IsBusy && CanManage);
        // The emblem is removed only in memory; like the other profile fields, the change is
        // stored by SaveAsync.
        RemoveEmblemCommand = new RelayCommand(_ => Emblem = null, _ => HasEmblem && CanManage);
        AddSignatureCommand = new RelayCommand(_ => AddSignatory("Signature"), _ => CanManage);
        // Disabled once any row, saved or not, is a stamp, which keeps the list to one stamp row.
        AddStampCommand = new RelayCommand(_ => AddSignatory("Stamp"), _ => CanManage && !Signatories.Any(s => s.IsStamp));
        // An empty entry comes first, then the report engine's font families; with no engine host
        // registered, only the empty entry is offered.
        FontChoices = [string.Empty, .. _services.GetService<IReportEngineHost>()?.Fonts.Families ?? []];
        // Clicking a swatch sets ThemePrimary or ThemeAccent, and that setter then marks the
        // swatch as selected.
        PrimaryColours = new(BrandPalette.Select(hex => new BrandColourViewModel(hex, h => ThemePrimary = h)));
        AccentColours = new(BrandPalette.Select(hex => new BrandColourViewModel(hex, h => ThemeAccent = h)));
    }

    /// <summary>Raised after a signatory is saved or deleted.</summary>
    public event EventHandler? SignatoriesSaved;

    public bool CanManage
    {
        get
        {
            // Asked anew on every read, so CanExecute follows the current session. Any exception,
            // such as a session service that cannot be resolved, counts as no permission.
            try { return _services.GetRequiredService<IUserSessionService>().HasPermission(Permission); }
            catch { return false; }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        // Makes every command check IsBusy again.
        private set { if (SetFieldChanged(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public string Status { get => _status; private set => SetField(ref _status, value); }

    public IReadOnlyList<string> FontChoices { get; }
    public ObservableCollection<BrandColourViewModel> PrimaryColours { get; }
    public ObservableCollection<BrandColourViewModel> AccentColours { get; }
    public ObservableCollection<SignatoryRowViewModel> Signatories { get; } = new();

    // ---------- School and bank ----------
    public string? SchoolNameFr { get => _profile.SchoolNameFr; set => Set(v => _profile.SchoolNameFr = v, value); }
    /// <summary>
    /// These fields write straight into _profile and raise their own change; nothing is stored
    /// until SaveAsync.
    /// </summary>
    public string? ShortName { get => _profile.ShortName; set => Set(v => _profile.ShortName = v, value); }
    public string? PostalBox { get => _profile.PostalBox; set => Set(v => _profile.PostalBox = v, value); }
    public string? Website { get => _profile.Website; set => Set(v => _profile.Website = v, value); }
    public string? BankName { get => _profile.BankName; set => Set(v => _profile.BankName = v, value); }
    public string? BankBranch { get => _profile.BankBranch; set => Set(v => _profile.BankBranch = v, value); }
    public string? BankAddress { get => _profile.BankAddress; set => Set(v => _profile.BankAddress = v, value); }
    public string? BankAccountName { get => _profile.BankAccountName; set => Set(v => _profile.BankAccountName = v, value); }
    public string? BankAccountNumber { get => _profile.BankAccountNumber; set => Set(v => _profile.BankAccountNumber = v, value); }
    public string? BankSwift { get => _profile.BankSwift; set => Set(v => _profile.BankSwift = v, value); }
    public string? BankDetails { get => _profile.BankDetails; set => Set(v => _profile.BankDetails = v, value); }

    // ---------- Government heading ----------
    public string? CountryEn { get => _profile.CountryEn; set => Set(v => _profile.CountryEn = v, value); }
    public string? CountryFr { get => _profile.CountryFr; set => Set(v => _profile.CountryFr = v, value); }
    public string? NationalMottoEn { get => _profile.NationalMottoEn; set => Set(v => _profile.NationalMottoEn = v, value); }
    public string? NationalMottoFr { get => _profile.NationalMottoFr; set => Set(v => _profile.NationalMottoFr = v, value); }
    public string? MinistryEn { get => _profile.MinistryEn; set => Set(v => _profile.MinistryEn = v, value); }
    public string? MinistryFr { get => _profile.MinistryFr; set => Set(v => _profile.MinistryFr = v, value); }
    public string? RegionalDelegationEn { get => _profile.RegionalDelegationEn; set => Set(v => _profile.RegionalDelegationEn = v, value); }
    public string? RegionalDelegationFr { get => _profile.RegionalDelegationFr; set => Set(v => _profile.RegionalDelegationFr = v, value); }
    public string? DivisionalDelegationEn { get => _profile.DivisionalDelegationEn; set => Set(v => _profile.DivisionalDelegationEn = v, value); }
    public string? DivisionalDelegationFr { get => _profile.DivisionalDelegationFr; set => Set(v => _profile.DivisionalDelegationFr = v, value); }

    // ---------- Look ----------
    public string? ThemePrimary
    {
        get => _profile.ThemePrimary;
        // After writing, marks the matching swatch, ignoring case; a value outside the palette, or
        // null, leaves no swatch marked.
        set { Set(v => _profile.ThemePrimary = v, value); MarkSelected(PrimaryColours, value); }
    }

    public string? ThemeAccent
    {
        get => _profile.ThemeAccent;
        set { Set(v => _profile.ThemeAccent = v, value); MarkSelected(AccentColours, value); }
    }

    public string? HeadingFont { get => _profile.HeadingFont; set => Set(v => _profile.HeadingFont = v, value); }
    public string? BodyFont { get => _profile.BodyFont; set => Set(v => _profile.BodyFont = v, value); }

    public bool LetterheadShowMotto { get => _profile.LetterheadShowMotto; set => Set(v => _profile.LetterheadShowMotto = v, value); }
    public bool LetterheadShowContacts { get => _profile.LetterheadShowContacts; set => Set(v => _profile.LetterheadShowContacts = v, value); }
    public bool LetterheadShowRegistration { get => _profile.LetterheadShowRegistration; set => Set(v => _profile.LetterheadShowRegistration = v, value); }
    public bool LetterheadShowDelegations { get => _profile.LetterheadShowDelegations; set => Set(v => _profile.LetterheadShowDelegations = v, value); }

    /// <summary>The emblem printed in the government heading, as Base64; null for none.</summary>
    public string? Emblem
    {
        get => _profile.EmblemImage;
        // HasEmblem is computed from the profile, so its change is raised here by hand.
        private set { Set(v => _profile.EmblemImage = v, value); OnPropertyChanged(nameof(HasEmblem)); }
    }

    public bool HasEmblem => !string.IsNullOrEmpty(_profile.EmblemImage);

    public ICommand SaveCommand { get; }
    public ICommand BrowseEmblemCommand { get; }
    public ICommand RemoveEmblemCommand { get; }
    public ICommand AddSignatureCommand { get; }
    public ICommand AddStampCommand { get; }

    /// <summary>
    /// Resolved from the school context on each use, so it follows the current school.
    /// </summary>
    private long SchoolId => _services.GetRequiredService<ISchoolContext>().CurrentSchoolId;

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            _profile = await _services.GetRequiredService<ISchoolReportProfileRepository>().GetOrCreateAsync(SchoolId);
            // An empty property name tells WPF that every property changed, which refreshes all
            // profile bindings at once. The swatch flags are not properties of this object, so
            // they are set next.
            OnPropertyChanged(string.Empty);
            MarkSelected(PrimaryColours, ThemePrimary);
            MarkSelected(AccentColours, ThemeAccent);

            Signatories.Clear();
            // The rows are rebuilt from the store, so unsaved rows and unsaved edits on any row
            // are dropped.
            foreach (var signatory in await _services.GetRequiredService<ISchoolSignatoryRepository>().GetAllAsync(SchoolId))
                Signatories.Add(new SignatoryRowViewModel(signatory, this));
            Status = string.Empty;
        }
        catch (Exception ex)
        {
            // Replace substitutes only the literal {0}, so a translation containing other braces
            // cannot raise the FormatException that string.Format could.
            Status = T("Settings_Branding_LoadFailed", "The report branding could not be read: {0}").Replace("{0}", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            await _services.GetRequiredService<ISchoolReportProfileRepository>().UpdateAsync(SchoolId, _profile);
            // Dropping the cached branding makes the next report read the new profile; this step
            // is skipped when UpdateAsync throws.
            _services.GetRequiredService<ISchoolBrandingProvider>().Invalidate();
            Status = T("Settings_Branding_Saved", "Report branding saved.");
        }
        catch (Exception ex)
        {
            Status = T("Settings_Branding_SaveFailed", "The report branding could not be saved: {0}").Replace("{0}", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BrowseEmblem()
    {
        var path = PickImage(T("Settings_Branding_ChooseEmblem", "Choose the emblem"));
        if (path is null) return;
        // The file's bytes are stored unchanged as Base64 in the profile and written on the next
        // save.
        Emblem = Convert.ToBase64String(File.ReadAllBytes(path));
    }

    private void AddSignatory(string kind)
    {
        // A new row is placed last and exists only in the list until its own save. IsStamp
        // compares Kind with the exact text Stamp.
        var row = new SignatoryRowViewModel(new SchoolSignatory { Kind = kind, SortOrder = Signatories.Count }, this);
        Signatories.Add(row);
    }

    internal async Task SaveSignatoryAsync(SignatoryRowViewModel row)
    {
        IsBusy = true;
        try
        {
            // Saves only this row's model, raises SignatoriesSaved, then reloads the section,
            // which also discards unsaved edits on the other rows.
            await _services.GetRequiredService<ISchoolSignatoryRepository>().SaveAsync(SchoolId, row.Model);
            Status = T("Settings_Branding_SignatorySaved", "Signatory saved.");
            SignatoriesSaved?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    internal async Task DeleteSignatoryAsync(SignatoryRowViewModel row)
    {
        // A row with a positive id is deleted from the store first; on failure the row stays and
        // the error shows. A row that was never saved is only removed from the list.
        if (row.Model.Id > 0)
        {
            try
            {
                await _services.GetRequiredService<ISchoolSignatoryRepository>().DeleteAsync(SchoolId, row.Model.Id);
                SignatoriesSaved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                return;
            }
        }
        Signatories.Remove(row);
    }

    /// <summary>Cleans the chosen scan to a transparent PNG and seals it on the row; saved with the row.</summary>
    internal void ChooseSignatoryImage(SignatoryRowViewModel row)
    {
        var path = PickImage(T("Settings_Branding_ChooseSignature", "Choose the scanned signature or stamp"));
        if (path is null) return;
        try
        {
            // Cleaning returns a PNG with its size. If no ink is found in the picture, the row is
            // left unchanged and only the status is set.
            var cleaned = SignatureImageCleaner.Clean(File.ReadAllBytes(path));
            if (cleaned.IsEmpty)
            {
                Status = T("Settings_Branding_ImageBlank", "No ink was found on that picture.");
                return;
            }
            // Protect seals the PNG onto the row's model, which is stored when the row is saved;
            // ImageChanged then refreshes HasImage.
            _services.GetRequiredService<ISignatureImageProtector>().Protect(row.Model, cleaned.Png, cleaned.Width, cleaned.Height);
            row.ImageChanged();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    internal void ClearSignatoryImage(SignatoryRowViewModel row)
    {
        // Clears the picture on the model only; the cleared state is stored with the row's next
        // save.
        _services.GetRequiredService<ISignatureImageProtector>().ClearImage(row.Model);
        row.ImageChanged();
    }

    private static string? PickImage(string title)
    {
        // Returns null when the user cancels, and the callers then do nothing.
        var dialog = new OpenFileDialog { Title = title, Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static void MarkSelected(IEnumerable<BrandColourViewModel> colours, string? hex)
    {
        foreach (var colour in colours)
            colour.IsSelected = string.Equals(colour.Hex, hex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Raises PropertyChanged with the calling property's name and makes no equality check, so
    /// every assignment notifies even when the value is unchanged.
    /// </summary>
    private void Set<T>(Action<T> assign, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        assign(value);
        OnPropertyChanged(name);
    }

    /// <summary>
    /// Returns the translated text for the key, passing the fallback to the localization service.
    /// </summary>
    private string T(string key, string fallback) => _localization.Translate(key, fallback);
}

/// <summary>One signature or the stamp, edited in place and saved on its own.</summary>
public sealed class SignatoryRowViewModel : ViewModelBase
{
    private readonly ReportBrandingViewModel _owner;

    public SignatoryRowViewModel(SchoolSignatory model, ReportBrandingViewModel owner)
    {
        Model = model;
        _owner = owner;
        // Saving is enabled only once the row has a non-blank name.
        SaveCommand = new AsyncRelayCommand(_ => _owner.SaveSignatoryAsync(this), _ => !string.IsNullOrWhiteSpace(Name));
        DeleteCommand = new AsyncRelayCommand(_ => _owner.DeleteSignatoryAsync(this));
        ChooseImageCommand = new RelayCommand(_ => _owner.ChooseSignatoryImage(this));
        // Clearing is enabled only while the model carries an image cipher.
        ClearImageCommand = new RelayCommand(_ => _owner.ClearSignatoryImage(this), _ => HasImage);
    }

    public SchoolSignatory Model { get; }
    /// <summary>
    /// Compared with the exact Kind text that AddStampCommand creates.
    /// </summary>
    public bool IsStamp => Model.Kind == "Stamp";

    /// <summary>
    /// Each field writes straight into Model, the same object the owner passes to the repository on
    /// save.
    /// </summary>
    public string Name { get => Model.Name; set { Model.Name = value; OnPropertyChanged(); } }
    public string? TitleEn { get => Model.TitleEn; set { Model.TitleEn = value; OnPropertyChanged(); } }
    public string? TitleFr { get => Model.TitleFr; set { Model.TitleFr = value; OnPropertyChanged(); } }
    public bool IsDefault { get => Model.IsDefault; set { Model.IsDefault = value; OnPropertyChanged(); } }
    public bool HasImage => !string.IsNullOrEmpty(Model.ImageCipher);

    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ChooseImageCommand { get; }
    public ICommand ClearImageCommand { get; }

    /// <summary>
    /// HasImage is computed, so the owner calls this after sealing or clearing a picture.
    /// </summary>
    internal void ImageChanged() => OnPropertyChanged(nameof(HasImage));
}
