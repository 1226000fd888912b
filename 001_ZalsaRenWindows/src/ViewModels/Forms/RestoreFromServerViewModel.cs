/*
 * Offers a one-time download of the school's data from its server. PrepareAsync must run first: it
 * fetches the snapshot manifest, and if none exists it returns false so the caller can skip the
 * dialog. RestoreCommand streams progress from the bootstrap service into the bound properties and
 * closes the dialog on success. On failure it leaves the dialog open with an error message so the
 * user can retry or skip. SkipCommand closes the dialog with Restored set to false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Offers to pull the school's snapshot down from its cloud server, or to
/// skip and close the dialog.
/// </summary>
public class RestoreFromServerViewModel : ViewModelBase
{
    private readonly SyncBootstrapService _bootstrap;
    private readonly ISchoolContext _schoolContext;

    /// <summary>
    /// Set only by PrepareAsync. While it is null, RestoreAsync returns without doing anything.
    /// </summary>
    private SnapshotManifest? _manifest;
    private bool _isRunning;
    private bool _isComplete;
    private long _totalRows;
    private long _rowsCopied;
    private int _percent;
    private string _currentTable = "";
    private string _status = "";
    private string _error = "";

    public RestoreFromServerViewModel(SyncBootstrapService bootstrap, ISchoolContext schoolContext)
    {
        _bootstrap = bootstrap ?? throw new ArgumentNullException(nameof(bootstrap));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));

        // Both choices are disabled while a restore is running.
        RestoreCommand = new AsyncRelayCommand(_ => RestoreAsync(), _ => !IsRunning);
        SkipCommand = new RelayCommand(_ => Close(restored: false), _ => !IsRunning);
    }

    public event EventHandler? CloseRequested;

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // Dependent notifications are raised only when the value actually changed.
            if (!SetFieldChanged(ref _isRunning, value)) return;
            OnPropertyChanged(nameof(CanChoose));
            (RestoreCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }
    public bool CanChoose => !IsRunning;

    public bool IsComplete { get => _isComplete; private set => SetField(ref _isComplete, value); }
    public long TotalRows { get => _totalRows; private set => SetField(ref _totalRows, value); }
    public long RowsCopied { get => _rowsCopied; private set => SetField(ref _rowsCopied, value); }
    public int Percent { get => _percent; private set => SetField(ref _percent, value); }
    public string CurrentTable { get => _currentTable; private set => SetField(ref _currentTable, value); }
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public string Error { get => _error; private set => SetField(ref _error, value); }

    /// <summary>Whether the user chose to restore (as opposed to skipping).</summary>
    public bool Restored { get; private set; }

    public ICommand RestoreCommand { get; }
    public ICommand SkipCommand { get; }

    /// <summary>
    /// Looks for a snapshot; returns false when there is nothing to restore.
    /// </summary>
    public async Task<bool> PrepareAsync()
    {
        _manifest = await _bootstrap.ProbeAsync(_schoolContext.CurrentSchoolId);
        if (_manifest == null) return false;

        TotalRows = _manifest.TotalRows;
        // The N0 format adds group separators for the current culture, so 12345 shows as "12,345"
        // under an English culture.
        Status = string.Format(Localized("Restore_Available", "{0} records are stored online for {1}."),
            _manifest.TotalRows.ToString("N0"), _schoolContext.CurrentSchoolName);
        return true;
    }

    private async Task RestoreAsync()
    {
        using var _ = Busy.Begin();
        // Without a manifest from PrepareAsync there is nothing to restore.
        if (_manifest == null) return;

        IsRunning = true;
        Error = "";

        // Progress<T> posts each report to the synchronization context captured here, so the bound
        // properties are updated on the UI thread.
        var progress = new Progress<BootstrapProgress>(p =>
        {
            RowsCopied = p.RowsCopied;
            Percent = p.Percent;
            CurrentTable = p.TableName;
            Status = string.Format(Localized("Restore_Progress",
                    "Copying {0}… {1} of {2} records."), p.TableName,
                p.RowsCopied.ToString("N0"), p.TotalRows.ToString("N0"));
        });

        // CancellationToken.None means the restore cannot be cancelled from this dialog.
        var result = await _bootstrap.RestoreAsync(
            _schoolContext.CurrentSchoolId, _manifest, progress, CancellationToken.None);

        // Cleared before the result is examined, which re-enables both buttons so a failed run can
        // be retried or skipped.
        IsRunning = false;

        if (!result.Succeeded)
        {
            Error = string.Format(Localized("Restore_Failed",
                    "The restore stopped after {0} records: {1}\n\nYou can try again from Settings; it will continue from where it stopped."),
                result.RowsCopied.ToString("N0"), result.Error);
            return;
        }

        Restored = true;
        IsComplete = true;
        Percent = 100;
        RowsCopied = result.RowsCopied;
        // Rows reported as orphaned switch the message to the variant that says they will complete
        // on the next sync.
        Status = result.OrphanedRows > 0
            ? string.Format(Localized("Restore_DoneWithGaps",
                    "Restored {0} records. {1} refer to records that have not arrived yet and will complete on the next sync."),
                result.RowsCopied.ToString("N0"), result.OrphanedRows.ToString("N0"))
            : string.Format(Localized("Restore_Done", "Restored {0} records."),
                result.RowsCopied.ToString("N0"));

        Close(restored: true);
    }

    private void Close(bool restored)
    {
        // Restore passes true and Skip passes false, so listeners read the outcome from Restored
        // when CloseRequested fires.
        Restored = restored;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uses a WPF resource when one with this key exists and is a string. Otherwise, or when there
    /// is no running Application, the fallback text is returned.
    /// </summary>
    private static string Localized(string key, string fallback)
        => Application.Current?.TryFindResource(key) as string ?? fallback;
}
