/*
 * Loads the current school's active classes with their promotion rules and shows each class as a
 * row that can be opened and ticked. Every change rewrites one class's whole rule list and then
 * reads it back. LoadAsync fetches classes and rules on a worker thread and builds one
 * PromotionClassViewModel per class. Fill turns each class's rules into row view models whose
 * callbacks send edits, deletes and moves back into this view model. Each change builds a full new
 * list from the rows' drafts, puts catch-all rules last through Ordered, and passes it to
 * WriteAsync, which replaces the rules, re-reads them and refills the class. IsBusy blocks the
 * commands while a load or save runs, and Status holds the last outcome or error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>Settings page for the promotion rules: for each active class, the ordered rules that decide
/// where its pupils move up to. Rules are edited class by class, or added to and cleared from several
/// ticked classes at once. A class with no rules is decided by hand.</summary>
public sealed class PromotionSettingsViewModel : ViewModelBase
{
    /// <summary>The permission needed to manage the promotion rules.</summary>
    public const string Permission = "MANAGE_SCHOOL_SETTINGS";

    private readonly IServiceProvider _services;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// _edit returns the edited draft, or null when cancelled; _ask returns true on a yes. Both can
    /// be passed in so the view model runs without windows; otherwise the dialog methods at the end
    /// of the class are used.
    /// </summary>
    private readonly Func<PromotionRuleDraft, string, PromotionRuleDraft?> _edit;
    private readonly Func<string, bool> _ask;

    private bool _loading;
    private bool _isBusy;
    /// <summary>
    /// Maps class id to display name; it is rebuilt on each load and used to name the class that a
    /// class's pupils move up into.
    /// </summary>
    private Dictionary<long, string> _classNames = new();

    public PromotionSettingsViewModel(IServiceProvider services, ILocalizationService localization,
        Func<PromotionRuleDraft, string, PromotionRuleDraft?>? edit = null, Func<string, bool>? ask = null)
    {
        _services = services;
        _localization = localization;
        _edit = edit ?? ShowRuleWindow;
        _ask = ask ?? AskInWindow;
        // The subscription is kept for the life of this view model; the language argument is
        // unused because Relabel translates again through the service.
        _localization.LanguageChanged += (_, language) => Relabel();

        // These CanExecute checks read IsBusy and the tick count, so both IsBusy and
        // OnSelectionChanged force WPF to query the commands again.
        SelectAllCommand = new RelayCommand(_ => SetAll(true), _ => !IsBusy && Classes.Count > 0);
        SelectNoneCommand = new RelayCommand(_ => SetAll(false), _ => !IsBusy && HasSelection);
        OpenClassCommand = new RelayCommand(c => Open(c as PromotionClassViewModel));
        AddRuleToSelectedCommand = new AsyncRelayCommand(_ => AddToSelectedAsync(), _ => !IsBusy && HasSelection);
        ClearSelectedCommand = new AsyncRelayCommand(_ => ClearSelectedAsync(), _ => !IsBusy && HasSelection);
    }

    public ObservableCollection<PromotionClassViewModel> Classes { get; } = new();

    /// <summary>Whether the signed-in user holds the permission to edit the rules.</summary>
    public bool CanManage
    {
        get
        {
            // Any failure in resolving the session service or checking the permission counts as no
            // permission, so LoadAsync loads nothing instead of throwing.
            try { return _services.GetRequiredService<IUserSessionService>().HasPermission(Permission); }
            catch { return false; }
        }
    }

    public int SelectedCount => Classes.Count(c => c.IsSelected);

    public bool HasSelection => SelectedCount > 0;

    /// <summary>
    /// The placeholder is replaced directly rather than through string.Format, so 3 ticked classes
    /// gives "3 classes ticked".
    /// </summary>
    public string SelectionLabel => T("Settings_Promotion_Chosen", "{0} classes ticked").Replace("{0}", SelectedCount.ToString("N0"));

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetFieldChanged(ref _isBusy, value))
            {
                return;
            }

            // WPF only re-evaluates CanExecute when asked, so a change of IsBusy must trigger the
            // commands to check again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private string _status = string.Empty;

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public ICommand SelectAllCommand { get; }

    public ICommand SelectNoneCommand { get; }

    public ICommand OpenClassCommand { get; }

    public ICommand AddRuleToSelectedCommand { get; }

    public ICommand ClearSelectedCommand { get; }

    public async Task LoadAsync()
    {
        // Without the permission, Classes is left as it is.
        if (!CanManage)
        {
            return;
        }

        try
        {
            _loading = true;
            IsBusy = true;
            Status = string.Empty;

            // The services and the school id are taken before the worker starts, so the background
            // lambda only touches the repositories.
            var context = _services.GetRequiredService<ISchoolContext>();
            var classRepo = _services.GetRequiredService<IClassRepository>();
            var ruleRepo = _services.GetRequiredService<IPromotionRuleRepository>();
            var schoolId = context.CurrentSchoolId;

            // Both reads run on the thread pool to keep the UI responsive; only active classes are
            // kept, and the rules come back keyed by class id.
            var (all, rulesByClass) = await Task.Run(async () =>
            {
                var classes = (await classRepo.GetClassesAsync(schoolId)).Where(c => c.IsActive).ToList();
                var rules = await ruleRepo.GetBySchoolAsync(schoolId);
                return (classes, rules);
            });

            // The bound collection is only changed after the await, which resumes on the UI
            // thread.
            Classes.Clear();
            // Sorted by class code ignoring case, so "a2" comes after "A1".
            foreach (var classRoom in all.OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase))
            {
                var item = new PromotionClassViewModel(classRoom, OnSelectionChanged, c => _ = AddToClassAsync(c));
                // A class with no entry gets an empty list and so shows as decided by hand.
                Fill(item, rulesByClass.TryGetValue(classRoom.Id, out var rules) ? rules : Array.Empty<PromotionRule>());
                Classes.Add(item);
            }

            // Names are set only once every row exists. A next class id that is missing from this
            // map, because that class is not active, gives an empty label.
            _classNames = all.ToDictionary(c => c.Id, c => c.ClassDisplay);
            foreach (var item in Classes)
            {
                item.LeadsTo = NameOfNextClass(item);
            }
            // A single call brings the count, the label and the command states in line with the
            // new rows.
            OnSelectionChanged();
        }
        catch (Exception ex)
        {
            Status = T("Settings_Promotion_LoadFailed", "The promotion rules could not be loaded.") + " " + ex.Message;
        }
        finally
        {
            _loading = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds a class's rows, ordered by RuleOrder and then by Id so that equal orders keep a
    /// fixed order. Each row's edit, delete and move callbacks are tied to this class; the returned
    /// tasks are discarded, so the callbacks return at once.
    /// </summary>
    private void Fill(PromotionClassViewModel item, IReadOnlyList<PromotionRule> rules)
    {
        item.Rules.Clear();
        foreach (var rule in rules.OrderBy(r => r.RuleOrder).ThenBy(r => r.Id))
        {
            item.Rules.Add(new PromotionRuleRowViewModel(
                rule,
                Translate,
                row => _ = EditAsync(item, row),
                row => _ = DeleteAsync(item, row),
                (row, by) => _ = MoveAsync(item, row, by)));
        }

        // For example, two rules give "2 rules" and none gives "Decided by hand".
        item.Summary = rules.Count == 0
            ? T("Settings_Promotion_DecidedByHand", "Decided by hand")
            : T("Settings_Promotion_RuleCount", "{0} rules").Replace("{0}", rules.Count.ToString("N0"));

        item.Refresh();
    }

    private void Relabel() // The language was changed; the rows are rebuilt so their text follows suit.
    {
        foreach (var item in Classes)
        {
            // The rows' own rules are fed back in, so nothing is reloaded; only the text changes.
            Fill(item, item.Rules.Select(r => r.Rule).ToList());
            item.LeadsTo = NameOfNextClass(item);
        }
    }

    private string NameOfNextClass(PromotionClassViewModel item) // This class's pupils moving up, by name.
    {
        if (item.NextClassId is { } next && _classNames.TryGetValue(next, out var name))
        {
            return T("Settings_Promotion_LeadsTo", "Moves up into {0}").Replace("{0}", name);
        }

        return string.Empty;
    }

    /// <summary>
    /// The class argument is ignored, so this one method serves both as each class's selection
    /// callback and as a plain refresh.
    /// </summary>
    private void OnSelectionChanged(PromotionClassViewModel? _ = null)
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionLabel));
        CommandManager.InvalidateRequerySuggested();
    }

    private void Open(PromotionClassViewModel? item) // One open at a time.
    {
        if (item is null)
        {
            return;
        }

        // The new state is read before every class is closed. Clicking the open class closes it,
        // and clicking another class leaves only that one open.
        var open = !item.IsOpen;
        foreach (var classRoom in Classes)
        {
            classRoom.IsOpen = false;
        }
        item.IsOpen = open;
    }

    private void SetAll(bool selected)
    {
        _loading = true;
        foreach (var item in Classes)
        {
            item.IsSelected = selected;
        }
        _loading = false;
        // One call at the end updates the count, the label and the commands for the whole bulk
        // change.
        OnSelectionChanged();
    }

    private async Task AddToClassAsync(PromotionClassViewModel item)
    {
        // A null draft means the form was cancelled, and nothing is saved.
        var draft = _edit(null!, T("Settings_Promotion_AddTitle", "Add a rule"));
        if (draft is null)
        {
            return;
        }

        // The list is rebuilt from the rows' drafts with their current ids, and the new rule is
        // added with id 0. For example, [A, Catch] plus B gives [A, Catch, B], which Ordered turns
        // into [A, B, Catch].
        var rules = item.Rules.Select(r => r.Draft.ToRule(r.Rule.Id)).ToList();
        rules.Add(draft.ToRule(0));
        await WriteAsync(item, Ordered(rules), T("Settings_Promotion_RuleAdded", "The rule was added to {0}.").Replace("{0}", item.Name));
    }

    private async Task EditAsync(PromotionClassViewModel item, PromotionRuleRowViewModel row)
    {
        var draft = _edit(row.Draft, T("Settings_Promotion_EditTitle", "Change the rule"));
        if (draft is null)
        {
            return;
        }

        // Only the edited row takes the new draft and keeps its id. Ordered moves it if it becomes
        // a catch-all or stops being one.
        var rules = item.Rules.Select(r => (r == row ? draft : r.Draft).ToRule(r.Rule.Id)).ToList();
        await WriteAsync(item, Ordered(rules), T("Settings_Promotion_RuleChanged", "The rule was changed."));
    }

    private async Task DeleteAsync(PromotionClassViewModel item, PromotionRuleRowViewModel row)
    {
        if (!_ask(T("Settings_Promotion_ConfirmDeleteRule", "Delete this rule from {0}?").Replace("{0}", item.Name)))
        {
            return;
        }

        // The remaining rules keep their current order and are not passed through Ordered.
        var rules = item.Rules.Where(r => r != row).Select(r => r.Draft.ToRule(r.Rule.Id)).ToList();
        await WriteAsync(item, rules, T("Settings_Promotion_RuleDeleted", "The rule was deleted."));
    }

    private async Task MoveAsync(PromotionClassViewModel item, PromotionRuleRowViewModel row, int by)
    {
        var i = item.Rules.IndexOf(row);
        var j = i + by;
        // A move past either end does nothing: by = -1 from index 0 gives j = -1.
        if (i < 0 || j < 0 || j >= item.Rules.Count)
        {
            return;
        }

        var rules = item.Rules.Select(r => r.Draft.ToRule(r.Rule.Id)).ToList();
        (rules[i], rules[j]) = (rules[j], rules[i]);
        // Ordered runs after the swap, so swapping a rule with a catch-all is undone: [A, Catch]
        // moved by +1 gives [Catch, A], which comes back as [A, Catch]. An empty status shows no
        // message.
        await WriteAsync(item, Ordered(rules), string.Empty);
    }

    /// <summary>Catch-all rules always go after the others; within each group the given order is kept.</summary>
    private static List<PromotionRule> Ordered(List<PromotionRule> rules)
    {
        // Two passes keep the given order within each group: [C1, A, C2, B], where C1 and C2 are
        // catch-alls, becomes [A, B, C1, C2].
        var result = new List<PromotionRule>();
        result.AddRange(rules.Where(r => !r.IsCatchAll));
        result.AddRange(rules.Where(r => r.IsCatchAll));
        return result;
    }

    /// <summary>The same rule added to every ticked class; stops at the first class that cannot be saved.</summary>
    private async Task AddToSelectedAsync()
    {
        // The ticked classes are captured once, before any save.
        var chosen = Classes.Where(c => c.IsSelected).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        var draft = _edit(null!, T("Settings_Promotion_AddToManyTitle", "Add a rule to the ticked classes"));
        if (draft is null)
        {
            return;
        }

        foreach (var item in chosen)
        {
            var rules = item.Rules.Select(r => r.Draft.ToRule(r.Rule.Id)).ToList();
            rules.Add(draft.ToRule(0));
            // Classes are saved one by one. On the first failure WriteAsync has already put the
            // error in Status, so returning leaves it shown, and the classes saved earlier keep
            // the new rule.
            if (!await WriteAsync(item, Ordered(rules), string.Empty))
            {
                return;
            }
        }
        // Reached only when every save succeeded, so the count is that of all the ticked classes.
        Status = T("Settings_Promotion_RuleAddedToMany", "The rule was added to {0} classes.").Replace("{0}", chosen.Count.ToString("N0"));
    }

    /// <summary>Leaving a class with no rules at all puts it back to being decided by hand.</summary>
    private async Task ClearSelectedAsync()
    {
        var chosen = Classes.Where(c => c.IsSelected).ToList();
        if (chosen.Count == 0)
        {
            return;
        }

        if (!_ask(T("Settings_Promotion_ConfirmClear", "Delete every rule of the {0} ticked classes? They go back to being decided by hand on the report card.").Replace("{0}", chosen.Count.ToString("N0"))))
        {
            return;
        }

        foreach (var item in chosen)
        {
            // An empty list replaces the class's rules and leaves it with none.
            if (!await WriteAsync(item, Array.Empty<PromotionRule>(), string.Empty))
            {
                return;
            }
        }
        Status = T("Settings_Promotion_Cleared", "Those classes now decide by hand, as they did before.");
    }

    /// <summary>The class's rules are replaced and then read back, and what comes out is what is shown:
    /// the screen never guesses this worked.</summary>
    private async Task<bool> WriteAsync(PromotionClassViewModel item, IReadOnlyList<PromotionRule> rules, string status)
    {
        // Returns true only when both the replace and the read-back succeed; the callers stop a
        // run over several classes on false.
        try
        {
            IsBusy = true;
            Status = string.Empty;
            var context = _services.GetRequiredService<ISchoolContext>();
            var repo = _services.GetRequiredService<IPromotionRuleRepository>();
            var schoolId = context.CurrentSchoolId;
            var classId = item.Id;

            // The write and the read-back run together on the thread pool, so the class is filled
            // from what the repository returns, not from the list that was sent.
            var saved = await Task.Run(async () =>
            {
                await repo.ReplaceForClassAsync(schoolId, classId, rules);
                return await repo.GetByClassAsync(schoolId, classId);
            });

            // The refilled rows carry the ids from the read-back, and later edits, moves and
            // deletes pass those ids on.
            Fill(item, saved);
            Status = status;
            return true;
        }
        catch (Exception ex)
        {
            // On failure the class's rows are left as they were before the attempt.
            Status = T("Settings_Promotion_SaveFailed", "The rules could not be saved.") + " " + ex.Message;
            return false;
        }
        finally
        {
            // Cleared even on failure; in a run over several classes it switches on and off once
            // per class.
            IsBusy = false;
        }
    }

    private PromotionRuleDraft? ShowRuleWindow(PromotionRuleDraft rule, string title)
    {
        var form = new PromotionRuleFormViewModel(_localization, rule, title);
        // The window is owned by whichever application window is active, or by none if no window
        // is active.
        var window = new PromotionRuleWindow(form)
        {
            Owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
        };
        // Only an OK result, where ShowDialog returns true, gives the form's Result; cancelling or
        // closing gives null.
        return window.ShowDialog() == true ? form.Result : null;
    }

    /// <summary>The translated text for the key, or the fallback.</summary>
    private string T(string key, string fallback) => _localization.Translate(key, fallback);

    // Handed to each class's rows.
    private string Translate(string key, string fallback) => T(key, fallback);

    /// <summary>
    /// Yes returns true; No returns false.
    /// </summary>
    private static bool AskInWindow(string message)
        => System.Windows.MessageBox.Show(message, "ZalsaRen", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            == System.Windows.MessageBoxResult.Yes;
}
