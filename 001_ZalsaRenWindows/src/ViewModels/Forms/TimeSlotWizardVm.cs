/*
 * Designs one day's periods. Every change to the start time, period length, count, prefix or any
 * break row, including adding or removing a break, reruns RebuildPreview. That method validates
 * the inputs in a fixed order and lays periods and breaks end to end from the start time into
 * Preview. CanGenerate is true only after a fully successful pass, and GenerateAsync writes
 * exactly the rows in Preview, so the stored slots are the timeline as shown. InitializeAsync must
 * run once after construction to count existing slots and seed the default breaks.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>Drives the bell-pattern wizard: collects a repeating period family (start, period length, count, named/positioned breaks), builds a live <see cref="PreviewRowVm"/> timeline, validates it, and generates the resulting <see cref="TimeSlot"/> family (replacing existing slots after confirmation). Raises <see cref="Completed"/> after a successful generation.</summary>
public class TimeSlotWizardViewModel : ViewModelBase
{
    private readonly ITimeSlotRepository _slots;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;

    /// <summary>
    /// MaxPeriods is enforced in validation; MaxBreaks is enforced by AddBreak and by its
    /// CanExecute.
    /// </summary>
    private const int MaxPeriods = 20;
    private const int MaxBreaks = 6;

    public ObservableCollection<BreakRowVm> Breaks { get; } = new();
    public ObservableCollection<PreviewRowVm> Preview { get; } = new();

    /// <summary>
    /// Set only by RebuildPreview, which clears it first and sets it true only at the end of a
    /// successful pass.
    /// </summary>
    private bool _canGenerate;
    private string _validationMessage = string.Empty;
    private int _existingCount;

    private string _startTime = "07:30";

    public string StartTime
    {
        get => _startTime;
        set
        {
            // Rebuilds on every assignment, whether or not SetField saw a change.
            SetField(ref _startTime, value);
            RebuildPreview();
        }
    }

    private int _periodMinutes = 50;

    public int PeriodMinutes
    {
        get => _periodMinutes;
        set
        {
            SetField(ref _periodMinutes, value);
            RebuildPreview();
        }
    }

    private int _periodCount = 8;

    public int PeriodCount
    {
        get => _periodCount;
        set
        {
            SetField(ref _periodCount, value);
            RebuildPreview();
        }
    }

    /// <summary>
    /// Trimmed before use; a blank prefix yields bare names such as 1, 2, 3.
    /// </summary>
    private string _namePrefix = "P";

    public string NamePrefix
    {
        get => _namePrefix;
        set
        {
            SetField(ref _namePrefix, value);
            RebuildPreview();
        }
    }

    public string ValidationMessage
    {
        get => _validationMessage;
        private set
        {
            SetField(ref _validationMessage, value);
            OnPropertyChanged(nameof(HasValidationMessage));
        }
    }

    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(_validationMessage);

    /// <summary>True when the preview passed validation and can be generated. Backs the Generate button.</summary>
    public bool CanGenerate
    {
        get => _canGenerate;
        private set
        {
            SetField(ref _canGenerate, value);
            // Asks WPF's CommandManager to re-raise RequerySuggested, so bound commands
            // re-evaluate whether they can execute when this flag flips.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public int ExistingCount
    {
        get => _existingCount;
        // Used only for the warning display; GenerateAsync re-reads the slots rather than relying
        // on this count.
        private set
        {
            SetField(ref _existingCount, value);
            OnPropertyChanged(nameof(HasExisting));
        }
    }

    /// <summary>True when some periods already exist for the current school.</summary>
    public bool HasExisting => _existingCount > 0;

    public ICommand AddBreakCommand { get; }
    public ICommand RemoveBreakCommand { get; }
    public ICommand GenerateCommand { get; }

    /// <summary>Raised after the periods are generated, so the hosting window can close.</summary>
    public event EventHandler? Completed;

    public TimeSlotWizardViewModel(ITimeSlotRepository slots, ISchoolContext schoolContext, ILocalizationService localization)
    {
        _slots = slots ?? throw new ArgumentNullException(nameof(slots));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        AddBreakCommand = new RelayCommand(_ => AddBreak(), _ => Breaks.Count < MaxBreaks);
        // The parameter is cast; anything that is not a BreakRowVm is ignored.
        RemoveBreakCommand = new RelayCommand(p => RemoveBreak(p as BreakRowVm));
        GenerateCommand = new AsyncRelayCommand(async _ => await GenerateAsync(), _ => CanGenerate);

        // Subscribed in the constructor so breaks seeded later by InitializeAsync get per-row
        // listeners too.
        Breaks.CollectionChanged += OnBreaksChanged;
    }

    /// <summary>Loads how many periods already exist for the current school (to warn before overwriting them) and seeds a sensible starter design: a morning break after period 2 and lunch after period 5. Call after construction.</summary>
    public async Task InitializeAsync()
    {
        var existing = await _slots.GetAllAsync(_schoolContext.CurrentSchoolId);
        ExistingCount = existing.Count();

        // Seeds only when the list is empty, so a repeated call does not add duplicate breaks.
        if (Breaks.Count == 0)
        {
            Breaks.Add(new BreakRowVm(2, 20, Translate("TimeSlotWizard_DefaultBreakName", "Break")));
            Breaks.Add(new BreakRowVm(5, 60, Translate("TimeSlotWizard_DefaultLunchName", "Lunch")));
        }

        // Rebuilds once more for the case where no break was added, and so the first preview
        // appears.
        RebuildPreview();
    }

    private string Translate(string key, string fallback) => _localization.Translate(key, fallback);

    private void AddBreak()
    {
        if (Breaks.Count >= MaxBreaks)
            return;

        // The first break goes after period 2. Otherwise the new break goes two periods after the
        // latest one, capped at PeriodCount (at least 1). With breaks after 2 and 5 and eight
        // periods, this gives 7; the next add gives min(9, 8) = 8.
        int next = Breaks.Count == 0
            ? 2
            : Math.Min(Breaks.Max(b => b.AfterPeriod) + 2, Math.Max(1, PeriodCount));

        Breaks.Add(new BreakRowVm(next, 20, Translate("TimeSlotWizard_DefaultBreakName", "Break")));
    }

    private void RemoveBreak(BreakRowVm? row)
    {
        if (row is null)
            return;
        Breaks.Remove(row);
    }

    /// <summary>Wires/unwires per-row change listeners when breaks are added or removed, then rebuilds the preview so the timeline stays in sync.</summary>
    private void OnBreaksChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Unhooks removed rows so edits to them no longer trigger rebuilds.
        if (e.OldItems is not null)
        {
            foreach (BreakRowVm row in e.OldItems)
                row.PropertyChanged -= OnBreakRowChanged;
        }

        if (e.NewItems is not null)
        {
            foreach (BreakRowVm row in e.NewItems)
                row.PropertyChanged += OnBreakRowChanged;
        }

        RebuildPreview();
    }

    private void OnBreakRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => RebuildPreview();

    /// <summary>Recomputes the timeline and all validation from the current start time, lengths and break settings, after each input change.</summary>
    private void RebuildPreview()
    {
        // Everything is cleared first, so any early return below leaves an empty preview, a
        // message and Generate disabled.
        Preview.Clear();
        ValidationMessage = string.Empty;
        CanGenerate = false;

        // Checks run in order and stop at the first failure, so only one message shows at a time.
        if (!TryParseTime(StartTime, out var cursor))
        {
            ValidationMessage = Translate("TimeSlotWizard_Error_StartTime", "Enter a start time as HH:mm, for example 07:30.");
            return;
        }

        if (PeriodMinutes < 5 || PeriodMinutes > 240)
        {
            ValidationMessage = Translate("TimeSlotWizard_Error_PeriodMinutes", "A period must be between 5 and 240 minutes long.");
            return;
        }

        if (PeriodCount < 1 || PeriodCount > MaxPeriods)
        {
            ValidationMessage = string.Format(CultureInfo.CurrentCulture,
                Translate("TimeSlotWizard_Error_PeriodCount", "Enter between 1 and {0} periods."), MaxPeriods);
            return;
        }

        if (Breaks.Any(b => b.Minutes < 1 || b.Minutes > 240))
        {
            ValidationMessage = Translate("TimeSlotWizard_Error_BreakMinutes", "A break must be between 1 and 240 minutes long.");
            return;
        }

        // Breaks must follow a period from 1 to PeriodCount; a break after the last period is
        // allowed and extends the day.
        if (Breaks.Any(b => b.AfterPeriod < 1 || b.AfterPeriod > PeriodCount))
        {
            ValidationMessage = string.Format(CultureInfo.CurrentCulture,
                Translate("TimeSlotWizard_Error_BreakPosition", "A break must follow a period between 1 and {0}."), PeriodCount);
            return;
        }

        string prefix = string.IsNullOrWhiteSpace(NamePrefix) ? string.Empty : NamePrefix.Trim();
        int order = 0;

        // With the defaults (07:30 start, 50 minutes, 8 periods, 20 after period 2, 60 after
        // period 5), the day runs: P1 07:30–08:20, P2 08:20–09:10, break until 09:30, P3 to P5 end
        // at 12:00, lunch until 13:00, and P8 ends at 15:30.
        for (int period = 1; period <= PeriodCount; period++)
        {
            var end = cursor + TimeSpan.FromMinutes(PeriodMinutes);
            // Order counts periods and breaks together, so a break takes the next number and later
            // periods shift down.
            Preview.Add(new PreviewRowVm(++order, $"{prefix}{period}", Format(cursor), Format(end), false));
            cursor = end;

            // Several breaks after the same period are placed back to back in list order.
            foreach (var row in Breaks.Where(b => b.AfterPeriod == period))
            {
                var breakEnd = cursor + TimeSpan.FromMinutes(row.Minutes);
                string name = string.IsNullOrWhiteSpace(row.Name) ? Translate("TimeSlotWizard_DefaultBreakName", "Break") : row.Name.Trim();

                Preview.Add(new PreviewRowVm(++order, name, Format(cursor), Format(breakEnd), true));
                cursor = breakEnd;
            }
        }

        // Checked after the whole day is laid out. For example, a 20:00 start with eight 50-minute
        // periods ends at 26:40 and is rejected; ending at exactly 24:00 is rejected too.
        if (cursor.TotalHours >= 24)
        {
            Preview.Clear();
            ValidationMessage = Translate("TimeSlotWizard_Error_PastMidnight", "This day runs past midnight. Reduce the number of periods or their length.");
            return;
        }

        CanGenerate = true;
    }

    private static bool TryParseTime(string? value, out TimeSpan result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Accepts the two-digit-hour and one-digit-hour patterns in invariant culture, so both
        // 07:30 and 7:30 parse.
        return TimeSpan.TryParseExact(value.Trim(), new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Uses TotalHours so the hours are not wrapped at 24; for example, 450 minutes formats as
    /// 07:30.
    /// </summary>
    private static string Format(TimeSpan t) => $"{(int)t.TotalHours:D2}:{t.Minutes:D2}";

    /// <summary>Confirms replacing any existing periods, deletes them all, then inserts the previewed family (one <see cref="TimeSlot"/> per preview row) for the current school. Raises <see cref="Completed"/> on success.</summary>
    private async Task GenerateAsync()
    {
        // Guards against being invoked while the preview is invalid or empty.
        if (!CanGenerate || Preview.Count == 0)
            return;

        // Copies the validated rows now, since input edits during the awaits below rebuild Preview.
        var rows = Preview.ToList();
        long schoolId = _schoolContext.CurrentSchoolId;
        // Re-reads the slots so the count in the confirmation and the slots deleted match the
        // repository now.
        var existing = (await _slots.GetAllAsync(schoolId)).ToList();

        if (existing.Count > 0)
        {
            var confirm = MessageBox.Show(
                string.Format(CultureInfo.CurrentCulture,
                    Translate("TimeSlotWizard_Confirm_Replace", "This will delete the {0} period(s) you already have and replace them with the {1} shown here.\n\nAny lesson already placed on the old periods will be lost.\n\nContinue?"),
                    existing.Count, rows.Count),
                Translate("TimeSlotWizard_Title", "Generate Periods"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves the existing slots untouched and raises nothing.
            if (confirm != MessageBoxResult.Yes)
                return;

            foreach (var slot in existing)
                await _slots.DeleteAsync(schoolId, slot.Id);
        }

        foreach (var row in rows)
        {
            // SlotOrder takes the preview Order, so generated slots are numbered 1 to N
            // consecutively, with breaks interleaved.
            await _slots.InsertAsync(schoolId, new TimeSlot
            {
                Name = row.Name,
                StartTime = row.Start,
                EndTime = row.End,
                SlotOrder = row.Order,
                IsBreak = row.IsBreak
            });
        }

        // Reached only after every insert has finished; the hosting window closes in response.
        Completed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>One row in the wizard's breaks editor: where the break falls (after which period, in <see cref="AfterPeriod"/>), its length in <see cref="Minutes"/>, and its <see cref="Name"/>. Each setter notifies its property so the parent <see cref="TimeSlotWizardViewModel"/>'s preview rebuilds via its per-row subscription.</summary>
public class BreakRowVm : ViewModelBase
{
    private int _afterPeriod;
    private int _minutes;
    private string _name;

    public BreakRowVm(int afterPeriod, int minutes, string name)
    {
        _afterPeriod = afterPeriod;
        _minutes = minutes;
        _name = name;
    }

    public int AfterPeriod
    {
        get => _afterPeriod;
        set => SetField(ref _afterPeriod, value);
    }

    public int Minutes
    {
        get => _minutes;
        set => SetField(ref _minutes, value);
    }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }
}

/// <summary>One timeline row in the wizard's live preview: order number, name (e.g. <c>P1</c>, "Break"), start/end as <c>HH:mm</c> strings, and whether it's a break. <c>Range</c> formats the start–end span for display.</summary>
public class PreviewRowVm
{
    public PreviewRowVm(int order, string name, string start, string end, bool isBreak)
    {
        Order = order;
        Name = name;
        Start = start;
        End = end;
        IsBreak = isBreak;
    }

    /// <summary>
    /// Position on the timeline, starting at 1, shared by periods and breaks.
    /// </summary>
    public int Order { get; }
    public string Name { get; }
    public string Start { get; }
    public string End { get; }
    public bool IsBreak { get; }

    /// <summary>The <c>Start – End</c> span for display (en-dash separator).</summary>
    public string Range => Start + " – " + End;
}
