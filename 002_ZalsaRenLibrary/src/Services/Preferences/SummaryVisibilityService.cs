/*
 * Keeps the current user's "hide amounts" switch and the school's covered groups in memory and
 * answers IsHidden and Mask from them. LoadAsync reads both from the repositories and remembers
 * the school and user. SetAsync and SetCoveredAsync update memory and persist, and Clear resets to
 * defaults. Changed fires only when IsOn or Covered actually differs from before, so listeners can
 * redraw without tracking state themselves.
 */
using ZalsaRen.Library.Repositories.Interfaces;

namespace ZalsaRen.Library.Services.Preferences;

/// <summary>
/// Holds the answer to “is this shown or hidden” for the lifetime of the active session.
/// </summary>
public sealed class SummaryVisibilityService : ISummaryVisibility
{
    public const string Mask0 = "••••••";

    private readonly IUserPreferenceRepository _preferences;
    private readonly ISchoolSettingRepository? _settings;

    /// <summary>
    /// These are remembered so that SetAsync can still persist when called with zero ids. They stay
    /// zero until a load or set supplies positive values.
    /// </summary>
    private long _schoolId;
    private long _userId;

    public IReadOnlySet<SummaryGroup> Covered { get; private set; } = SummaryVisibility.Default;

    public SummaryVisibilityService(IUserPreferenceRepository preferences,
                                    ISchoolSettingRepository? settings = null)
    {
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _settings    = settings;
    }

    /// <inheritdoc />
    public bool IsOn { get; private set; }

    /// <inheritdoc />
    public bool IsHidden(SummaryGroup group) => IsOn && Covered.Contains(group);

    /// <inheritdoc />
    public string MaskText => Mask0;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public async Task LoadAsync(long schoolId, long userId, CancellationToken ct = default)
    {
        _schoolId = schoolId;
        _userId   = userId;

        // Snapshots taken before reading, used at the end to decide whether Changed should fire.
        bool          wasOn      = IsOn;
        IReadOnlySet<SummaryGroup> wasCovered = Covered;

        // When the toggle cannot be read the mode falls back to shown — the one place there is no
        // “hide” to take a safe default from. ‘amounts hidden’ is a privacy aid, not a security one.
        try { IsOn = IsTrue(await _preferences.GetAsync(schoolId, userId, "HideAmounts")); }
        catch (Exception) { IsOn = false; }

        // The covered-groups setting is school-wide, and optional: without a settings repository it
        // reads as unset, which is the vocabulary's default.
        try { Covered = SummaryVisibility.Parse(_settings is null ? null : await _settings.GetAsync(schoolId, "HiddenSummaryGroups")); }
        catch (Exception) { Covered = SummaryVisibility.Default; }

        if (IsOn != wasOn || !Covered.SetEquals(wasCovered)) Raise();
    }

    /// <inheritdoc />
    public async Task SetAsync(long schoolId, long userId, bool hidden, CancellationToken ct = default)
    {
        // Memory and the event are updated before saving, so the screen follows the switch even
        // when the save fails or no school and user are known yet.
        bool changed = IsOn != hidden;
        IsOn = hidden;
        if (changed) Raise();

        if (schoolId > 0) _schoolId = schoolId;
        if (userId   > 0) _userId   = userId;
        // If no positive school and user have ever been supplied, the choice lives only in memory
        // for this session.
        if (_schoolId <= 0 || _userId <= 0) return;

        try { await _preferences.SetAsync(_schoolId, _userId, "HideAmounts", hidden ? "1" : "0"); }
        catch (Exception) { /* losing the remembered choice is harmless — switching it back later is cheap */ }
    }

    /// <inheritdoc />
    public async Task SetCoveredAsync(long schoolId, IEnumerable<SummaryGroup> groups,
                                      long? updatedBy = null, CancellationToken ct = default)
    {
        if (_settings is null)
            throw new InvalidOperationException("School settings are not available in this application, so what " +
                                                "the privacy switch covers cannot be changed here.");
        if (schoolId <= 0) throw new ArgumentOutOfRangeException(nameof(schoolId));

        var chosen = new HashSet<SummaryGroup>(groups ?? Enumerable.Empty<SummaryGroup>());

        // The setting is saved before memory is touched. If the save throws, Covered and the event
        // stay as they were.
        await _settings.SetAsync(schoolId, "HiddenSummaryGroups",
                                 SummaryVisibility.Format(chosen), updatedBy);
        if (schoolId > 0) _schoolId = schoolId;

        // A null groups argument clears coverage, which is stored as "" and reads back as an empty
        // set, not as the default.
        bool changed = !chosen.SetEquals(Covered);
        Covered = chosen;
        if (changed) Raise();
    }

    /// <inheritdoc />
    public void Clear()
    {
        _schoolId = 0;
        _userId   = 0;

        // The event fires only if something was not already at the signed-out state of off with
        // the default coverage.
        bool changed = IsOn || !Covered.SetEquals(SummaryVisibility.Default);
        IsOn    = false;
        Covered = SummaryVisibility.Default;
        if (changed) Raise();
    }

    /// <inheritdoc />
    public string? Mask(string? formatted, SummaryGroup group = SummaryGroup.Money) =>
        IsHidden(group) ? Mask0 : formatted ?? string.Empty;

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

    // The preferences table stores text. Anything this build wrote reads back as 1/0; “true” and “yes”
    // are accepted besides, in case a row was written by hand. Whatever reads as nothing at all is off.
    private static bool IsTrue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;

        string trimmed = value.Trim();
        // For example, " 1 ", "TRUE" and "Yes" read as on, while "0", "no" and "on" read as off.
        return trimmed == "1"
            || bool.TryParse(trimmed, out bool asBool) && asBool
            || string.Equals(trimmed, "yes", StringComparison.OrdinalIgnoreCase);
    }
}
