/*
 * Combines the school's list of covered summary groups with the user's own hide-amounts flag into
 * one answer per group, which render code reads synchronously. LoadAsync seeds both values for a
 * school and user. SetAsync and SetCoveredAsync each write one of the two values and raise
 * Changed. Clear returns to the unloaded state, so reads made between Clear and the next LoadAsync
 * give the no-op answer.
 */
namespace ZalsaRen.Library.Services.Preferences;

/// <summary>
/// What the user is being shown — initialised once at startup and kept current by
/// <see cref="ILiveSettingsNotifier"/>, read from render code through <see cref="IsOn"/> /
/// <see cref="IsHidden"/> / <see cref="Mask"/>.
///
/// The school sets the policy (<see cref="SchoolSettingKeys.HiddenSummaryGroups"/>) and the user holds a
/// preference of their own (<see cref="UserPreferenceKeys.HideAmounts"/>, defaulting shown). Either
/// one hides — the user cannot switch hiding back off, only on.
///
/// <para><see cref="Changed"/> fires after the values move, on whatever thread the notification arrived on —
/// synchronous, because a subscriber hides a button rather than doing work, the same contract as
/// <see cref="IPermissionService.Changed"/>. Most renderers need nothing: <see cref="Mask"/> already
/// answers with the current value, and a binding that happens to be on screen re-reads when its page
/// re-enters.</para>
/// </summary>
public interface ISummaryVisibility
{
    bool IsOn { get; }

    /// <summary>
    /// The school's covered groups as a read-only set. An absent setting gives the empty set, not
    /// every group.
    /// </summary>
    IReadOnlySet<SummaryGroup> Covered { get; }

    /// <summary>
    /// True when the school covers the group, or, for a money figure, when the user has set their
    /// own hide flag; either one alone is enough.
    /// </summary>
    bool IsHidden(SummaryGroup group);

    /// <summary>
    /// Handlers run inline on whatever thread delivered the notification, so a handler that touches
    /// the UI has to marshal to it itself.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Seeding reads the covered groups from the local setting. Safe to call once per school; name
    /// the school rather than reading it, because the answer is local and there is no reason to ask the
    /// network for what the notification will say when it changes.</summary>
    Task LoadAsync(long schoolId, long userId, CancellationToken ct = default);

    /// <summary>Records the user's own choice and, once the write has landed, announces that the effective
    /// visibility may have changed. A no-op when <paramref name="hidden"/> equals the current value, so a
    /// screen can re-assert its switch on every load without re-firing.</summary>
    Task SetAsync(long schoolId, long userId, bool hidden, CancellationToken ct = default);

    /// <summary>Records the school's choice of which groups it covers and announces a change.</summary>
    Task SetCoveredAsync(long schoolId, IEnumerable<SummaryGroup> groups, long? updatedBy = null, CancellationToken ct = default);

    /// <summary>Called beside <see cref="ZalsaRen.Library.Services.Auth.ICurrentSchoolContext.Clear"/>:
    /// reverts to no-op until the next <see cref="LoadAsync"/>.</summary>
    void Clear();

    /// <summary>The amount a user who has it may see, in that user's money format, or the mask otherwise.</summary>
    string Mask(string formatted, SummaryGroup group = SummaryGroup.Money);

    /// <summary>The mask on its own, for a label joined to a number elsewhere — "300 payments" rather than
    /// "300" — where the number is masked through <see cref="Mask"/>.</summary>
    string MaskText { get; }
}
