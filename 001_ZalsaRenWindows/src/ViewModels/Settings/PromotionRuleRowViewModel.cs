/*
 * Wraps one saved promotion rule for the rule ladder. The rule is turned into a draft once, and
 * its conditions and outcome wording are built from that draft at construction and never rebuilt.
 * Each button passes the row back to a callback owned by the screen, so editing, deleting and
 * moving are done by the owner and not here.
 */
using System.Windows.Input;
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// One rung on the ladder: what the rule requires and what it decides, plus the buttons that act
/// on it. The rule itself is the saveable object — the view-model only adds presentation.
/// </summary>
public sealed class PromotionRuleRowViewModel : ViewModelBase
{
    public PromotionRuleRowViewModel(
        ZalsaRen.Library.Models.PromotionRule rule,
        Func<string, string, string> t,
        Action<PromotionRuleRowViewModel> edit,
        Action<PromotionRuleRowViewModel> delete,
        Action<PromotionRuleRowViewModel, int> move)
    {
        Rule = rule;
        Draft = PromotionRuleDraft.Of(rule);
        Conditions = PromotionRuleWording.Conditions(Draft, t);
        Outcome = PromotionRuleWording.Outcome(Draft, t);

        EditCommand = new RelayCommand(_ => edit(this));
        DeleteCommand = new RelayCommand(_ => delete(this));
        // Up moves by -1 and down by +1, and the owner applies the offset.
        MoveUpCommand = new RelayCommand(_ => move(this, -1));
        MoveDownCommand = new RelayCommand(_ => move(this, 1));
    }

    public ZalsaRen.Library.Models.PromotionRule Rule { get; }
    public PromotionRuleDraft Draft { get; }

    /// <summary>
    /// Set by PromotionClassViewModel.Refresh to the row's 1-based place in the ladder.
    /// </summary>
    private int _order;
    public int Order
    {
        get => _order;
        set => SetField(ref _order, value);
    }

    public string Conditions { get; }
    public string Outcome { get; }
    public string Comment => Draft.Comment;
    public bool HasComment => !string.IsNullOrWhiteSpace(Draft.Comment);
    public bool IsPromoted => Draft.IsPromoted;

    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
}
