/*
 * Backs a form that records a per-student discount on a class fee for the current school and
 * academic year, and lists and searches the discounts that already exist. LoadAsync fills the
 * class picker and the discount list. Picking a class refills the student and fee pickers, and
 * picking a student removes fees that student already has a discount on. SaveAsync inserts the
 * discount, clears the student, fee and amount but keeps the class, and rebuilds the list through
 * ReloadListAsync. Every discount row gets a callback that reloads the list the same way after the
 * row saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    public sealed class DiscountFormViewModel : ViewModelBase
    {
        private readonly IDiscountRepository _discountRepo;
        private readonly IClassRepository    _classRepo;
        private readonly IStudentRepository  _studentRepo;
        private readonly ISchoolFeeRepository _schoolFeeRepo;
        private readonly IFeeRepository      _feeRepo;
        private readonly ISchoolContext      _schoolContext;
        private readonly ILocalizationService _localization;
        /// <summary>
        /// Captured in the constructor and used to push every change to the bound collections onto
        /// the thread that created this view model.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public ObservableCollection<Class> Classes { get; } = new();
        public ObservableCollection<StudentPickerItem> Students { get; } = new();
        public ObservableCollection<SchoolFeePickerItem> SchoolFees { get; } = new();

        // Right panel
        public ObservableCollection<DiscountRowViewModel> FilteredRows { get; } = new();
        /// <summary>
        /// Holds the full, unfiltered list of discount rows; ApplySearch copies the matching subset
        /// into FilteredRows, which is what the view shows.
        /// </summary>
        private readonly List<DiscountRowViewModel> _allRows = new();
        // Every fee of the selected class, before any are taken out for the selected student.
        private readonly List<SchoolFeePickerItem> _classSchoolFees = new();
        // Raised on each class change; a load applies its results only while it is the latest.
        private int _classLoadVersion;

        private Class? _selectedClass;
        public Class? SelectedClass
        {
            get => _selectedClass;
            set
            {
                SetField(ref _selectedClass, value);
                // Every assignment starts a reload of the student and fee pickers without awaiting
                // it; OnClassChangedAsync catches its own exceptions and shows them in
                // ErrorMessage.
                _ = OnClassChangedAsync();
            }
        }

        private StudentPickerItem? _selectedStudent;
        public StudentPickerItem? SelectedStudent
        {
            get => _selectedStudent;
            set
            {
                SetField(ref _selectedStudent, value);
                // Starts the check that removes already-discounted fees without awaiting it; that
                // method returns at once when the student is set to null.
                _ = OnStudentChangedAsync();
                RaiseCanSave();
            }
        }

        private SchoolFeePickerItem? _selectedSchoolFee;
        public SchoolFeePickerItem? SelectedSchoolFee
        {
            get => _selectedSchoolFee;
            set { SetField(ref _selectedSchoolFee, value); RaiseCanSave(); }
        }

        private string _discountAmountText = string.Empty;
        public string DiscountAmountText
        {
            get => _discountAmountText;
            set
            {
                SetField(ref _discountAmountText, value);
                // AmountValidationError is computed from the text, so its change has to be raised
                // by hand for the view to refresh the message.
                OnPropertyChanged(nameof(AmountValidationError));
                RaiseCanSave();
            }
        }

        public string? AmountValidationError
        {
            get
            {
                // Blank text counts as no error, so no message shows on an empty field; CanSave
                // still rejects blank text separately.
                if (string.IsNullOrWhiteSpace(_discountAmountText)) return null;
                // long.TryParse with default styles accepts surrounding spaces and a sign but no
                // group separators, so "50000" parses while "50,000" or "50 000" gives the
                // not-a-number message.
                if (!long.TryParse(_discountAmountText.Trim(), out var amt))
                    return _localization.Translate("Discount_Error_NotANumber", "Enter a whole number.");
                if (amt <= 0)
                    return _localization.Translate("Discount_Error_Positive", "Amount must be greater than zero.");
                // The fee amount is the upper bound: with FeeAmount 50000, "60000" gives the
                // exceeds message and "50000" passes. With no fee selected, only the number and
                // sign checks apply.
                if (_selectedSchoolFee is not null && amt > _selectedSchoolFee.FeeAmount)
                    return string.Format(
                        _localization.Translate("Discount_Error_ExceedsFee", "Cannot exceed fee amount ({0:N0} FCFA)."),
                        _selectedSchoolFee.FeeAmount);
                return null;
            }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Returning early on an unchanged value avoids rebuilding FilteredRows for
                // nothing.
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ApplySearch();
            }
        }

        private bool _rightIsEmpty = true;
        public bool RightIsEmpty { get => _rightIsEmpty; private set => SetField(ref _rightIsEmpty, value); }

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; private set => SetField(ref _isBusy, value); }

        private bool _isLoadingStudents;
        public bool IsLoadingStudents { get => _isLoadingStudents; private set => SetField(ref _isLoadingStudents, value); }

        private string? _statusMessage;
        public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

        private string? _errorMessage;
        public string? ErrorMessage
        {
            get => _errorMessage;
            // HasError is derived from this field, so its change is raised here as well.
            private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
        }
        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        /// <summary>
        /// With non-blank text, a null AmountValidationError already means a positive whole number
        /// within the fee. The last three checks exist because blank text also yields a null error.
        /// CanSave re-reads AmountValidationError each time, so picking a different fee also
        /// re-checks the amount.
        /// </summary>
        public bool CanSave =>
            !IsBusy &&
            SelectedClass       is not null &&
            SelectedStudent     is not null &&
            SelectedSchoolFee   is not null &&
            AmountValidationError is null &&
            !string.IsNullOrWhiteSpace(_discountAmountText) &&
            long.TryParse(_discountAmountText.Trim(), out var amt) && amt > 0;

        public ICommand OpenHelpCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CloseCommand { get; }

        public event EventHandler? CloseRequested;
        public event EventHandler? DiscountsChanged;

        public DiscountFormViewModel(
            IDiscountRepository discountRepo,
            IClassRepository    classRepo,
            IStudentRepository  studentRepo,
            ISchoolFeeRepository schoolFeeRepo,
            IFeeRepository      feeRepo,
            ISchoolContext      schoolContext,
            ILocalizationService localization)
        {
            _discountRepo  = discountRepo  ?? throw new ArgumentNullException(nameof(discountRepo));
            _classRepo     = classRepo     ?? throw new ArgumentNullException(nameof(classRepo));
            _studentRepo   = studentRepo   ?? throw new ArgumentNullException(nameof(studentRepo));
            _schoolFeeRepo = schoolFeeRepo ?? throw new ArgumentNullException(nameof(schoolFeeRepo));
            _feeRepo       = feeRepo       ?? throw new ArgumentNullException(nameof(feeRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _localization  = localization  ?? throw new ArgumentNullException(nameof(localization));
            // CurrentDispatcher belongs to the calling thread, so the view model has to be
            // constructed on the UI thread for the InvokeAsync calls below to reach the bound
            // collections.
            _dispatcher    = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            SaveCommand = new AsyncRelayCommand(
                _ => SaveAsync(),
                _ => CanSave);

            CloseCommand = new RelayCommand(
                _ => CloseRequested?.Invoke(this, EventArgs.Empty));

            // The help service is looked up on each click; if none is registered, the as-cast
            // yields null and the click does nothing.
            OpenHelpCommand = new RelayCommand(_ =>
                (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.discount"));

            StatusMessage = _localization.Translate("Discount_Status_Ready", "Ready.");
        }

        public async Task LoadAsync()
        {
            IsBusy       = true;
            ErrorMessage = null;
            StatusMessage = _localization.Translate("Discount_Status_Loading", "Loading...");

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId   = _schoolContext.CurrentAcademicYearId;

                // All five queries are started before any await so they run at the same time;
                // Task.WhenAll then rethrows the first failure into the catch below.
                var classesTask      = _classRepo.GetClassesAsync(schoolId);
                var discountsTask    = _discountRepo.GetBySchoolAsync(schoolId, yearId);
                var feesTask         = _feeRepo.GetFeesBySchoolAsync(schoolId);
                var schoolFeesTask   = _schoolFeeRepo.GetAllBySchoolAsync(schoolId, yearId);
                var studentsTask     = _studentRepo.GetStudentsAsync(schoolId);

                await Task.WhenAll(classesTask, discountsTask, feesTask, schoolFeesTask, studentsTask);

                // Lookup tables turn the ids stored on each discount into names. A duplicate Id in
                // any result makes ToDictionary throw, which ends the load with that message in
                // ErrorMessage.
                var feeById     = feesTask.Result.ToDictionary(f => f.Id, f => f.FeeName);
                var sfById      = schoolFeesTask.Result.ToDictionary(sf => sf.Id);
                // Trim drops the joining space when a first or last name is empty, so "Ada" + " "
                // + "" becomes "Ada".
                var studentById = studentsTask.Result.ToDictionary(s => s.Id, s => (s.FirstName + " " + s.LastName).Trim());
                // Built from every class, including inactive ones, so discounts on a class hidden
                // from the picker still show its name.
                var classById   = classesTask.Result.ToDictionary(c => c.Id, c => c.ClassName);

                await _dispatcher.InvokeAsync(() =>
                {
                    Classes.Clear();
                    // Only active classes can be picked, shown in ClassCode order.
                    foreach (var c in classesTask.Result.Where(c => c.IsActive).OrderBy(c => c.ClassCode))
                        Classes.Add(c);

                    _allRows.Clear();
                    foreach (var d in discountsTask.Result)
                    {
                        // A fee name takes two hops: discount SchoolFeeId to the school fee, then
                        // its FeeId to the fee name. If either id is missing, the row shows "—".
                        var feeName = sfById.TryGetValue(d.SchoolFeeId, out var sf) &&
                                      feeById.TryGetValue(sf.FeeId, out var fn) ? fn : "—";
                        _allRows.Add(new DiscountRowViewModel(
                            d.Id, d.SchoolId, d.AcademicYearId, d.ClassId, d.StudentId, d.SchoolFeeId,
                            d.DiscountAmount,
                            studentById.GetValueOrDefault(d.StudentId, "—"),
                            classById.GetValueOrDefault(d.ClassId, "—"),
                            feeName,
                            _discountRepo, _schoolContext, _localization,
                            onAfterSave: () =>
                            {
                                DiscountsChanged?.Invoke(this, EventArgs.Empty);
                                _ = ReloadListAsync();
                            }));
                    }
                    // Re-applies the current search text so a reload keeps the user's filter.
                    ApplySearch();
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs after success or failure, so the form is always unlocked and the status
                // goes back to Ready even when ErrorMessage holds a failure.
                IsBusy        = false;
                StatusMessage = _localization.Translate("Discount_Status_Ready", "Ready.");
            }
        }

        // Students and fees of the selected class
        private async Task OnClassChangedAsync()
        {
            // Clears the pickers before nulling the selections, so the bound lists are empty while
            // the new class loads. Nulling SelectedStudent makes OnStudentChangedAsync return at
            // once, and nulling SelectedSchoolFee re-evaluates CanSave.
            var version = ++_classLoadVersion;
            Students.Clear();
            SchoolFees.Clear();
            _classSchoolFees.Clear();
            SelectedStudent   = null;
            SelectedSchoolFee = null;
            ErrorMessage      = null;

            // A null class leaves both pickers empty and skips the queries.
            if (SelectedClass is null) return;

            IsLoadingStudents = true;
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId   = _schoolContext.CurrentAcademicYearId;
                var classId  = SelectedClass.Id;

                var studentsTask    = _studentRepo.GetStudentsByClassAsync(schoolId, classId, yearId);
                var schoolFeesTask  = _schoolFeeRepo.GetByClassAsync(schoolId, classId, yearId);
                // Fees are fetched again here only to turn each school fee's FeeId into a display
                // name.
                var feesTask        = _feeRepo.GetFeesBySchoolAsync(schoolId);

                await Task.WhenAll(studentsTask, schoolFeesTask, feesTask);

                var feeById = feesTask.Result.ToDictionary(f => f.Id, f => f.FeeName);

                await _dispatcher.InvokeAsync(() =>
                {
                    if (version != _classLoadVersion) return;
                    foreach (var s in studentsTask.Result)
                        Students.Add(new StudentPickerItem(s.Id, (s.FirstName + " " + s.LastName).Trim()));

                    foreach (var sf in schoolFeesTask.Result)
                    {
                        var feeName = feeById.TryGetValue(sf.FeeId, out var fn) ? fn : "—";
                        // FeeAmount is carried into the picker item because AmountValidationError
                        // uses it as the discount's upper limit.
                        var item = new SchoolFeePickerItem(sf.Id, feeName, sf.FeeAmount);
                        _classSchoolFees.Add(item);
                        SchoolFees.Add(item);
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsLoadingStudents = false;
            }
        }

        // Hide fees that already have a discount for the selected student
        private async Task OnStudentChangedAsync()
        {
            // Needs both selections, because the fees it trims are those loaded for the selected
            // class.
            if (SelectedStudent is null || SelectedClass is null) return;

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId   = _schoolContext.CurrentAcademicYearId;
                var studentId = SelectedStudent.Id;

                var existing = await _discountRepo.GetByStudentAsync(schoolId, studentId, yearId);
                // Only the SchoolFeeId of each existing discount matters; a fee with any discount
                // for this student is taken out of the picker.
                var usedSfIds = existing.Select(d => d.SchoolFeeId).ToHashSet();

                // Remove already-used fees from the picker (can't have 2 discounts on same fee)
                var keep = _classSchoolFees.Where(sf => !usedSfIds.Contains(sf.Id)).ToList();
                foreach (var sf in SchoolFees.Where(sf => !keep.Contains(sf)).ToList())
                    SchoolFees.Remove(sf);
                // Put back, in class order, fees taken out for a previously selected student.
                for (var i = 0; i < keep.Count; i++)
                    if (!SchoolFees.Contains(keep[i])) SchoolFees.Insert(i, keep[i]);

                // Clearing the selection stops Save from going through on a fee that was just
                // removed.
                if (SelectedSchoolFee is not null && usedSfIds.Contains(SelectedSchoolFee.Id))
                    SelectedSchoolFee = null;
            }
            catch (Exception)
            {
                // Non-critical — picker may show fees already used
            }
        }

        private async Task SaveAsync()
        {
            // Repeats the command's guard so the method never runs with incomplete or invalid
            // input.
            if (!CanSave) return;

            IsBusy        = true;
            ErrorMessage  = null;
            StatusMessage = _localization.Translate("Discount_Status_Saving", "Saving...");

            try
            {
                // long.Parse cannot fail here because CanSave has just parsed the same trimmed
                // text.
                var amount = long.Parse(_discountAmountText.Trim());
                var discount = new Discount
                {
                    SchoolId       = _schoolContext.CurrentSchoolId,
                    AcademicYearId = _schoolContext.CurrentAcademicYearId,
                    ClassId        = SelectedClass!.Id,
                    StudentId      = SelectedStudent!.Id,
                    SchoolFeeId    = SelectedSchoolFee!.Id,
                    DiscountAmount = amount,
                };

                // If the insert throws, the selections and amount are kept so the user can correct
                // them and retry.
                await _discountRepo.InsertAsync(_schoolContext.CurrentSchoolId, discount);
                // Raised right after the insert, before the list reload, so listeners hear of the
                // change even if the reload fails.
                DiscountsChanged?.Invoke(this, EventArgs.Empty);

                // Keep the class selected for rapid entry
                SelectedStudent   = null;
                SelectedSchoolFee = null;
                // Clearing the text re-raises AmountValidationError and CanSave, so Save is
                // disabled until a new entry is made.
                DiscountAmountText = string.Empty;

                // ReloadListAsync catches its own exceptions, so a failed reload never turns a
                // successful save into an error message.
                await ReloadListAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = _localization.Translate("Discount_Error_Save", "Failed to save") + ": " + ex.Message;
            }
            finally
            {
                IsBusy        = false;
                StatusMessage = _localization.Translate("Discount_Status_Ready", "Ready.");
            }
        }

        /// <summary>
        /// Rebuilds only the discount list and leaves the class picker alone. Failures are
        /// swallowed, so the list stays as it was and no error is shown; IsBusy is not touched.
        /// </summary>
        private async Task ReloadListAsync()
        {
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                var yearId   = _schoolContext.CurrentAcademicYearId;

                var discountsTask    = _discountRepo.GetBySchoolAsync(schoolId, yearId);
                var feesTask         = _feeRepo.GetFeesBySchoolAsync(schoolId);
                var schoolFeesTask   = _schoolFeeRepo.GetAllBySchoolAsync(schoolId, yearId);
                var studentsTask     = _studentRepo.GetStudentsAsync(schoolId);
                var classesTask      = _classRepo.GetClassesAsync(schoolId);

                await Task.WhenAll(discountsTask, feesTask, schoolFeesTask, studentsTask, classesTask);

                var feeById     = feesTask.Result.ToDictionary(f => f.Id, f => f.FeeName);
                var sfById      = schoolFeesTask.Result.ToDictionary(sf => sf.Id);
                var studentById = studentsTask.Result.ToDictionary(s => s.Id, s => (s.FirstName + " " + s.LastName).Trim());
                var classById   = classesTask.Result.ToDictionary(c => c.Id, c => c.ClassName);

                await _dispatcher.InvokeAsync(() =>
                {
                    _allRows.Clear();
                    foreach (var d in discountsTask.Result)
                    {
                        var feeName = sfById.TryGetValue(d.SchoolFeeId, out var sf) &&
                                      feeById.TryGetValue(sf.FeeId, out var fn) ? fn : "—";
                        _allRows.Add(new DiscountRowViewModel(
                            d.Id, d.SchoolId, d.AcademicYearId, d.ClassId, d.StudentId, d.SchoolFeeId,
                            d.DiscountAmount,
                            studentById.GetValueOrDefault(d.StudentId, "—"),
                            classById.GetValueOrDefault(d.ClassId, "—"),
                            feeName,
                            _discountRepo, _schoolContext, _localization,
                            onAfterSave: () =>
                            {
                                DiscountsChanged?.Invoke(this, EventArgs.Empty);
                                _ = ReloadListAsync();
                            }));
                    }
                    ApplySearch();
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds FilteredRows from _allRows on every call, so it has to run on the UI thread;
        /// the two reload methods call it inside the dispatcher. A trimmed query matches any row
        /// whose student, fee or class name contains it, ignoring case; "ath" matches a fee named
        /// "Mathematics".
        /// </summary>
        private void ApplySearch()
        {
            FilteredRows.Clear();
            var q = _searchText.Trim();
            var source = string.IsNullOrWhiteSpace(q)
                ? _allRows
                : _allRows.Where(r => r.StudentName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                   || r.FeeName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                   || r.ClassName.Contains(q, StringComparison.OrdinalIgnoreCase));

            foreach (var item in source)
                FilteredRows.Add(item);
            // True both when there are no discounts and when nothing matches the search.
            RightIsEmpty = FilteredRows.Count == 0;
        }

        private void RaiseCanSave()
        {
            OnPropertyChanged(nameof(CanSave));
            // CommandManager.InvalidateRequerySuggested asks WPF to query command states again, so
            // the Save button follows CanSave.
            CommandManager.InvalidateRequerySuggested();
        }

        public record StudentPickerItem(long Id, string FullName);
        public record SchoolFeePickerItem(long Id, string FeeName, long FeeAmount);
    }
}
