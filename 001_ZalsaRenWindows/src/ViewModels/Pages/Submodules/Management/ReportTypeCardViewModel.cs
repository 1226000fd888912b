/*
 * Backs one report-type card on the management settings page, plus one child view model per design
 * thumbnail. The card copies the type's details, designs and current choices (signatory, stamp,
 * letterhead) into bindable state, and user changes to those choices are passed to the parent page
 * view model to save. The design commands go from the thumbnail to the card and then to the
 * parent, which does the selecting, previewing and customising. The `_loading` flag, true from
 * field initialisation until the end of the constructor, stops setters from saving while the card
 * fills or refreshes its own state.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Settings;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management;

/// <summary>A signatory choice for a report type.</summary>
public sealed record SignatoryOption(long? Id, string Label);

/// <summary>One report type with its designs and signing switches.</summary>
public sealed class ReportTypeCardViewModel : ViewModelBase
{
    private readonly ManagementSettingsPageViewModel _parent;
    private bool _stampAvailable;

    public ReportTypeCardViewModel(
        ReportTypeInfo type,
        IReadOnlyList<ReportDesignInfo> designs,
        long selectedDesignId,
        ManagementSettingsPageViewModel parent,
        IReadOnlyList<SignatoryOption> signatoryOptions,
        ReportSigningChoice signing,
        bool stampAvailable,
        IReadOnlyList<LetterheadOption>? letterheadOptions = null,
        string? letterheadCode = null)
    {
        _parent = parent;
        Code = type.Code;
        Name = type.Name;
        Description = type.Description;
        SizeLabel = type.Size.ToString();
        // A design starts selected only when its Id equals `selectedDesignId`. If nothing matches,
        // no design is selected.
        Designs = new ObservableCollection<ReportDesignItemViewModel>(
            designs.Select(d => new ReportDesignItemViewModel(d, d.Id == selectedDesignId, this)));
        SignatoryOptions = new ObservableCollection<SignatoryOption>(signatoryOptions);
        _stampAvailable = stampAvailable;
        // The backing field is set directly so no save is triggered. If the saved signatory is not
        // among the options, the first option is used instead, and an empty list leaves the choice
        // null.
        _selectedSignatory = SignatoryOptions.FirstOrDefault(o => o.Id == signing.SignatoryId)
            ?? SignatoryOptions.FirstOrDefault();
        // A saved "show stamp" is dropped when no stamp is available, so the switch can never
        // start on without one.
        _showStamp = signing.ShowStamp && stampAvailable;
        LetterheadOptions = new ObservableCollection<LetterheadOption>(
            letterheadOptions ?? System.Array.Empty<LetterheadOption>());
        // Letterhead codes are compared ignoring case. An unknown code falls back to the first
        // option, or to null when the list is empty.
        _selectedLetterhead = LetterheadOptions.FirstOrDefault(o =>
                string.Equals(o.Code, letterheadCode, System.StringComparison.OrdinalIgnoreCase))
            ?? LetterheadOptions.FirstOrDefault();
        _loading = false;
    }

    public string Code { get; }
    public string Name { get; }
    public string Description { get; }
    public string SizeLabel { get; }
    public ObservableCollection<ReportDesignItemViewModel> Designs { get; }
    public ObservableCollection<SignatoryOption> SignatoryOptions { get; }

    public bool StampAvailable
    {
        get => _stampAvailable;
        private set => SetField(ref _stampAvailable, value);
    }

    /// <summary>Swaps in new signatory options, keeping the current choice where it still exists.</summary>
    internal void ReplaceSignatoryOptions(IReadOnlyList<SignatoryOption> options, bool stampAvailable)
    {
        // While the list is being cleared and refilled, any binding write-back of
        // SelectedSignatory would reach the setter. Raising `_loading` makes the setter ignore
        // these writes instead of saving them.
        _loading = true;
        try
        {
            // The current Id is captured before Clear, because clearing removes the object it
            // belongs to.
            long? keep = _selectedSignatory?.Id;
            SignatoryOptions.Clear();
            foreach (var option in options) SignatoryOptions.Add(option);
            _selectedSignatory = SignatoryOptions.FirstOrDefault(o => o.Id == keep)
                                 ?? SignatoryOptions.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedSignatory));
            StampAvailable = stampAvailable;
            // A stamp that is no longer available is switched off and the view is notified, but
            // the change is not saved here.
            if (!stampAvailable && _showStamp)
            {
                _showStamp = false;
                OnPropertyChanged(nameof(ShowStamp));
            }
        }
        finally
        {
            // The `finally` block resets the flag even if an option load throws, so later user
            // changes still save.
            _loading = false;
        }
    }

    private bool _loading = true;

    // ── Signing (this type's own switches) ──────────────────────────────────
    private SignatoryOption? _selectedSignatory;

    public SignatoryOption? SelectedSignatory
    {
        get => _selectedSignatory;
        set
        {
            // The parent saves only when the value actually changed and the card is not loading.
            // The card itself is passed, not the new value.
            if (!SetFieldChanged(ref _selectedSignatory, value) || _loading) return;
            _parent.SaveSigningAsync(this);
        }
    }

    private bool _showStamp;

    public bool ShowStamp
    {
        get => _showStamp;
        set
        {
            if (!SetFieldChanged(ref _showStamp, value) || _loading) return;
            _parent.SaveSigningAsync(this);
        }
    }

    // ── Letterhead (this type's own switch) ─────────────────────────────────
    public ObservableCollection<LetterheadOption> LetterheadOptions { get; }

    /// <summary>True when there is at least one letterhead to pick.</summary>
    public bool HasLetterhead => LetterheadOptions.Count > 0;

    private LetterheadOption? _selectedLetterhead;

    public LetterheadOption? SelectedLetterhead
    {
        get => _selectedLetterhead;
        set
        {
            // A null letterhead is stored but never saved, so clearing the selection leaves the
            // saved letterhead in place.
            if (!SetFieldChanged(ref _selectedLetterhead, value) || _loading || value == null) return;
            _parent.SaveLetterheadAsync(this);
        }
    }

    // ── actions ─────────────────────────────────────────────────────────────
    internal Task SelectAsync(long designId) => _parent.SelectDesignAsync(this, designId);
    internal void Preview(ReportDesignItemViewModel design) => _parent.PreviewDesign(this, design);

    internal void Customise(ReportDesignItemViewModel design) => _parent.CustomiseDesign(this, design);

    /// <summary>Marks the designs that hold a personal override.</summary>
    internal void MarkCustomised(System.Collections.Generic.IReadOnlySet<string> customised)
    {
        // Override keys take the form "type/design". For example, type code "R1" with design code
        // "D2" is looked up as "R1/D2".
        foreach (ReportDesignItemViewModel design in Designs)
            design.IsCustomised = customised.Contains($"{Code}/{design.Code}");
    }
}

/// <summary>One design thumbnail plus its select / preview actions.</summary>
public sealed class ReportDesignItemViewModel : ViewModelBase
{
    private readonly ReportTypeCardViewModel _parent;
    private bool _isSelected;
    private bool _isCustomised;

    public ReportDesignItemViewModel(ReportDesignInfo info, bool isSelected, ReportTypeCardViewModel parent)
    {
        _parent = parent;
        Id = info.Id;
        Code = info.Code;
        Name = info.Name;
        Description = info.Description;
        IsSystem = info.IsSystem;
        UsesReportEngine = info.UsesReportEngine;
        // A missing template path is stored as an empty string, so bindings never see null.
        TemplatePath = info.TemplatePath ?? string.Empty;
        _isSelected = isSelected;
        // The command only forwards to the card, which forwards to the parent. IsSelected is not
        // changed here.
        SelectCommand = new AsyncRelayCommand(_ => parent.SelectAsync(Id));
        PreviewCommand = new RelayCommand(_ => parent.Preview(this));
        // Customise can run only for report-engine designs. For other designs the command reports
        // that it cannot execute.
        CustomiseCommand = new RelayCommand(_ => parent.Customise(this), _ => UsesReportEngine);
    }

    public long Id { get; }
    public string Code { get; }
    public string Name { get; }
    public string? Description { get; }
    public bool IsSystem { get; }

    /// <summary>Design rendered by the report engine — the one kind that can be customised.</summary>
    public bool UsesReportEngine { get; }

    public string TemplatePath { get; }

    /// <summary>Whether this design is the selected one for its report type.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>Whether a personal override of the design exists.</summary>
    public bool IsCustomised
    {
        get => _isCustomised;
        internal set => SetField(ref _isCustomised, value);
    }

    public System.Windows.Input.ICommand SelectCommand { get; }
    public System.Windows.Input.ICommand PreviewCommand { get; }
    public System.Windows.Input.ICommand CustomiseCommand { get; }
}
