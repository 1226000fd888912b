/*
 * Edits the grade-remark scale for one scope at a time. LoadAsync fills Scopes with a whole-school
 * entry followed by each active class, and choosing a scope loads its saved bands from the remark
 * repository. Bands are row view-models that call back into RefreshRanges when they change and
 * into Delete when removed, so the shown ranges and the two empty-scale flags stay current.
 * Nothing is stored until SaveAsync validates the bands, replaces the whole scale for the selected
 * scope and reloads what was stored. Services are resolved from the provider each time they are
 * needed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Academics;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// Lets the school write its own grade remarks — the sentence printed for each grade band on a
/// report. Each band has the lowest average it applies to.
///
/// A scale can apply to the whole school or to one class. A class with no scale of its own uses
/// the school's scale.
/// </summary>
public sealed partial class GradeRemarksViewModel : ViewModelBase
{
    /// <summary>
    /// Checked by CanManage against the current user session.
    /// </summary>
    public const string Permission = "MANAGE_SCHOOL_SETTINGS";

    private readonly IServiceProvider _services;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Asks the user to confirm. When none is passed, a Yes/No warning box is shown and only Yes
    /// counts.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    /// <summary>
    /// True while LoadAsync rebuilds the scope list, so assigning SelectedScope there does not also
    /// start an unawaited load.
    /// </summary>
    private bool _loading;

    public ObservableCollection<RemarkScopeOption> Scopes { get; } = [];
    public ObservableCollection<RemarkBandViewModel> Bands { get; } = [];

    private RemarkScopeOption? _selectedScope;
    private bool _isBusy;
    private string _status = string.Empty;

    public GradeRemarksViewModel(
        IServiceProvider services,
        ILocalizationService localization,
        Func<string, bool>? confirm = null)
    {
        _services = services;
        _localization = localization;
        _confirm = confirm ?? (message => MessageBox.Show(
            message, T("Settings_Remarks_Title", "Grade remarks"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);

        // All three commands are disabled while a save runs, and Save also needs a scope.
        AddBandCommand = new RelayCommand(_ => AddBand(), _ => !IsBusy);
        UseStandardCommand = new RelayCommand(_ => UseStandard(), _ => !IsBusy);
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(), _ => !IsBusy && SelectedScope is not null);
    }

    public bool CanManage
    {
        get
        {
            // Any failure to resolve the session or to check the permission counts as no
            // permission.
            try
            {
                return _services.GetRequiredService<IUserSessionService>().HasPermission(Permission);
            }
            catch
            {
                return false;
            }
        }
    }

    public RemarkScopeOption? SelectedScope
    {
        get => _selectedScope;
        set
        {
            if (!SetFieldChanged(ref _selectedScope, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsClassScope));
            // The load is started without awaiting. LoadScaleAsync drops its result if the
            // selection has moved on, and it reports failures through Status.
            if (!_loading && value is not null)
            {
                _ = LoadScaleAsync(value);
            }
        }
    }

    /// <summary>A class shows the school's own scale when it has none of its own.</summary>
    public bool UsesSchoolScale => IsClassScope && Bands.Count == 0;

    /// <summary>True when the whole school has no scale.</summary>
    public bool HasNoScale => !IsClassScope && Bands.Count == 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetFieldChanged(ref _isBusy, value))
            {
                // Makes WPF re-query CanExecute, so the buttons grey out and come back along with
                // the busy flag.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public ICommand AddBandCommand { get; }
    public ICommand UseStandardCommand { get; }
    public ICommand SaveCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            _loading = true;
            var schoolId = _services.GetRequiredService<ISchoolContext>().CurrentSchoolId;
            var classes = await _services.GetRequiredService<IClassRepository>()
                .GetClassesAsync(schoolId);

            Scopes.Clear();
            Scopes.Add(new RemarkScopeOption(null, T("Settings_Remarks_WholeSchool", "Whole school")));
            // Only active classes become scopes, sorted by class code ignoring case in the current
            // culture. The whole-school entry, whose ClassId is null, always comes first.
            foreach (var grade in classes
                         .Where(c => c.IsActive)
                         .OrderBy(c => c.ClassCode, StringComparer.CurrentCultureIgnoreCase))
            {
                Scopes.Add(new RemarkScopeOption(grade.Id, grade.ClassName));
            }

            // Selected while _loading is still true, so the setter skips its own load and the
            // scale is loaded once, awaited, below.
            SelectedScope = Scopes[0];
            _loading = false;
            await LoadScaleAsync(Scopes[0]);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task LoadScaleAsync(RemarkScopeOption scope)
    {
        try
        {
            var schoolId = _services.GetRequiredService<ISchoolContext>().CurrentSchoolId;
            var remarks = await _services.GetRequiredService<IGradeRemarkRepository>()
                .GetScaleAsync(schoolId, scope.ClassId);

            // The user may have picked another scope while this fetch ran. Applying a stale result
            // would show one scope's bands under another.
            if (!Equals(scope, SelectedScope))
            {
                return;
            }

            // Inactive remarks are left out of the editor.
            SetBands(remarks.Where(r => r.IsActive));
            Status = string.Empty;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    private void SetBands(IEnumerable<GradeRemark> remarks)
    {
        Bands.Clear();
        // Rows are shown highest floor first, so the top band is band 1.
        foreach (var remark in remarks.OrderByDescending(r => r.MinAverage))
        {
            Bands.Add(new RemarkBandViewModel(remark, RefreshRanges, Delete));
        }

        RefreshRanges();
    }

    private void AddBand()
    {
        // A new band starts empty, above every existing one; the registrar sets its own floor.
        var band = new RemarkBandViewModel(new GradeRemark(), RefreshRanges, Delete) { From = string.Empty };
        Bands.Insert(0, band);
        RefreshRanges();
    }

    private void Delete(RemarkBandViewModel band)
    {
        Bands.Remove(band);
        RefreshRanges();
    }

    private void UseStandard()
    {
        // Confirmation is asked only when there are bands to overwrite. An empty scale is filled
        // at once.
        if (Bands.Count > 0
            && !_confirm(T(
                "Settings_Remarks_ConfirmStandard",
                "Replace the bands below with the standard competence scale? Nothing is saved until you press Save.")))
        {
            return;
        }

        var schoolId = _services.GetRequiredService<ISchoolContext>().CurrentSchoolId;
        SetBands(GradeRemarkScale.Standard(schoolId, SelectedScope?.ClassId));
        Status = T("Settings_Remarks_StandardFilled", "The standard competence scale is filled in. Press Save to use it.");
    }

    private void RefreshRanges()
    {
        // Collects the distinct starts in ascending order, so each band can find the next start
        // above its own.
        var starts = Bands.Select(b => b.StartValue).Where(v => v.HasValue)
            .Select(v => v!.Value).Distinct().OrderBy(s => s).ToList();

        foreach (var band in Bands)
        {
            if (band.StartValue is not { } start)
            {
                // A band with no start value shows no range and takes no part in the other bands'
                // ends.
                band.Range = string.Empty;
                continue;
            }

            // A band ends 0.01 below the next higher start, or at 20 when it is the top. With
            // starts 10, 14 and 16 the bands read 10 – 13.99, 14 – 15.99 and 16 – 20.
            var next = starts.FirstOrDefault(s => s > start + 0.001d, double.NaN);
            var end = double.IsNaN(next) ? 20d : Math.Round(next - 0.01d, 2);
            band.Range = $"{RemarkBandViewModel.Number(start)} – {RemarkBandViewModel.Number(end)}";
        }

        // Both flags depend on Bands.Count, and every band change passes through here.
        OnPropertyChanged(nameof(UsesSchoolScale));
        OnPropertyChanged(nameof(HasNoScale));
    }

    public async Task SaveAsync()
    {
        var scope = SelectedScope;
        if (scope is null)
        {
            return;
        }

        var remarks = Bands.Select(b => b.ToRemark()).ToList();
        // Only the first problem is reported. Its Index is the position in Bands, so Index 0 is
        // shown as band 1.
        var problem = GradeRemarkScale.Problems(remarks).FirstOrDefault();
        if (problem is not null)
        {
            Status = string.Format(Message(problem.Issue), problem.Index + 1);
            return;
        }

        IsBusy = true;
        try
        {
            var schoolId = _services.GetRequiredService<ISchoolContext>().CurrentSchoolId;
            var repository = _services.GetRequiredService<IGradeRemarkRepository>();

            // The scale for this scope is replaced as a whole. Saving an empty list for a class
            // leaves it with no scale of its own.
            await repository.ReplaceScaleAsync(schoolId, scope.ClassId, remarks);
            // Reloads what the repository stored, so the editor shows the saved order and values.
            SetBands((await repository.GetScaleAsync(schoolId, scope.ClassId)).Where(r => r.IsActive));
            Status = remarks.Count == 0 && scope.ClassId is not null
                ? T("Settings_Remarks_ClassRemoved", "This class now uses the school's scale.")
                : T("Settings_Remarks_Saved", "Saved. Report cards printed from now on use this scale.");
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

    /// <summary>
    /// Each text holds a {0} that SaveAsync fills with the band number. An issue not listed here
    /// shows its enum name.
    /// </summary>
    private string Message(RemarkScaleIssue issue) => issue switch
    {
        RemarkScaleIssue.StartOutOfRange => T("Settings_Remarks_BadStart",
            "Band {0} from the top: the start must be a number from 0 to 20."),
        RemarkScaleIssue.SameStart => T("Settings_Remarks_SameStart",
            "Band {0} from the top starts at the same average as another band."),
        RemarkScaleIssue.NoWording => T("Settings_Remarks_NoWording",
            "Band {0} from the top needs its remark in English or French."),
        RemarkScaleIssue.CodeTooLong => T("Settings_Remarks_CodeTooLong",
            "Band {0} from the top: the code can be at most 16 characters."),
        _ => issue.ToString(),
    };

    private string T(string key, string fallback) => _localization.Translate(key, fallback);
}
