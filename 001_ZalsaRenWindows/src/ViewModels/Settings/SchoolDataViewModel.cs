/*
 * Drives two kinds of transfer from the Settings page: the whole school as a passphrase-protected
 * package through SchoolDataPackage, and the classes, subjects and registrations as an .xlsx
 * through the structure service with its reader and writer. Every operation opens with BeginWork
 * and closes with EndWork in a finally block, and IsBusy gates all the commands while one runs.
 * Status and HasError form the banner that Succeed and Fail write. _cts exists only while a
 * package export or import is running, and it is what CancelCommand trips. An import is only
 * staged here; RestartCommand relaunches the program so the staged data can be applied.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.DataTransfer;
using ZalsaRen.Library.Services.Photos;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.StructureTransfer;
using ZalsaRen.Windows.Views.Settings;

namespace ZalsaRen.Windows.ViewModels.Settings;

/// <summary>
/// Exporting and importing a <c>.smschool</c> file and, alongside it, the teaching structure as a
/// spreadsheet someone who is not a database expert can open and fill in.
/// </summary>
public sealed class SchoolDataViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private readonly IDataAccess _dataAccess;
    private readonly PhotoFolder _photos;
    private readonly SyncSettings _sync;
    /// <summary>
    /// Read once from configuration key Database:Password and handed to the package export and
    /// import; the constructor throws when the key is absent.
    /// </summary>
    private readonly string _databaseKey;
    private readonly ISchoolContext _schoolContext;
    private readonly ISubjectStructureService _structure;
    private readonly IClassRepository _classes;
    private readonly ISchoolRepository _schools;
    /// <summary>
    /// Created just before a package export or import starts, then disposed and cleared by EndWork.
    /// </summary>
    private CancellationTokenSource? _cts;

    private bool _isBusy;
    private bool _hasError;
    private double _progressPercent;
    private bool _importStaged;
    private string _status = string.Empty;
    private string _progressDetail = string.Empty;
    /// <summary>
    /// Starts true, so imports stay allowed until LoadAsync has counted the schools.
    /// </summary>
    private bool _canImport = true;
    private string _existingDataNote = string.Empty;

    public SchoolDataViewModel(ILocalizationService localization, IDataAccess dataAccess, PhotoFolder photos,
        SyncSettings sync, IConfiguration configuration, ISchoolContext schoolContext,
        ISubjectStructureService structure, IClassRepository classes, ISchoolRepository schools)
    {
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _structure = structure ?? throw new ArgumentNullException(nameof(structure));
        _classes = classes ?? throw new ArgumentNullException(nameof(classes));
        _schools = schools ?? throw new ArgumentNullException(nameof(schools));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _dataAccess = dataAccess ?? throw new ArgumentNullException(nameof(dataAccess));
        _photos = photos ?? throw new ArgumentNullException(nameof(photos));
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));
        // The configuration indexer returns null for a missing key, so a missing key stops
        // construction here rather than failing later inside an export.
        _databaseKey = configuration["Database:Password"]
            ?? throw new InvalidOperationException("Database:Password is not configured.");

        // The can-execute checks read IsBusy and CanImport, and their setters call
        // InvalidateRequerySuggested so the buttons are checked again when either one changes.
        ExportCommand = new AsyncRelayCommand(_ => ExportAsync(), _ => !IsBusy);
        ImportCommand = new AsyncRelayCommand(_ => ImportAsync(), _ => !IsBusy && CanImport);
        ExportStructureCommand = new AsyncRelayCommand(_ => ExportStructureAsync(), _ => !IsBusy);
        ImportStructureCommand = new AsyncRelayCommand(_ => ImportStructureAsync(), _ => !IsBusy);
        // _cts is null unless a package operation is running, hence the null-conditional call.
        CancelCommand = new RelayCommand(_ => _cts?.Cancel(), _ => IsBusy);
        // Offered only after a staged import has succeeded.
        RestartCommand = new RelayCommand(_ => Restart(), _ => ImportStaged);
    }

    public ICommand ExportCommand { get; }

    public ICommand ImportCommand { get; }

    public ICommand ExportStructureCommand { get; }

    public ICommand ImportStructureCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand RestartCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Returns early when SetFieldChanged reports no change, so IsIdle is raised and
            // commands are re-queried only on a real change.
            if (!SetFieldChanged(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsIdle));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Has no field of its own, so the IsBusy setter raises its change notice.
    /// </summary>
    public bool IsIdle => !_isBusy;

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetField(ref _hasError, value);
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        private set => SetField(ref _progressPercent, value);
    }

    public string ProgressDetail
    {
        get => _progressDetail;
        private set => SetField(ref _progressDetail, value);
    }

    /// <summary>True once an import has been staged — the restart button appears.</summary>
    public bool ImportStaged
    {
        get => _importStaged;
        private set
        {
            // Re-queries even when the value is unchanged, so RestartCommand picks up the new
            // state right away.
            SetField(ref _importStaged, value);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Whether this computer may import a school data file at all. An import replaces the whole
    /// database, so on a computer that already holds a school it would throw away everything that
    /// was written after the backup was taken. Importing is for a <b>fresh installation</b>; a
    /// second computer joins a school by signing in and letting it sync. The <i>export</i> is never
    /// gated: it only reads the data.
    /// </summary>
    public bool CanImport
    {
        get => _canImport;
        private set
        {
            SetField(ref _canImport, value);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Shown when <see cref="CanImport"/> is off, explaining why.</summary>
    public string ExistingDataNote
    {
        get => _existingDataNote;
        private set => SetField(ref _existingDataNote, value);
    }

    /// <summary>
    /// Counts the rows in schools: zero allows import, any other count blocks it with an
    /// explanation, and any error also blocks it.
    /// </summary>
    public async Task LoadAsync()
    {
        // Not just a convenience: if this page offered an import onto a computer that already holds a
        // school, the program would be inviting the teacher to throw their data away.
        try
        {
            // Runs on the thread pool so the query does not hold up the UI. If the list comes back
            // empty, FirstOrDefault gives 0, and import stays allowed.
            var schools = await Task.Run(() => _dataAccess.LoadDataAsync<long, dynamic>(
                "SELECT COUNT(*) FROM schools;", new { }));

            var count = schools.FirstOrDefault();
            CanImport = count == 0;
            ExistingDataNote = count == 0
                ? string.Empty
                : _localization.Translate("SchoolData_Import_Blocked",
                    "This computer already holds school data, so importing is switched off. Import is for "
                    + "a fresh installation; to add a second computer to a school that already exists, sign in and let it sync.");
        }
        catch (Exception)
        {
            // Fails closed: when the check itself throws, importing is switched off instead of
            // being left on.
            CanImport = false;
            ExistingDataNote = _localization.Translate("SchoolData_Import_Unknown",
                "Whether this computer already holds data could not be checked, so importing is switched off.");
        }
    }

    // ---------------------------------------------------------------- export

    private async Task ExportAsync()
    {
        // May be null when there is no current application; the dialogs then open without an
        // owner.
        var owner = Application.Current?.MainWindow;

        // The passphrase comes first, before any dialog. A program that asks the important question
        // last guarantees a file nobody will ever be able to open.
        var passphrase = PassphraseWindow.AskToSet(owner, _localization);
        // A null passphrase ends the export before any file is chosen or written.
        if (passphrase is null) return;

        // The suggested name carries the local time to the minute, so two exports in the same
        // minute propose the same name, and OverwritePrompt then asks before replacing the file.
        var dialog = new SaveFileDialog
        {
            Title = _localization.Translate("SchoolData_Export_Title", "Save school data"),
            FileName = $"SchoolData_{DateTime.Now:yyyyMMdd_HHmm}.smschool",
            Filter = "ZalsaRen school data (*.smschool)|*.smschool",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(owner) != true) return;

        // A fresh source for each run; EndWork disposes it in the finally block below.
        _cts = new CancellationTokenSource();
        BeginWork(_localization.Translate("SchoolData_Export_Running", "Writing the school data file…"));

        try
        {
            // Reads the database at DatabasePath with the configured key, along with the photo
            // folder, and writes the package to the chosen path. The returned manifest supplies
            // the student and picture counts.
            var manifest = await Task.Run(() => SchoolDataPackage.ExportAsync(
                DatabaseHelper.DatabasePath, _databaseKey, _photos.Root, dialog.FileName, passphrase,
                AppVersion, _sync.DeviceId, Progress(), _cts.Token));

            // The size is taken from the finished file on disk. Size writes 1,572,864 bytes as
            // "1.5 MB".
            var size = new FileInfo(dialog.FileName).Length;
            Succeed(_localization.Translate("SchoolData_Export_Done",
                    "Saved {0} — {1} students and {2} pictures, {3}. Keep it somewhere safe: without the "
                    + "passphrase it cannot be opened.")
                .Replace("{0}", Path.GetFileName(dialog.FileName))
                .Replace("{1}", manifest.StudentCount.ToString("N0"))
                .Replace("{2}", manifest.FileCount.ToString("N0"))
                .Replace("{3}", Size(size)));
        }
        catch (OperationCanceledException)
        {
            // Cancellation arrives as OperationCanceledException and is shown as an error banner,
            // not a success.
            Fail(_localization.Translate("SchoolData_Cancelled", "Cancelled. The part-written file was removed."));
        }
        catch (Exception ex)
        {
            // Messages from SchoolDataPackageException are shown as they are; any other exception
            // gets the generic sentence in front of its raw message.
            Fail(ex is SchoolDataPackageException
                ? ex.Message
                : _localization.Translate("SchoolData_Export_Failed", "The school data file could not be written.") + " " + ex.Message);
        }
        finally
        {
            // In finally, so IsBusy is always cleared and the token source disposed, whether the
            // export succeeds, is cancelled or throws.
            EndWork();
        }
    }

    // ---------------------------------------------------------------- import

    private async Task ImportAsync()
    {
        var owner = Application.Current?.MainWindow;

        var dialog = new OpenFileDialog
        {
            Title = _localization.Translate("SchoolData_Import_Title", "Open school data"),
            Filter = "ZalsaRen school data (*.smschool)|*.smschool",
            CheckFileExists = true
        };
        // The file is chosen first here, unlike the export, and the passphrase is asked for
        // afterwards.
        if (dialog.ShowDialog(owner) != true) return;

        var passphrase = PassphraseWindow.AskToOpen(owner, _localization);
        if (passphrase is null) return;

        _cts = new CancellationTokenSource();
        BeginWork(_localization.Translate("SchoolData_Import_Reading", "Reading the file…"));

        try
        {
            // Read the manifest first, so the confirmation can say what it is replacing. A wrong
            // file is the likely mistake.
            var manifest = await Task.Run(() => SchoolDataPackage.ReadManifestAsync(
                dialog.FileName, passphrase, _cts.Token));

            // Blocks until the teacher answers. The school name, local export time in the short
            // "g" format, version and counts shown come from the manifest just read.
            var confirmed = MessageBox.Show(
                _localization.Translate("SchoolData_Import_Confirm",
                        "Import {0}?\n\nExported {1} from version {2}.\nIt holds {3} students and {4} pictures.\n\nThis computer will restart to finish.")
                    .Replace("{0}", manifest.SchoolName)
                    .Replace("{1}", manifest.ExportedAtUtc.ToLocalTime().ToString("g"))
                    .Replace("{2}", manifest.AppVersion)
                    .Replace("{3}", manifest.StudentCount.ToString("N0"))
                    .Replace("{4}", manifest.FileCount.ToString("N0")),
                _localization.Translate("SchoolData_Nav_Title", "School data"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Any answer other than Yes ends the import with an error-style banner; the finally
            // block still runs EndWork after this return.
            if (confirmed != MessageBoxResult.Yes)
            {
                Fail(_localization.Translate("SchoolData_Import_Abandoned", "Import abandoned. Nothing was changed."));
                return;
            }

            Status = _localization.Translate("SchoolData_Import_Running", "Bringing the school data in…");

            // Writes to DatabaseHelper.StagedImportPath, not to DatabasePath. It also passes the
            // expected schema version and this computer's device id along with the database key
            // and photo folder.
            await Task.Run(() => SchoolDataPackage.StageImportAsync(
                dialog.FileName, passphrase, DatabaseHelper.StagedImportPath, _databaseKey,
                _photos.Root, _sync.DeviceId,
                DatabaseHelper.ExpectedSchemaVersion,
                Progress(), _cts.Token));

            // Set only after staging has finished without an exception, and nothing in this class
            // sets it back to false.
            ImportStaged = true;
            // The staged data is applied at the next start, which is why the restart is a separate
            // command.
            Succeed(_localization.Translate("SchoolData_Import_Staged",
                "The school data is ready. Restart ZalsaRen to finish — it is applied before the "
                + "database is opened, so nothing else may be using it."));
        }
        catch (OperationCanceledException)
        {
            Fail(_localization.Translate("SchoolData_Cancelled", "Cancelled. Nothing was changed."));
        }
        catch (Exception ex)
        {
            Fail(ex is SchoolDataPackageException
                ? ex.Message
                : _localization.Translate("SchoolData_Import_Failed", "The file could not be imported.") + " " + ex.Message);
        }
        finally
        {
            EndWork();
        }
    }

    // ------------------------------------------- the structure as a spreadsheet

    /// <summary>
    /// Writes the current school's classes, their classrooms and subjects, and — alongside each one —
    /// what they can take and what is wanted of them, to an .xlsx.
    /// </summary>
    private async Task ExportStructureAsync()
    {
        var owner = Application.Current?.MainWindow;
        // Taken before the dialog opens, so the school exported is the one that was current when
        // the command ran.
        var schoolId = _schoolContext.CurrentSchoolId;

        var dialog = new SaveFileDialog
        {
            Title = _localization.Translate("Structure_Export_Title", "Save teaching structure"),
            FileName = $"TeachingStructure_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(owner) != true) return;

        BeginWork(_localization.Translate("Structure_Export_Running", "Writing the structure file..."));

        try
        {
            // Three sequential steps: the structure, then the school record for its name, then the
            // workbook. A null school gives an empty name in the file.
            var structure = await Task.Run(() => _structure.ExportAsync(schoolId));
            var school = await Task.Run(() => _schools.GetSchoolByIdAsync(schoolId));

            // The writer runs on the thread pool because it works synchronously.
            await Task.Run(() => new SubjectStructureWriter().Write(structure, dialog.FileName, school?.SchoolName ?? string.Empty));

            // The counts come from the exported structure, not from reading the written file back.
            Succeed(_localization.Translate("Structure_Export_Done",
                    "Saved {0} - {1} classes, {2} subjects and {3} subject registrations.")
                .Replace("{0}", Path.GetFileName(dialog.FileName))
                .Replace("{1}", structure.Classes.Count.ToString("N0"))
                .Replace("{2}", structure.Subjects.Count.ToString("N0"))
                .Replace("{3}", structure.Registrations.Count.ToString("N0")));
        }
        catch (Exception ex)
        {
            // Every failure here, file errors included, gets the generic prefix. This path has no
            // cancellation token.
            Fail(_localization.Translate("Structure_Export_Failed", "The structure file could not be written.") + " " + ex.Message);
        }
        finally
        {
            EndWork();
        }
    }

    /// <summary>
    /// Reads a spreadsheet, names the classes that are not already here and asks which to bring in,
    /// then brings in the classes, their classrooms, the subjects and what is wanted of them.
    /// </summary>
    private async Task ImportStructureAsync()
    {
        var owner = Application.Current?.MainWindow;
        var schoolId = _schoolContext.CurrentSchoolId;

        var dialog = new OpenFileDialog
        {
            Title = _localization.Translate("Structure_Import_Title", "Open a teaching structure file"),
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(owner) != true) return;

        try
        {
            // Started inside the try, so the finally block pairs an EndWork with it on every path.
            BeginWork(_localization.Translate("Structure_Import_Reading", "Reading the file..."));

            var read = await Task.Run(() => new SubjectStructureReader().Read(dialog.FileName));
            // Existing class codes compared case-insensitively: "7a" in the file and "7A" in the
            // database count as the same class. The set goes to the picker along with the file's
            // contents.
            var already = new HashSet<string>(
                (await Task.Run(async () => await _classes.GetClassesAsync(schoolId))).Select(c => c.ClassCode),
                StringComparer.OrdinalIgnoreCase);

            // Busy ends before the picker opens, so the page is idle while the teacher chooses.
            // Calling EndWork again later in the finally block does no harm.
            EndWork();

            // A file with no classes stops here, and up to three of the reader's problems are
            // appended to the message.
            if (read.Structure.Classes.Count == 0)
            {
                Fail(_localization.Translate("Structure_Import_Empty", "That file has no classes in it.") + Problems(read.Problems));
                return;
            }

            var chosen = StructurePickerWindow.Ask(owner, read.Structure, already, read.Problems, _localization);
            // A cancelled or empty choice clears the banner without showing an error.
            if (chosen is null || chosen.Count == 0)
            {
                Status = string.Empty;
                return;
            }

            BeginWork(_localization.Translate("Structure_Import_Running", "Bringing the structure in..."));

            // Only the chosen classes are passed on, together with the whole structure read from
            // the file.
            var result = await Task.Run(() => _structure.ImportAsync(schoolId, read.Structure, chosen, StructureProgressReporter()));

            // {3} adds up the reused classes, subjects and registrations: 2 + 5 + 10 reused show
            // as 17.
            var done = _localization.Translate("Structure_Import_Done",
                    "Added {0} classes, {1} subjects and {2} subject registrations. {3} were already here and were left as they are.")
                .Replace("{0}", result.ClassesCreated.ToString("N0"))
                .Replace("{1}", result.SubjectsCreated.ToString("N0"))
                .Replace("{2}", result.RegistrationsCreated.ToString("N0"))
                .Replace("{3}", (result.ClassesReused + result.SubjectsReused + result.RegistrationsReused).ToString("N0"));

            // Problems turn the banner into an error even when rows were added, and the first
            // three problems follow the totals.
            if (result.Problems.Count > 0) Fail(done + Problems(result.Problems));
            else Succeed(done);
        }
        catch (Exception ex)
        {
            Fail(_localization.Translate("Structure_Import_Failed", "The structure file could not be imported.") + " " + ex.Message);
        }
        finally
        {
            EndWork();
        }
    }

    /// <summary>At most three of the problems, for the banner line.</summary>
    private string Problems(IReadOnlyList<StructureProblem> problems)
    {
        // No problems yields an empty string, so callers can append the result unconditionally.
        if (problems.Count == 0) return string.Empty;

        // With 5 problems, the first three are joined with "; " and " (and 2 more)" is added. The
        // leading space below separates the list from the sentence it follows.
        var shown = string.Join("; ", problems.Take(3).Select(p => p.ToString()));
        return " " + (problems.Count > 3
            ? shown + _localization.Translate("Structure_Problems_More", " (and {0} more)").Replace("{0}", (problems.Count - 3).ToString("N0"))
            : shown);
    }

    /// <summary>Writes the fraction onto the Settings window's own progress bar.</summary>
    private IProgress<StructureProgress> StructureProgressReporter() => new Progress<StructureProgress>(p =>
    {
        // Fraction is multiplied by 100: 0.25 shows as 25 on the bar. Stage text is shown as it
        // is, without translation.
        ProgressPercent = p.Fraction * 100;
        ProgressDetail = p.Stage;
    });

    // ---------------------------------------------------------------- restart

    private static void Restart()
    {
        // ProcessPath can be null or empty; then no new instance is started.
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            // The relaunch goes through the shell. A failure is swallowed, so the shutdown below
            // still happens.
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        // Shuts down even when the relaunch failed, so the staged data waits for the next start.
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// Written into the export package; "unknown" when the entry assembly or its version is
    /// missing.
    /// </summary>
    private static string AppVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

    private IProgress<SchoolDataProgress> Progress() => new Progress<SchoolDataProgress>(p =>
    {
        ProgressPercent = p.Percent;
        // Only the "files" stage shows a counter: Done 120 of Total 450 gives "Pictures: 120 of
        // 450". Every other stage shows the fixed database text.
        ProgressDetail = p.Stage == "files"
            ? _localization.Translate("SchoolData_Progress_Files", "Pictures: {0} of {1}")
                .Replace("{0}", p.Done.ToString("N0")).Replace("{1}", p.Total.ToString("N0"))
            : _localization.Translate("SchoolData_Progress_Database", "Database…");
    });

    // ---------------------------------------------------------------- helpers

    private void BeginWork(string status)
    {
        // Resets the error flag and the progress from the last run before showing the new status.
        IsBusy = true;
        HasError = false;
        ProgressPercent = 0;
        ProgressDetail = string.Empty;
        Status = status;
    }

    /// <summary>
    /// Leaves IsBusy alone; EndWork in each caller's finally block clears it.
    /// </summary>
    private void Succeed(string message)
    {
        HasError = false;
        Status = message;
    }

    private void Fail(string message)
    {
        HasError = true;
        Status = message;
    }

    /// <summary>
    /// Safe to call twice: the second call finds _cts already null and IsBusy already false.
    /// </summary>
    private void EndWork()
    {
        IsBusy = false;
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>A byte count written as bytes, KB, MB or GB.</summary>
    internal static string Size(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024d / 1024 / 1024:0.#} GB",
        >= 1024 * 1024 => $"{bytes / 1024d / 1024:0.#} MB",
        >= 1024 => $"{bytes / 1024d:0.#} KB",
        _ => $"{bytes} bytes",
    };
}
