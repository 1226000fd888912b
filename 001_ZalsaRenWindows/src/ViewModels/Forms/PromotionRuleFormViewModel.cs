/*
 * Edits one class promotion rule as typed text and turns it into a PromotionRuleDraft only when
 * saved. The minimum average and paper count are kept as strings, parsed on each read, and checked
 * by Error, which decides whether saving is enabled. Every change to a field goes through Changed,
 * which refreshes the derived summary, the error and the command states. Each example rule is
 * wrapped in a PromotionPresetViewModel whose command copies that rule into the form's fields.
 * Closing is reported through CloseRequested, and Result is set only when the rule is saved.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Settings;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// One example rule the office can take as a starting point instead of a blank
/// form.
/// </summary>
public sealed class PromotionPresetViewModel
{
    public PromotionPresetViewModel(string title, string detail, PromotionRuleDraft rule, Action<PromotionRuleDraft> use)
    {
        Title = title;
        Detail = detail;
        // The command ignores its parameter and always hands the rule captured here to the
        // callback.
        UseCommand = new RelayCommand(_ => use(rule));
    }

    public string Title { get; }
    public string Detail { get; }
    public ICommand UseCommand { get; }
}

/// <summary>
/// The form a single promotion rule is edited in: a minimum average, a minimum
/// number of papers passed, whether either or both must hold, the outcome and a
/// comment, with example rules to start from.
/// </summary>
public sealed class PromotionRuleFormViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;

    public PromotionRuleFormViewModel(ILocalizationService localization, PromotionRuleDraft? rule, string title)
    {
        // _localization must be set before Presets is built, because each example's text is
        // translated through T.
        _localization = localization;
        Title = title;

        // The backing fields are set directly, so no change notices fire while the form is being
        // built; with no rule the form starts as promoted, with every other field blank.
        _minAverage = Text(rule?.Average);
        _minSubjectsPassed = rule?.Passed?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        _useOr = rule?.UseOr ?? false;
        _isPromoted = rule?.IsPromoted ?? true;
        _comment = rule?.Comment ?? string.Empty;

        // The example that has no conditions matches every pupil, which is why its own detail says
        // to put it last.
        Presets = new ObservableCollection<PromotionPresetViewModel>
        {
            Preset("Settings_Promotion_Preset_Pass", "Promoted at 10", "Settings_Promotion_Preset_PassDetail",
                "The usual pass mark: an average of 10 out of 20 moves a pupil up.",
                new PromotionRuleDraft(10, null, false, true, string.Empty)),
            Preset("Settings_Promotion_Preset_Warned", "Promoted with a warning", "Settings_Promotion_Preset_WarnedDetail",
                "An average of 7, or five papers passed, moves a pupil up with a note on the card.",
                new PromotionRuleDraft(7, 5, true, true, T("Settings_Promotion_Preset_WarnedComment", "but advised to repeat"))),
            Preset("Settings_Promotion_Preset_Repeat", "Everyone else repeats", "Settings_Promotion_Preset_RepeatDetail",
                "No conditions, so it fits whoever the rules above did not. Put it last.",
                new PromotionRuleDraft(null, null, false, false, T("Settings_Promotion_Preset_RepeatComment", "to repeat the class"))),
        };

        SaveCommand = new RelayCommand(_ => Save(), _ => IsValid);
        // Cancel closes with false and leaves Result null.
        CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
    }

    public string Title { get; }

    #region The examples

    public ObservableCollection<PromotionPresetViewModel> Presets { get; }

    private PromotionPresetViewModel Preset(string titleKey, string title, string detailKey, string detail, PromotionRuleDraft rule) =>
        new(T(titleKey, title), T(detailKey, detail), rule, Use);

    private void Use(PromotionRuleDraft preset)
    {
        // Unlike the constructor, this assigns through the setters, so choosing an example
        // refreshes the summary, the error and Save's state.
        MinAverage = Text(preset.Average);
        MinSubjectsPassed = preset.Passed?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        UseOr = preset.UseOr;
        IsPromoted = preset.IsPromoted;
        Comment = preset.Comment;
    }

    /// <summary>
    /// Result is null until a valid save, and callers read it after CloseRequested reports true.
    /// </summary>
    public PromotionRuleDraft? Result { get; private set; }

    /// <summary>Raised true to save and close, false to close without saving.</summary>
    public event EventHandler<bool>? CloseRequested;

    #endregion

    #region The fields as typed

    private string _minAverage;
    public string MinAverage
    {
        get => _minAverage;
        // Changed runs only when SetFieldChanged reports a new value, so setting the same text
        // again raises nothing.
        set { if (SetFieldChanged(ref _minAverage, value)) Changed(); }
    }

    private string _minSubjectsPassed;
    public string MinSubjectsPassed
    {
        get => _minSubjectsPassed;
        set { if (SetFieldChanged(ref _minSubjectsPassed, value)) Changed(); }
    }

    private bool _useOr;
    public bool UseOr
    {
        get => _useOr;
        set { if (SetFieldChanged(ref _useOr, value)) Changed(); }
    }

    private bool _isPromoted;
    public bool IsPromoted
    {
        get => _isPromoted;
        // IsRepeating is read from the same field, so its notice is raised here as well.
        set { if (SetFieldChanged(ref _isPromoted, value)) { OnPropertyChanged(nameof(IsRepeating)); Changed(); } }
    }

    /// <summary>The second radio button; there are only two promotion outcomes,
    /// so this is not a state of its own.</summary>
    public bool IsRepeating
    {
        get => !_isPromoted;
        // Setting IsRepeating to false sets IsPromoted to true, which keeps the two radio buttons
        // exclusive.
        set => IsPromoted = !value;
    }

    private string _comment;
    public string Comment
    {
        get => _comment;
        set { if (SetFieldChanged(ref _comment, value)) Changed(); }
    }

    #endregion

    #region What they say

    /// <summary>With no conditions at all the rule applies to everybody who
    /// reaches it.</summary>
    public bool IsCatchAll => Average is null && Passed is null;

    public double? Average => Number(_minAverage);
    public int? Passed => Whole(_minSubjectsPassed);

    /// <summary>
    /// The summary is rebuilt from the current draft on every read; Changed raises it so the view
    /// reads it again.
    /// </summary>
    public string Sentence => PromotionRuleWording.Summary(Draft(), T);

    /// <summary>Empty while the typed values are blank or valid.</summary>
    public string Error
    {
        get
        {
            // A non-blank average that does not parse is reported first; for example "abc" fails
            // here.
            if (!string.IsNullOrWhiteSpace(_minAverage) && Average is null)
            {
                return T("Settings_Promotion_BadAverage", "The average must be a number from 0 to 20.");
            }

            // A parsed average outside 0 to 20, such as "21", fails the range check.
            if (Average is < 0 or > 20)
            {
                return T("Settings_Promotion_BadAverage", "The average must be a number from 0 to 20.");
            }

            if (!string.IsNullOrWhiteSpace(_minSubjectsPassed) && Passed is null or < 0)
            {
                // A paper count such as "2.5" or "-1" is rejected, and a blank one is allowed.
                return T("Settings_Promotion_BadPapers", "The number of papers must be a whole number, 0 or more.");
            }

            return string.Empty;
        }
    }

    public bool HasError => Error.Length > 0;

    public bool IsValid => !HasError;

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// A null Comment becomes an empty string, so a saved draft always carries a comment string.
    /// </summary>
    private PromotionRuleDraft Draft() => new(Average, Passed, UseOr, IsPromoted, Comment ?? string.Empty);

    private void Save()
    {
        // This repeats the command's IsValid check, so a direct call cannot store an invalid rule.
        if (!IsValid)
        {
            return;
        }

        Result = Draft();
        CloseRequested?.Invoke(this, true);
    }

    private void Changed()
    {
        OnPropertyChanged("CombineMatters");
        OnPropertyChanged(nameof(IsCatchAll));
        OnPropertyChanged(nameof(Sentence));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(IsValid));
        // Save's CanExecute reads IsValid, so WPF is asked to re-check the commands after every
        // change.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    #endregion

    #region Formatting

    /// <summary>
    /// Averages are shown with up to two decimals and a dot: 12.5 gives "12.5", 10 gives "10" and
    /// 7.333 gives "7.33".
    /// </summary>
    private static string Text(double? value) => value?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// A comma is turned into a dot before invariant parsing, so "12,5" and "12.5" both give 12.5.
    /// </summary>
    private static double? Number(string typed) =>
        double.TryParse((typed ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Surrounding spaces are trimmed and only an integer is accepted: " 5 " gives 5 and "5.0"
    /// gives null.
    /// </summary>
    private static int? Whole(string typed) =>
        int.TryParse((typed ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    private string T(string key, string fallback) => _localization.Translate(key, fallback);

    #endregion
}
