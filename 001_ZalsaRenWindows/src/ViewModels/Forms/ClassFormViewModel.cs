/*
 * Backs the add and edit class dialog. Passing an existing class with a positive Id selects edit
 * mode and stores its option and next-class ids as pending. They are applied when LoadAsync fills
 * the option and next-class lists, which the constructor never does itself. Typing in the code or
 * name box starts a debounced keyword search that lists similar existing classes. SaveAsync and
 * DeleteAsync write through the class repository, raise ClassSaved or ClassDeleted on the
 * dispatcher, record the name for a banner, and ask the owner to close via CloseRequested, whose
 * bool says whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;
using System.Windows.Threading;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    public class ClassFormViewModel : ViewModelBase
    {
        private readonly IClassRepository _classRepo;
        private readonly IOptionRepository _optionRepo;
        private readonly IDepartmentRepository _deptRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly ISyncTracker _syncTracker;
        private readonly ILocalizationService _localization;
        /// <summary>
        /// Captured at construction, so the view model must be built on the UI thread; suggestion
        /// searches run on pool threads and marshal every collection change back through it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Null in add mode. In edit mode it identifies the row to update or delete and keeps this
        /// class out of the next-class list and the suggestions.
        /// </summary>
        private readonly long? _editingClassId;
        /// <summary>
        /// These ids wait until the lists load, because the Option and Class objects to select only
        /// exist after LoadAsync.
        /// </summary>
        private readonly long? _pendingOptionId;
        private readonly long? _pendingNextId;
        /// <summary>
        /// Belongs to the newest suggestion search; each keystroke cancels the previous one before
        /// making a new source.
        /// </summary>
        private CancellationTokenSource? _suggestCts;
        private ZalsaRen.Library.Models.Class? _selectedNextClass;
        private Option? _selectedOption;
        private bool _hasSuggestions;
        private bool _isBusy;
        private string? _errorMessage;
        private string _classCode = string.Empty;
        private string _className = string.Empty;

        public ClassFormViewModel(
            IClassRepository classRepo,
            IOptionRepository optionRepo,
            IDepartmentRepository deptRepo,
            ISchoolContext schoolContext,
            ILocalizationService localization,
            ISyncTracker syncTracker,
            Class? existingClass = null)
        {
            _classRepo    = classRepo ?? throw new ArgumentNullException(nameof(classRepo));
            _optionRepo   = optionRepo ?? throw new ArgumentNullException(nameof(optionRepo));
            _deptRepo     = deptRepo ?? throw new ArgumentNullException(nameof(deptRepo));
            _schoolContext= schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _syncTracker  = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _dispatcher   = Dispatcher.CurrentDispatcher;

            Options     = new ObservableCollection<Option>();
            Suggestions = new ObservableCollection<ClassesWithOptions>();
            NextClasses = new ObservableCollection<Class>();

            // An Id of 0 or less counts as unsaved, so such an object opens the form in add mode
            // and its field values are ignored.
            if (existingClass != null && existingClass.Id > 0)
            {
                Mode            = ClassFormMode.Edit;
                _editingClassId = existingClass.Id;
                _pendingOptionId= existingClass.OptionId;
                _pendingNextId  = existingClass.NextClassId;
                // Writing the backing fields directly skips the setters, so no notification, error
                // clearing or suggestion search fires for the initial values.
                _classCode      = existingClass.ClassCode;
                _className      = existingClass.ClassName;
            }

            // Save-and-continue is only offered in add mode, since an edit always closes after
            // saving.
            SaveAndContinueCommand = new AsyncRelayCommand(_ => SaveAsync(closeAfter: false),
                _ => CanSave && IsAddMode);
            SaveAndCloseCommand    = new AsyncRelayCommand(_ => SaveAsync(closeAfter: true), _ => CanSave);
            DeleteCommand          = new AsyncRelayCommand(_ => DeleteAsync(), _ => IsEditMode && !IsBusy);
            // Cancel still reports true after a save-and-continue or a delete in this session, so
            // the owner refreshes even when the user leaves via Cancel.
            CancelCommand          = new RelayCommand(_ => RequestClose(AnyClassSaved || AnyClassDeleted));
            AddNewOptionCommand    = new RelayCommand(_ =>
            {
                // The option editor is modal. After it closes LoadAsync reruns so a newly created
                // option shows up. A missing IIdGenerator or ISyncTracker registration throws
                // before the window is built.
                var opts = new DepartmentOptionFormWindow(
                    new DepartmentOptionFormViewModel(
                        _deptRepo, _optionRepo, _schoolContext,
                        App.Services.GetService(typeof(IIdGenerator)) as IIdGenerator
                            ?? throw new InvalidOperationException("IIdGenerator not registered"),
                        App.Services.GetService(typeof(ISyncTracker)) as ISyncTracker
                            ?? throw new InvalidOperationException("ISyncTracker not registered")))
                {
                    Owner = Application.Current?.MainWindow
                };
                opts.ShowDialog();
                _ = LoadAsync();
            });
            OpenHelpCommand = new ZalsaRen.Windows.Infrastructure.RelayCommand(_ =>
            {
                var help = App.Services.GetService(typeof(ZalsaRen.Windows.Services.IHelpService))
                           as ZalsaRen.Windows.Services.IHelpService;
                help?.OpenTo("forms.class");
            });
        }

        public ClassFormMode Mode { get; }
        public bool IsAddMode  => Mode == ClassFormMode.Add;
        public bool IsEditMode => Mode == ClassFormMode.Edit;
        public string WindowTitle => IsEditMode
            ? _localization.Translate("ClassForm_Window_Title_Edit", "Class Form - Edit")
            : _localization.Translate("ClassForm_Window_Title", "Class Form");
        public string HeaderTitle => IsEditMode
            ? _localization.Translate("ClassForm_Header_Title_Edit", "Edit Class")
            : _localization.Translate("ClassForm_Header_Title", "Add New Class");
        public string HeaderTutorial => IsEditMode
            ? _localization.Translate("ClassForm_Header_Tutorial_Edit", "Update the fields below and click Save, or delete the class.")
            : _localization.Translate("ClassForm_Header_Tutorial", "Complete the fields below and click on Create to add a new class.");

        public ObservableCollection<Option> Options { get; }
        public ObservableCollection<ClassesWithOptions> Suggestions { get; }
        public ObservableCollection<Class> NextClasses { get; }
        public ZalsaRen.Library.Models.Class? SelectedNextClass
        {
            get => _selectedNextClass;
            set => SetField(ref _selectedNextClass, value);
        }
        /// <summary>
        /// A selection without a positive Id maps to null, meaning this is the last class. This
        /// covers the placeholder entry LoadAsync builds without an Id.
        /// </summary>
        private long? NextClassId => SelectedNextClass is { Id: > 0 } c ? c.Id : (long?)null;

        public Option? SelectedOption
        {
            get => _selectedOption;
            set
            {
                // Error clearing and the CanSave refresh only happen on a real change, since
                // SetField returns false for an equal value.
                if (SetField(ref _selectedOption, value))
                {
                    ClearError(nameof(SelectedOption));
                    RaiseCanSaveChanged();
                }
            }
        }

        public string ClassCode
        {
            get => _classCode;
            set
            {
                // Null from the binding is stored as empty, so CanSave and the Trim calls never
                // see null. A real change also restarts the suggestion search.
                if (SetField(ref _classCode, value ?? string.Empty))
                {
                    ClearError(nameof(ClassCode));
                    RaiseCanSaveChanged();
                    QueueSuggestionsRefresh();
                }
            }
        }

        public string ClassName
        {
            get => _className;
            set
            {
                if (SetField(ref _className, value ?? string.Empty))
                {
                    ClearError(nameof(ClassName));
                    RaiseCanSaveChanged();
                    QueueSuggestionsRefresh();
                }
            }
        }

        public bool HasSuggestions
        {
            get => _hasSuggestions;
            private set => SetField(ref _hasSuggestions, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetField(ref _isBusy, value))
                    RaiseCanSaveChanged();
            }
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            private set => SetField(ref _errorMessage, value);
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        /// <summary>
        /// Enables the save commands when not busy, an option is chosen, the code is not blank and
        /// is at most 10 characters as typed, spaces included, and the name is not blank.
        /// </summary>
        public bool CanSave => !IsBusy
            && SelectedOption != null
            && !string.IsNullOrWhiteSpace(ClassCode) && ClassCode.Length <= 10
            && !string.IsNullOrWhiteSpace(ClassName);

        public ICommand OpenHelpCommand { get; }
        public ICommand SaveAndContinueCommand { get; }
        public ICommand SaveAndCloseCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand AddNewOptionCommand { get; }

        public event EventHandler<ClassSavedEventArgs>? ClassSaved;
        public event EventHandler<long>? ClassDeleted;
        /// <summary>
        /// The argument is true when the owner should treat the dialog as having changed data.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        public bool AnyClassSaved { get; private set; }
        public bool AnyClassDeleted { get; private set; }

        public async Task LoadAsync()
        {
            await UiPause.LetTheWindowPaintAsync();  // let the page draw before the query runs

            // Without an initialised school context nothing loads, and the lists stay as they are.
            if (!_schoolContext.IsInitialized) return;

            try
            {
                var opts = await _optionRepo.GetOptionsAsync(_schoolContext.CurrentSchoolId);
                var classes = await _classRepo.GetClassesAsync(_schoolContext.CurrentSchoolId);

                // Both queries finish before any collection is touched, and the refill runs on the
                // UI thread because the collections are bound.
                await _dispatcher.InvokeAsync(() =>
                {
                    Options.Clear();
                    foreach (var o in opts) Options.Add(o);

                    NextClasses.Clear();
                    // The first entry is a placeholder meaning no next class and serves as the
                    // default selection.
                    NextClasses.Add(new ZalsaRen.Library.Models.Class
                    {
                        ClassName = _localization.Translate(
                            "ClassForm_NextClass_None", "— last class —")
                    });
                    // Only active classes other than the one being edited are offered, sorted by
                    // code ignoring case, so a class can never be its own next class.
                    foreach (var c in classes
                                          .Where(c => c.IsActive
                                                      && c.Id != _editingClassId)
                                          .OrderBy(c => c.ClassCode, StringComparer.OrdinalIgnoreCase))
                        NextClasses.Add(c);

                    // A pending id that matches no listed class falls back to the placeholder.
                    // Every reload resets the next-class choice this way, including the reload
                    // after adding an option.
                    SelectedNextClass = _pendingNextId is { } pid
                        ? NextClasses.FirstOrDefault(c => c.Id == pid) ?? NextClasses[0]
                        : NextClasses[0];

                    // Only edit mode has a pending option; it is matched by id, and an id with no
                    // match leaves the current selection untouched.
                    if (_pendingOptionId is { } pid2)
                    {
                        foreach (var o in Options)
                        {
                            if (o.Id == pid2)
                            {
                                SelectedOption = o;
                                break;
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Could not load options: {ex.Message}";
            }
        }

        private void QueueSuggestionsRefresh()
        {
            // Cancelling the previous source makes its delay throw or its result be dropped before
            // it reaches the list.
            _suggestCts?.Cancel();
            _suggestCts = new CancellationTokenSource();
            var ct = _suggestCts.Token;

            // The search body runs on the thread pool, so ClassCode and ClassName are read off the
            // UI thread and every collection change must go through the dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The 200 ms wait acts as a debounce: typing "MATH" quickly cancels the
                    // searches for "M", "MA" and "MAT" during their delay, so only one query runs.
                    await Task.Delay(200, ct);
                    ct.ThrowIfCancellationRequested();
                    await RefreshSuggestionsAsync(ct);
                }
                catch (OperationCanceledException) { }
            }, ct);
        }

        private async Task RefreshSuggestionsAsync(CancellationToken ct)
        {
            if (!_schoolContext.IsInitialized) return;

            // The code takes precedence: with code "6A" and name "Sixth" the search uses "6A", and
            // the name is used only when the code is blank. The result is trimmed.
            var keyword = (!string.IsNullOrWhiteSpace(ClassCode) ? ClassCode
                          : !string.IsNullOrWhiteSpace(ClassName) ? ClassName
                          : string.Empty).Trim();
            // An empty keyword clears old suggestions instead of querying.
            if (keyword.Length == 0)
            {
                await _dispatcher.InvokeAsync(() =>
                {
                    Suggestions.Clear();
                    HasSuggestions = false;
                });
                return;
            }

            List<ClassesWithOptions> rows;
            try
            {
                rows = await _classRepo.GetClassesByKeywordAsync(
                    _schoolContext.CurrentSchoolId, keyword);
                // If a newer keystroke cancelled this search while the query ran, it stops here so
                // its rows never replace newer results.
                ct.ThrowIfCancellationRequested();

                await _dispatcher.InvokeAsync(() =>
                {
                    Suggestions.Clear();
                    foreach (var row in rows)
                    {
                        // The class being edited matches its own code, so it is skipped.
                        if (_editingClassId.HasValue && row.ClassId == _editingClassId.Value) continue;
                        Suggestions.Add(row);
                    }
                    HasSuggestions = Suggestions.Count > 0;
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        private async Task SaveAsync(bool closeAfter)
        {
            // Validate runs even though the commands check CanSave, and it sets a localized
            // message for the first rule that fails.
            if (!Validate()) return;
            if (!_schoolContext.IsInitialized)
            {
                ErrorMessage = "School context is not initialized.";
                return;
            }

            IsBusy = true;
            ErrorMessage = null;

            try
            {
                long affectedId;
                // Captured before saving so ClassSaved reports whether this was an update.
                var wasUpdate = IsEditMode;
                if (IsEditMode)
                {
                    // The edit writes a fresh entity with IsActive set to true, so saving through
                    // this form always leaves the class active.
                    var entity = new ZalsaRen.Library.Models.Class
                    {
                        Id = _editingClassId!.Value,
                        SchoolId = _schoolContext.CurrentSchoolId,
                        OptionId = SelectedOption!.Id,
                        ClassCode = ClassCode.Trim(),
                        ClassName = ClassName.Trim(),
                        NextClassId = NextClassId,
                        IsActive = true
                    };
                    await _classRepo.UpdateClassAsync(_schoolContext.CurrentSchoolId, entity);
                    // A sync-logging failure is swallowed so that a class already written to the
                    // repository is not reported as a failed save.
                    try { await _syncTracker.LogChangeAsync("classes", "UPDATE", _schoolContext.CurrentSchoolId, entity.Id, entity); } catch { }
                    affectedId = entity.Id;
                    LastSavedClassName = entity.ClassName;
                }
                else
                {
                    var entity = new ZalsaRen.Library.Models.Class
                    {
                        SchoolId = _schoolContext.CurrentSchoolId,
                        OptionId = SelectedOption!.Id,
                        ClassCode = ClassCode.Trim(),
                        ClassName = ClassName.Trim(),
                        NextClassId = NextClassId,
                        IsActive = true
                    };
                    // Insert returns the new id, which the sync log and the ClassSaved event then
                    // use.
                    var newId = await _classRepo.InsertClassAsync(_schoolContext.CurrentSchoolId, entity);
                    affectedId = newId;
                    try { await _syncTracker.LogChangeAsync("classes", "INSERT", _schoolContext.CurrentSchoolId, affectedId, entity); } catch { }
                    LastSavedClassName = entity.ClassName;
                }

                // Set before the event is raised, so the flag is already true for any handler and
                // for a later Cancel.
                AnyClassSaved = true;

                await _dispatcher.InvokeAsync(() =>
                {
                    ClassSaved?.Invoke(this, new ClassSavedEventArgs(affectedId, wasUpdate));
                });

                // An edit always closes. In add mode save-and-continue clears code and name for
                // the next entry but keeps the option and next class. The clearing queues an
                // empty-keyword refresh, and the explicit clear hides the list at once.
                if (closeAfter || IsEditMode)
                {
                    RequestClose(true);
                }
                else
                {
                    ClassCode = string.Empty;
                    ClassName = string.Empty;
                    Suggestions.Clear();
                    HasSuggestions = false;
                }
            }
            catch (InvalidOperationException ex)
            {
                ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to save: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task DeleteAsync()
        {
            if (!IsEditMode || !_editingClassId.HasValue) return;
            if (!_schoolContext.IsInitialized)
            {
                ErrorMessage = "School context is not initialized.";
                return;
            }

            IsBusy = true;
            ErrorMessage = null;

            try
            {
                // Pull the dependency counts before prompting so the message
                // can say exactly what else will be removed.
                var deps = await _classRepo.GetClassDependenciesAsync(
                    _schoolContext.CurrentSchoolId, _editingClassId.Value);

                var className = ClassName?.Trim();
                // No is the default button, and the icon changes from a question to a warning when
                // related records exist.
                var confirm = MessageBox.Show(
                    BuildDeleteConfirmation(className!, deps),
                    WindowTitle,
                    MessageBoxButton.YesNo,
                    deps.HasAny ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    MessageBoxResult.No);

                // Answering No leaves the dialog open, and the finally block still clears IsBusy.
                if (confirm != MessageBoxResult.Yes) return;

                await _classRepo.DeleteClassAsync(_schoolContext.CurrentSchoolId, _editingClassId.Value);
                // Stash the name so the parent window can show a confirmation banner.
                LastDeletedClassName = className;
                AnyClassDeleted = true;

                // The event is raised on the UI thread, after the deleted name and flag are set so
                // handlers can read them.
                await _dispatcher.InvokeAsync(() =>
                {
                    ClassDeleted?.Invoke(this, _editingClassId.Value);
                });

                RequestClose(true);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to delete: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ─── Helpers ──────────────────────────────────────────────────

        /// <summary>
        /// Build a delete-confirmation message. When related records exist,
        /// each one is listed with its count so the user knows exactly what
        /// is about to disappear before confirming.
        /// </summary>
        private string BuildDeleteConfirmation(string className,
            ZalsaRen.Library.Models.DTOs.ClassDependencies deps)
        {
            // With no related records the short confirmation is used.
            if (!deps.HasAny)
                return string.Format(
                    _localization.Translate("ClassForm_Delete_Confirm",
                        "Are you sure you want to delete the class '{0}'?"),
                    className);

            // Each related record type becomes a bullet with its count grouped by thousands, for
            // example 1234 shown as "1,234" under en-US formatting, followed by its localized
            // label.
            var lines = deps.Itemise().Select(item =>
                $"  • {item.Count:N0} {_localization.Translate(item.Key, item.Fallback)}");

            return string.Format(
                _localization.Translate("ClassForm_Delete_Confirm_WithDeps",
                    "Permanently delete the class '{0}'?\n\nThis will also delete:\n{1}\n\nThis cannot be undone."),
                className,
                string.Join("\n", lines));
        }

        /// <summary>
        /// The class name we just saved. The parent window reads this
        /// after the dialog closes so it can show a "Class X saved" banner.
        /// </summary>
        public string? LastSavedClassName { get; private set; }

        /// <summary>
        /// Set when a delete succeeds, same reason as
        /// <see cref="LastSavedClassName"/>.
        /// </summary>
        public string? LastDeletedClassName { get; private set; }

        /// <summary>
        /// Checks run in the order option, code, name and stop at the first failure, so only one
        /// message shows. The length is measured after trimming, so "  ABC  " counts as 3.
        /// </summary>
        private bool Validate()
        {
            ClearAllErrors();
            if (SelectedOption == null)
            {
                ErrorMessage = _localization.Translate("ClassForm_Error_OptionRequired", "Please select an option.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(ClassCode))
            {
                ErrorMessage = _localization.Translate("ClassForm_Error_ClassCodeRequired", "Class code is required.");
                return false;
            }
            if (ClassCode.Trim().Length > 10)
            {
                ErrorMessage = _localization.Translate("ClassForm_Error_ClassCodeLength", "Class code must be 10 characters or less.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(ClassName))
            {
                ErrorMessage = _localization.Translate("ClassForm_Error_ClassNameRequired", "Class name is required.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The property name is not used, because any edit clears the single shared error message.
        /// </summary>
        private void ClearError(string propertyName)
        {
            if (!string.IsNullOrEmpty(ErrorMessage))
                ErrorMessage = null;
        }

        private void ClearAllErrors() => ErrorMessage = null;
        private void RequestClose(bool result) => CloseRequested?.Invoke(this, result);
        /// <summary>
        /// CanSave feeds both save commands and IsBusy feeds Delete, so all three are requeried
        /// along with the CanSave notification.
        /// </summary>
        private void RaiseCanSaveChanged()
        {
            OnPropertyChanged(nameof(CanSave));
            (SaveAndContinueCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (SaveAndCloseCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (DeleteCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// This setter also raises HasError whenever ErrorMessage changes, since HasError is
        /// computed from it and has no field of its own.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName!);
            if (propertyName == nameof(ErrorMessage))
                OnPropertyChanged(nameof(HasError));
            return true;
        }
    }
}
