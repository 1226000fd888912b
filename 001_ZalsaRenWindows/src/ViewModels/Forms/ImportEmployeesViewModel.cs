/*
 * Drives a bulk staff import window, from template to saved passwords. On construction it loads
 * the school's active departments, existing staff names and taken sign-in emails. The user saves a
 * template built from those departments and loads a filled workbook into row view models. Each row
 * is checked against the name index for duplicate warnings, and against existing emails and the
 * other rows for email clashes. Importing sends only selected error-free rows to the import
 * service, keeps the returned credentials in memory, clears the grid, reloads the lookups and
 * offers to save the credentials, and closing asks for confirmation while they remain unsaved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.EmployeeImport;
using ZalsaRen.Library.Services.Imports;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    /// <summary>
    /// Backs the Import Employees window: download the fixed-columns template, fill it in, pick the
    /// file back up, review every row - with a possible-duplicate warning against the school's
    /// existing staff, which is advisory, never blocking - then create the staff in bulk. Every
    /// created employee is given the Teacher role and a generated sign-in account.
    /// </summary>
    public sealed class ImportEmployeesViewModel : ViewModelBase
    {
        /// <summary>
        /// All four services are required; the constructor throws ArgumentNullException for any
        /// null, so later members use them without checks.
        /// </summary>
        private readonly IEmployeeImportService _importService;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;
        private readonly IThemePersistenceService _preferences;

        public ImportEmployeesViewModel(
            IEmployeeImportService importService,
            ISchoolContext schoolContext,
            ILocalizationService localization,
            IThemePersistenceService preferences)
        {
            _importService = importService ?? throw new ArgumentNullException(nameof(importService));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));

            // Template and browse commands are gated on !IsBusy, and LoadAsync holds IsBusy true
            // while the departments and duplicate lookups load.
            DownloadTemplateCommand = new AsyncRelayCommand(_ => DownloadTemplateAsync(), _ => !IsBusy);
            BrowseFileCommand = new AsyncRelayCommand(_ => BrowseFileAsync(), _ => !IsBusy);
            // ImportCommand follows CanImport and SaveCredentialsCommand follows HasCredentials;
            // RefreshSummary and ImportAsync raise change notifications for those properties as
            // rows and credentials change.
            ImportCommand = new AsyncRelayCommand(_ => ImportAsync(), _ => CanImport);
            SaveCredentialsCommand = new AsyncRelayCommand(_ => SaveCredentialsAsync(), _ => HasCredentials);
            SelectAllRowsCommand = new RelayCommand(_ => SetAllRowsSelected(true));
            DeselectAllRowsCommand = new RelayCommand(_ => SetAllRowsSelected(false));
            CloseCommand = new RelayCommand(_ => RequestClose());
            // The help service is resolved from App.Services at click time; if none is registered,
            // the null-conditional call does nothing.
            OpenHelpCommand = new RelayCommand(_ =>
                (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.employee-import"));

            // Summary and SelectedFileName are built from translated text, so they are rebuilt on
            // a language change; status and error messages keep the language they were formatted
            // in.
            _localization.LanguageChanged += (_, __) =>
            {
                RefreshSummary();
                OnPropertyChanged(nameof(SelectedFileName));
            };

            // Started without awaiting, since a constructor cannot await; LoadAsync reports load
            // failures through ErrorMessage itself.
            _ = LoadAsync();
        }

        #region Raised events

        /// <summary>
        /// Raised after a successful import, once the grid is cleared and before the duplicate
        /// lookups reload.
        /// </summary>
        public event EventHandler? EmployeesImported;

        /// <summary>
        /// Asks the host window to close, once any unsaved sign-in details have been confirmed as
        /// discarded.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        #endregion

        #region Commands

        public System.Windows.Input.ICommand DownloadTemplateCommand { get; }
        public System.Windows.Input.ICommand BrowseFileCommand { get; }
        public System.Windows.Input.ICommand ImportCommand { get; }
        public System.Windows.Input.ICommand SaveCredentialsCommand { get; }
        public System.Windows.Input.ICommand SelectAllRowsCommand { get; }
        public System.Windows.Input.ICommand DeselectAllRowsCommand { get; }
        public System.Windows.Input.ICommand CloseCommand { get; }
        public System.Windows.Input.ICommand OpenHelpCommand { get; }

        #endregion

        #region View state

        private bool _isBusy;

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // CanImport reads IsBusy, so it is re-announced whenever IsBusy actually changes.
                if (!SetFieldChanged(ref _isBusy, value)) return;
                OnPropertyChanged(nameof(CanImport));
            }
        }

        private string _busyMessage = string.Empty;

        public string BusyMessage
        {
            get => _busyMessage;
            private set => SetField(ref _busyMessage, value);
        }

        private string? _errorMessage;

        public string? ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                SetField(ref _errorMessage, value);
                // HasError is computed from the field and is re-announced on every assignment
                // here.
                OnPropertyChanged(nameof(HasError));
            }
        }

        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        private string? _statusMessage;

        public string? StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        private string? _selectedFilePath;

        public string SelectedFilePath
        {
            get => _selectedFilePath;
            private set
            {
                // SelectedFileName and HasFile both derive from the path, so they are re-announced
                // when it changes.
                if (!SetFieldChanged(ref _selectedFilePath, value)) return;
                OnPropertyChanged(nameof(SelectedFileName));
                OnPropertyChanged(nameof(HasFile));
            }
        }

        /// <summary>
        /// A null or empty path shows the translated placeholder; otherwise only the file name part
        /// is shown, e.g. "D:\Imports\staff.xlsx" shows "staff.xlsx".
        /// </summary>
        public string SelectedFileName => string.IsNullOrEmpty(_selectedFilePath)
            ? _localization.Translate("EmployeeImport_NoFileSelected", "No file selected")
            : Path.GetFileName(_selectedFilePath);

        public bool HasFile => !string.IsNullOrEmpty(_selectedFilePath);

        /// <summary>
        /// The collection does not notify this property itself, so LoadRows and ClearRows raise
        /// HasRows after changing Rows.
        /// </summary>
        public bool HasRows => Rows.Count > 0;

        private string _summary = string.Empty;

        public string Summary
        {
            get => _summary;
            private set => SetField(ref _summary, value);
        }

        /// <summary>
        /// Counts selected rows whether or not they have errors, so the ready count can exceed what
        /// ImportAsync sends: with 5 rows, 4 selected and one of those in error, the summary reads
        /// "4 of 5 rows ready | 1 error(s)" while the import sends 3.
        /// </summary>
        public int SelectedRowCount => Rows.Count(r => r.IsSelected);
        public int ErrorRowCount => Rows.Count(r => r.HasErrors);

        /// <summary>
        /// Disabled while busy, and until at least one selected row is error-free - the import
        /// command itself only takes error-free selected rows.
        /// </summary>
        public bool CanImport => !IsBusy && Rows.Any(r => r.IsSelected && !r.HasErrors);

        #endregion

        #region Rows

        /// <summary>
        /// A row's StateChanged reaches OnRowStateChanged only while the row is in this collection;
        /// LoadRows subscribes and ClearRows unsubscribes.
        /// </summary>
        public ObservableCollection<ImportEmployeeRowViewModel> Rows { get; } =
            new ObservableCollection<ImportEmployeeRowViewModel>();

        // Departments the template and the grid offer, loaded once up front.
        private IReadOnlyList<Department> _departments = Array.Empty<Department>();

        // Names of staff who already exist, keyed by normalized name. A collision is only a
        // warning, because someone legitimately named the same can exist.
        private readonly Dictionary<string, string> _duplicateIndex =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Emails of existing accounts, compared ignoring case. Each successful lookup replaces the
        /// whole set; a failed lookup leaves it as it was, which is empty before the first success.
        /// </summary>
        private HashSet<string> _takenEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set while OnRowStateChanged revalidates the grid, so a StateChanged raised from those
        /// revalidations only refreshes the summary instead of starting another full pass.
        /// </summary>
        private bool _isRevalidating;

        #endregion

        #region Credentials

        /// <summary>
        /// Credentials from the latest successful import. Each import replaces them rather than
        /// appending, and they are kept after saving, so they can be saved again.
        /// </summary>
        private List<EmployeeCredential> _credentials = new List<EmployeeCredential>();

        /// <summary>
        /// Reset to false by each import and set only by a completed save; it drives
        /// HasUnsavedCredentials and so the close warning.
        /// </summary>
        private bool _credentialsSaved;

        public bool HasCredentials => _credentials.Count > 0;
        public bool HasUnsavedCredentials => HasCredentials && !_credentialsSaved;

        private string _credentialsWarning = string.Empty;

        public string CredentialsWarning
        {
            get => _credentialsWarning;
            private set => SetField(ref _credentialsWarning, value);
        }

        #endregion

        #region Loading and template

        private async Task LoadAsync()
        {
            // The busy state and cleared error are set before the first await, so the loading
            // message is in place from the start.
            IsBusy = true;
            BusyMessage = _localization.Translate("EmployeeImport_Busy_Loading", "Loading departments...");
            ErrorMessage = null;
            await UiPause.LetTheWindowPaintAsync();

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                // If the department query throws, the duplicate lookup is skipped and _departments
                // stays empty, so templates and rows are then given an empty department list.
                _departments = await _importService.GetActiveDepartmentsAsync(schoolId);
                await LoadDuplicateIndexAsync(schoolId);
            }
            catch (Exception ex)
            {
                ErrorMessage = string.Format(
                    _localization.Translate("EmployeeImport_Error_LoadDepartments", "Could not load departments: {0}"),
                    ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task LoadDuplicateIndexAsync(long schoolId)
        {
            try
            {
                // Staff are fetched before the index is cleared, so a failing query keeps the
                // previous index. A failure in the later email query comes after the index is
                // rebuilt and leaves only _takenEmails unchanged.
                IReadOnlyList<EmployeeWithUserDto> existing = await _importService.GetExistingStaffAsync(
                    schoolId, _schoolContext.CurrentAcademicYearId);

                _duplicateIndex.Clear();
                foreach (var staff in existing)
                {
                    var key = BuildNameKey(staff.FirstName, staff.LastName);
                    // Staff whose first and last names are both blank give an empty key and are
                    // left out, so blank template names never match them.
                    if (key.Length == 0) continue;

                    // The first staff member with a given key wins: with two existing "Ann Lee"
                    // entries in different departments, only the first one's department is
                    // reported.
                    if (!_duplicateIndex.ContainsKey(key))
                        _duplicateIndex[key] = DescribeMatch(staff.FullName, staff.DepartmentName);
                }

                _takenEmails = await _importService.GetTakenEmailsAsync();
            }
            catch (Exception)
            {
                // The duplicate warning is advisory; without it the import still works, so a failed
                // lookup is not worth blocking the page over.
            }
        }

        /// <summary>
        /// Builds the row warning. The department is appended in parentheses only when present,
        /// e.g. "...named Ann Lee already exists (Science)."; otherwise the sentence ends straight
        /// after the name.
        /// </summary>
        private string DescribeMatch(string fullName, string? departmentName)
            => string.Format(
                _localization.Translate(
                    "EmployeeImport_Warning_PossibleDuplicate",
                    "A staff member named {0} already exists{1}."),
                fullName,
                string.IsNullOrWhiteSpace(departmentName) ? string.Empty : $" ({departmentName})");

        private async Task DownloadTemplateAsync()
        {
            ErrorMessage = null;
            StatusMessage = null;

            // A missing year name becomes empty, which Sanitize turns into "Template" in the
            // suggested file name.
            var academicYear = _schoolContext.CurrentAcademicYearName ?? string.Empty;

            var dialog = new SaveFileDialog
            {
                Title = _localization.Translate("EmployeeImport_SaveTemplate_Title", "Save Employee Import Template"),
                Filter = "Excel Workbook|*.xlsx",
                DefaultExt = "xlsx",
                FileName = $"EmployeeImportTemplate_{Sanitize(academicYear)}.xlsx",
                InitialDirectory = ResolveStartFolder()
            };
            // Cancelling returns with only the error and status cleared; the busy state is never
            // entered.
            if (dialog.ShowDialog() != true) return;
            // The folder is remembered as soon as the dialog is confirmed, even if writing the
            // template then fails.
            RememberFolderOf(dialog.FileName);

            IsBusy = true;
            BusyMessage = _localization.Translate("EmployeeImport_Busy_WritingTemplate", "Creating template...");

            try
            {
                var path = dialog.FileName;
                var schoolCode = _schoolContext.CurrentSchoolCode ?? string.Empty;
                // Path, school code and department list are taken here on the UI thread and handed
                // to the worker-thread write.
                var departments = _departments;

                await Task.Run(() => _importService.WriteTemplate(
                    path, departments, academicYear, schoolCode, _localization.CurrentLanguage));

                StatusMessage = string.Format(
                    _localization.Translate("EmployeeImport_Template_Saved", "Template saved to {0}"),
                    path);
            }
            catch (Exception ex)
            {
                ErrorMessage = string.Format(
                    _localization.Translate("EmployeeImport_Error_TemplateFailed", "Could not save the template: {0}"),
                    ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task BrowseFileAsync()
        {
            ErrorMessage = null;
            StatusMessage = null;

            var dialog = new OpenFileDialog
            {
                Title = _localization.Translate("EmployeeImport_OpenFile_Title", "Select the completed template"),
                Filter = "Excel Workbook|*.xlsx;*.xlsm",
                InitialDirectory = ResolveStartFolder()
            };
            if (dialog.ShowDialog() != true) return;
            RememberFolderOf(dialog.FileName);

            IsBusy = true;
            BusyMessage = _localization.Translate("EmployeeImport_Busy_Parsing", "Reading the workbook...");

            try
            {
                var path = dialog.FileName;
                // Parsing runs on a worker thread. The file path and grid are replaced only when
                // parsing succeeds, so a failed read keeps the previously loaded file and rows on
                // screen.
                List<EmployeeTemplateRow> parsed = await Task.Run(() => _importService.ReadWorkbook(path));

                SelectedFilePath = path;
                LoadRows(parsed);

                // A readable workbook with no data rows still becomes the selected file, with an
                // empty grid and this error.
                if (Rows.Count == 0)
                {
                    ErrorMessage = _localization.Translate(
                        "EmployeeImport_Error_NoRows",
                        "No employees were found in this workbook. Fill in at least one row before importing.");
                }
            }
            catch (ImportTemplateException ex)
            {
                // Say which template problem it is rather than one generic read error.
                ErrorMessage = ex.Problem == ImportTemplateProblem.NotOurTemplate
                    ? _localization.Translate(
                        "EmployeeImport_Error_NotOurTemplate",
                        "This workbook is not an employee template. Download one from this window and fill it in.")
                    : _localization.Translate(
                        "EmployeeImport_Error_NoNameColumn",
                        "This sheet has no first-name column. Download a template from this window and fill it in.");
            }
            catch (Exception ex)
            {
                // Any other exception's message is shown inside the translated frame.
                ErrorMessage = string.Format(
                    _localization.Translate("EmployeeImport_Error_ReadFailed", "Could not read the workbook: {0}"),
                    ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void LoadRows(IReadOnlyList<EmployeeTemplateRow> parsed)
        {
            // Old rows are detached first, so their StateChanged no longer reaches this view
            // model.
            ClearRows();

            foreach (var row in parsed)
            {
                // Each row gets the department list and IsEmailTaken as a callback, so its email
                // check can see both existing accounts and the other rows in the grid.
                var vm = new ImportEmployeeRowViewModel(row, _departments, _localization, IsEmailTaken);

                var nameKey = BuildNameKey(vm.FirstName, vm.LastName);
                // The duplicate warning is decided once, when the row is created, from the names
                // read from the workbook.
                if (nameKey.Length > 0 && _duplicateIndex.TryGetValue(nameKey, out var matched))
                    vm.MarkPossibleDuplicate(matched);

                // Subscribed once the row is configured, just before it joins Rows.
                vm.StateChanged += OnRowStateChanged;
                Rows.Add(vm);
            }

            OnPropertyChanged(nameof(HasRows));
            RefreshSummary();
        }

        // An email is taken if an existing account already uses it, or another row in the grid does.
        private bool IsEmailTaken(ImportEmployeeRowViewModel row)
        {
            // A row with no email is never reported as taken.
            var email = row.NormalizedEmail;
            if (email.Length == 0) return false;

            // Existing accounts are checked first and matched ignoring case.
            if (_takenEmails.Contains(email)) return true;

            // Other rows are compared by exact string equality on NormalizedEmail, skipping the
            // row itself by reference, so two rows with the same email each report the other as
            // taken.
            return Rows.Any(other => !ReferenceEquals(other, row) && other.NormalizedEmail == email);
        }

        private void ClearRows()
        {
            // Handlers are removed before clearing, so discarded row view models stop calling
            // OnRowStateChanged.
            foreach (var row in Rows)
                row.StateChanged -= OnRowStateChanged;

            Rows.Clear();
            OnPropertyChanged(nameof(HasRows));
            RefreshSummary();
        }

        private void OnRowStateChanged(object? sender, EventArgs e)
        {
            // One row's email change can change whether another row's email is taken,
            // so the whole grid is rechecked - guarded so this never re-enters itself.
            if (!_isRevalidating)
            {
                // Any StateChanged raised during this loop reaches the handler with the flag set,
                // skips the loop and only refreshes the summary.
                _isRevalidating = true;
                try
                {
                    foreach (var row in Rows)
                        if (!ReferenceEquals(row, sender))
                            row.Revalidate();
                }
                finally
                {
                    _isRevalidating = false;
                }
            }

            // The summary is refreshed on every call, nested or not.
            RefreshSummary();
        }

        private void SetAllRowsSelected(bool selected)
        {
            foreach (var row in Rows)
                row.IsSelected = selected;

            // One refresh after all rows change, so the counts reflect the whole selection.
            RefreshSummary();
        }

        private void RefreshSummary()
        {
            // Possible duplicates are counted whether selected or not, e.g. "2 of 3 rows ready | 0
            // error(s) | 1 possible duplicate(s)".
            Summary = string.Format(
                _localization.Translate(
                    "EmployeeImport_Summary_Format",
                    "{0} of {1} rows ready | {2} error(s) | {3} possible duplicate(s)"),
                SelectedRowCount,
                Rows.Count,
                ErrorRowCount,
                Rows.Count(r => r.IsPossibleDuplicate));

            // These computed values raise no notification of their own, so they are re-announced
            // after every grid change that goes through this method.
            OnPropertyChanged(nameof(SelectedRowCount));
            OnPropertyChanged(nameof(ErrorRowCount));
            OnPropertyChanged(nameof(CanImport));
        }

        #endregion

        #region Import

        private async Task ImportAsync()
        {
            ErrorMessage = null;
            StatusMessage = null;

            // Only selected rows without errors are imported.
            var inputs = Rows
                .Where(r => r.IsSelected && !r.HasErrors)
                .Select(r => r.ToInput())
                .ToList();

            // When nothing qualifies it returns before entering the busy state, so no service call
            // is made.
            if (inputs.Count == 0) return;

            IsBusy = true;
            BusyMessage = _localization.Translate("EmployeeImport_Busy_Importing", "Importing employees...");

            try
            {
                // All inputs go in one call; if it throws, the grid, the file and any earlier
                // credentials stay as they were.
                EmployeeImportResult result = await _importService.ImportAsync(
                    _schoolContext.CurrentSchoolId,
                    _schoolContext.CurrentAcademicYearId,
                    inputs);

                // Replaces credentials from an earlier import, so any that were never saved are no
                // longer held here.
                _credentials = result.Credentials;
                _credentialsSaved = false;
                OnPropertyChanged(nameof(HasCredentials));
                OnPropertyChanged(nameof(HasUnsavedCredentials));

                StatusMessage = string.Format(
                    _localization.Translate("EmployeeImport_Result_Format", "{0} employee(s) imported and given the Teacher role."),
                    result.ImportedCount);
                CredentialsWarning = _localization.Translate(
                    "EmployeeImport_Credentials_Warning",
                    "Sign-in details were created for these employees. Save them now - the passwords cannot be recovered later.");

                // The grid and file are cleared only after a successful import, so pressing Import
                // again cannot resend the same rows.
                ClearRows();
                SelectedFilePath = null;
                EmployeesImported?.Invoke(this, EventArgs.Empty);

                // The new staff now appear in the duplicate index, so a second import of the same
                // template can be flagged against what the first one just created.
                await LoadDuplicateIndexAsync(_schoolContext.CurrentSchoolId);
            }
            catch (Exception ex)
            {
                // After this failure the save offer below can still appear, if an earlier import's
                // credentials are unsaved.
                ErrorMessage = string.Format(
                    _localization.Translate("EmployeeImport_Error_ImportFailed", "Import failed: {0}"),
                    ex.Message);
            }
            finally
            {
                IsBusy = false;
            }

            // Offered straight away: the passwords cannot be recovered once the window is closed.
            if (HasUnsavedCredentials)
                await SaveCredentialsAsync();
        }

        private async Task SaveCredentialsAsync()
        {
            // Guarded because ImportAsync calls this directly as well as through the command.
            if (!HasCredentials) return;

            var dialog = new SaveFileDialog
            {
                Title = _localization.Translate("EmployeeImport_SaveCredentials_Title", "Save Sign-in Details"),
                Filter = "Excel Workbook|*.xlsx",
                DefaultExt = "xlsx",
                FileName = $"EmployeeCredentials_{DateTime.Now:yyyy-MM-dd_HHmm}.xlsx",
                InitialDirectory = ResolveStartFolder()
            };
            // Cancelling leaves _credentialsSaved false, so closing the window still warns.
            if (dialog.ShowDialog() != true) return;
            RememberFolderOf(dialog.FileName);

            IsBusy = true;
            BusyMessage = _localization.Translate("EmployeeImport_Busy_SavingCredentials", "Saving sign-in details...");

            try
            {
                var path = dialog.FileName;
                // The credential list is taken here and handed to the worker-thread write.
                var creds = _credentials;

                await Task.Run(() => _importService.WriteCredentials(path, creds, _localization.CurrentLanguage));

                // Only a completed write marks them saved and clears the warning; a failed write
                // leaves both, so closing still asks.
                _credentialsSaved = true;
                OnPropertyChanged(nameof(HasUnsavedCredentials));
                CredentialsWarning = string.Empty;

                StatusMessage = string.Format(
                    _localization.Translate("EmployeeImport_Credentials_Saved", "Sign-in details saved to {0}"),
                    path);
            }
            catch (Exception ex)
            {
                ErrorMessage = string.Format(
                    _localization.Translate(
                        "EmployeeImport_Error_CredentialsFailed", "Could not save the sign-in details: {0}"),
                    ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void RequestClose()
        {
            // Without unsaved credentials the window closes with no prompt; with them, any answer
            // but Yes keeps it open.
            if (HasUnsavedCredentials)
            {
                var discard = System.Windows.MessageBox.Show(
                    _localization.Translate(
                        "EmployeeImport_Confirm_DiscardCredentials",
                        "The temporary passwords have not been saved. They cannot be recovered once this window closes. Close anyway?"),
                    _localization.Translate("Common_Warning", "Warning"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (discard != MessageBoxResult.Yes) return;
            }

            // Always passes true.
            CloseRequested?.Invoke(this, true);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Shared by all three file dialogs. It uses the folder stored through
        /// LoadLastStudentImportFolder when that folder still exists; a read failure, blank value
        /// or missing folder falls back to My Documents.
        /// </summary>
        private string ResolveStartFolder()
        {
            try
            {
                var lastFolder = _preferences.LoadLastStudentImportFolder();
                if (!string.IsNullOrWhiteSpace(lastFolder) && Directory.Exists(lastFolder))
                    return lastFolder;
            }
            catch (Exception) { }

            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Failures saving the folder are ignored, so a preferences error never stops the file
        /// operation that follows.
        /// </summary>
        private void RememberFolderOf(string filePath)
        {
            try
            {
                var folder = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(folder))
                    _preferences.SaveLastStudentImportFolder(folder);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// "|" separates the parts, so a name split differently across the fields gives a different
        /// key: "Ann Marie" + "Lee" gives "ann marie|lee", while "Ann" + "Marie Lee" gives
        /// "ann|marie lee". A first name alone gives "ann|"; only two empty parts give an empty
        /// key.
        /// </summary>
        private static string BuildNameKey(string firstName, string lastName)
        {
            var first = NormalizeName(firstName);
            var last = NormalizeName(lastName);
            if (first.Length == 0 && last.Length == 0) return string.Empty;

            return first + "|" + last;
        }

        /// <summary>
        /// Lower-cased, accent-stripped and whitespace-collapsed, with hyphens treated as spaces, so
        /// a hyphenated or unaccented spelling in a template still collides with the one on file.
        /// </summary>
        private static string NormalizeName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            // FormD splits an accented letter into its base letter plus a combining mark, e.g. "é"
            // becomes "e" and a non-spacing mark, which the loop drops.
            string formD = value!.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);

            var sb = new StringBuilder(formD.Length);
            bool lastWasSeparator = false;

            foreach (var c in formD)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;

                // Runs of whitespace and hyphens become a single space and never a leading one, so
                // "Anne - Marie" becomes "anne marie".
                if (char.IsWhiteSpace(c) || c == '-')
                {
                    if (sb.Length > 0 && !lastWasSeparator)
                    {
                        sb.Append(' ');
                        lastWasSeparator = true;
                    }
                    continue;
                }

                // Any other character, such as an apostrophe or dot, is dropped: "O'Brien" becomes
                // "obrien".
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                    lastWasSeparator = false;
                }
            }

            // Trim removes a trailing separator, e.g. "Ann-" gives "ann".
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Each invalid file-name character becomes "_", e.g. "A/B" becomes "A_B". An empty input
        /// gives "Template", so the suggested name never ends in "_.xlsx".
        /// </summary>
        private static string Sanitize(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);

            return sb.Length == 0 ? "Template" : sb.ToString();
        }

        #endregion
    }
}
