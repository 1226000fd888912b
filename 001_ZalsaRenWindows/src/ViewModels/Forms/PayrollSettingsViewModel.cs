/*
 * Keeps the current school's salary grades and pay items in two lists, and keeps at most one
 * detached edit copy of each kind. The constructor starts a load. New and Edit commands put a copy
 * in EditingGrade or EditingComponent. Save checks that code and name are filled, inserts or
 * updates through the repository, clears the copy and reloads both lists. Delete switches a stored
 * row's active state through DeleteAsync or RestoreAsync, passing the current user as actor.
 * IsBusy stays true while any of this runs and disables the async commands. Amounts are held as
 * typed text and parsed only when read.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZalsaRen.Library.Models.Payroll;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    // Back-office: the two tables that decide what every salary component and
    // allowance is. No payroll history moves here — that is all in the
    // inserted payslip lines, so editing these never rewrites the past.
    public class PayrollSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Every repository call in this class passes _schoolContext.CurrentSchoolId, read again at
        /// the time of each call.
        /// </summary>
        private readonly IPayrollGradeRepository _gradeRepo;
        private readonly IPayComponentRepository _componentRepo;
        private readonly ISchoolContext          _schoolContext;
        /// <summary>
        /// Optional. When it is absent, Actor carries a null user id.
        /// </summary>
        private readonly IUserSessionService?    _session;

        /// <summary>
        /// True while a load, save or state change is running. The Save and Delete commands stay
        /// disabled while it is set.
        /// </summary>
        private bool    _isBusy;
        private string? _statusMessage;

        public PayrollSettingsViewModel(
            IPayrollGradeRepository  gradeRepo,
            IPayComponentRepository  componentRepo,
            ISchoolContext           schoolContext,
            IUserSessionService?     session = null)
        {
            // The three required dependencies are checked here, so the rest of the class uses them
            // without null checks.
            _gradeRepo     = gradeRepo     ?? throw new ArgumentNullException(nameof(gradeRepo));
            _componentRepo = componentRepo ?? throw new ArgumentNullException(nameof(componentRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _session       = session;

            Grades     = new ObservableCollection<GradeEditVm>();
            Components = new ObservableCollection<ComponentEditVm>();

            // These fixed strings feed the pickers and are copied verbatim into the model.
            // FormattedDefault compares CalculationMethod exactly against "Fixed".
            ComponentTypes     = new[] { "Earning", "Deduction" };
            CalculationMethods = new[] { "Fixed", "PercentOfBase", "PercentOfGross" };

            // Edit commands take the clicked row as parameter. A parameter that is not the
            // matching edit type becomes null and is ignored.
            NewGradeCommand    = new RelayCommand(_ => NewGrade());
            SaveGradeCommand   = new AsyncRelayCommand(_ => SaveGradeAsync(),
                                    _ => EditingGrade != null && !IsBusy);
            CancelGradeCommand = new RelayCommand(_ => CancelGrade(), _ => EditingGrade != null);
            // Delete uses the row parameter and falls back to the open edit copy when none is
            // given.
            DeleteGradeCommand = new AsyncRelayCommand(p => DeleteGradeAsync(p as GradeEditVm),
                                    _ => !IsBusy);
            EditGradeCommand   = new RelayCommand(p => BeginEditGrade(p as GradeEditVm));

            NewComponentCommand    = new RelayCommand(_ => NewComponent());
            SaveComponentCommand   = new AsyncRelayCommand(_ => SaveComponentAsync(),
                                        _ => EditingComponent != null && !IsBusy);
            CancelComponentCommand = new RelayCommand(_ => CancelComponent(), _ => EditingComponent != null);
            DeleteComponentCommand = new AsyncRelayCommand(p => DeleteComponentAsync(p as ComponentEditVm),
                                        _ => !IsBusy);
            EditComponentCommand   = new RelayCommand(p => BeginEditComponent(p as ComponentEditVm));
            // If no IHelpService is registered, the null-conditional call makes the command do
            // nothing.
            OpenHelpCommand = new RelayCommand(_ =>
                (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("forms.payroll-settings"));

            // The constructor does not wait for the load. The lists fill when it completes, and
            // IsBusy is true until then.
            _ = InitialLoadAsync();
        }

        private async Task InitialLoadAsync()
        {
            try { await LoadAsync(); }
            catch (Exception ex) { StatusMessage = $"Load failed: {ex.Message}"; }
        }

        public ObservableCollection<GradeEditVm>     Grades     { get; }
        public ObservableCollection<ComponentEditVm> Components { get; }

        public string[] ComponentTypes     { get; }
        public string[] CalculationMethods { get; }

        public bool IsBusy
        {
            get => _isBusy;
            // Requery forces WPF to re-run CanExecute on the commands that test IsBusy, so buttons
            // enable and disable at once rather than on the next user input.
            private set { SetField(ref _isBusy, value); CommandManager.InvalidateRequerySuggested(); }
        }

        public string? StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        // ── Grade editing ──────────────────────────────────────────────────
        private GradeEditVm? _editingGrade;
        public GradeEditVm? EditingGrade
        {
            get => _editingGrade;
            // IsEditingGrade is computed from this property and has no setter of its own, so its
            // change is raised here.
            private set { SetField(ref _editingGrade, value); OnPropertyChanged(nameof(IsEditingGrade)); }
        }
        public bool IsEditingGrade => EditingGrade != null;

        // ── Component editing ──────────────────────────────────────────────
        private ComponentEditVm? _editingComponent;
        public ComponentEditVm? EditingComponent
        {
            get => _editingComponent;
            // Raises IsEditingComponent for the same reason as IsEditingGrade.
            private set { SetField(ref _editingComponent, value); OnPropertyChanged(nameof(IsEditingComponent)); }
        }
        public bool IsEditingComponent => EditingComponent != null;

        public ICommand OpenHelpCommand { get; }

        // ── Commands ───────────────────────────────────────────────────────
        public ICommand NewGradeCommand    { get; }
        public ICommand SaveGradeCommand   { get; }
        public ICommand CancelGradeCommand { get; }
        public ICommand DeleteGradeCommand { get; }
        public ICommand EditGradeCommand   { get; }

        public ICommand NewComponentCommand    { get; }
        public ICommand SaveComponentCommand   { get; }
        public ICommand CancelComponentCommand { get; }
        public ICommand DeleteComponentCommand { get; }
        public ICommand EditComponentCommand   { get; }

        // ── Load ───────────────────────────────────────────────────────────
        private async Task LoadAsync()
        {
            // Busy is set before yielding, so the first paint already shows the busy state.
            IsBusy = true;
            await UiPause.LetTheWindowPaintAsync();
            try
            {
                var schoolId   = _schoolContext.CurrentSchoolId;
                // Both reads finish before either list is touched. If one throws, both lists keep
                // their old rows, and finally still clears IsBusy.
                var grades     = await _gradeRepo.GetBySchoolAsync(schoolId);
                var components = await _componentRepo.GetBySchoolAsync(schoolId);

                // Rows are rebuilt as new objects on every load, so any reference to an older row
                // object is detached from the list.
                Grades.Clear();
                foreach (var g in grades)     Grades.Add(new GradeEditVm(g));
                Components.Clear();
                foreach (var c in components) Components.Add(new ComponentEditVm(c));
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ── Grade editing ──────────────────────────────────────────────────
        private void NewGrade()
            => EditingGrade = new GradeEditVm(new PayrollGrade { SchoolId = _schoolContext.CurrentSchoolId })
            { IsNew = true };

        private void BeginEditGrade(GradeEditVm? vm)
        {
            if (vm == null) return;
            // Editing works on a copy built through ToModel, so the list row is untouched until a
            // save reloads. Cancel just drops the copy. Because the copy is rebuilt from parsed
            // values, base salary text that does not parse comes back as empty.
            EditingGrade = new GradeEditVm(vm.ToModel()) { IsNew = false };
        }

        private void CancelGrade() => EditingGrade = null;

        private async Task SaveGradeAsync()
        {
            if (EditingGrade == null) return;
            // Only code and name are checked. A salary that does not parse is saved as 0.
            if (string.IsNullOrWhiteSpace(EditingGrade.GradeCode)
                || string.IsNullOrWhiteSpace(EditingGrade.GradeName))
            {
                StatusMessage = "Grade Code and Name are required.";
                return;
            }

            IsBusy = true;
            try
            {
                var model = EditingGrade.ToModel();
                // IsNew is true only for copies made by NewGrade, so it alone selects insert or
                // update.
                if (EditingGrade.IsNew)
                    await _gradeRepo.InsertAsync(_schoolContext.CurrentSchoolId, model);
                else
                    await _gradeRepo.UpdateAsync(_schoolContext.CurrentSchoolId, model);

                EditingGrade  = null;
                StatusMessage = "Saved.";
                // LoadAsync clears IsBusy in its own finally, and the finally here clears it
                // again. The refreshed list then shows what the repository returns.
                await LoadAsync();
            }
            catch (Exception ex) { StatusMessage = $"Save failed: {ex.Message}"; }
            finally              { IsBusy = false; }
        }

        private async Task DeleteGradeAsync(GradeEditVm? vm)
        {
            var target = vm ?? EditingGrade;
            if (target == null) return;
            // A copy that was never stored has nothing to change in the repository, so deleting it
            // only closes the editor.
            if (target.IsNew) { EditingGrade = null; return; }

            IsBusy = true;
            try
            {
                // The command works as a toggle. An inactive row goes to RestoreAsync, an active
                // one to DeleteAsync. Their boolean result picks the message, with false shown as
                // "Nothing changed."
                var reactivate = !target.IsActive;
                var changed = reactivate
                    ? await _gradeRepo.RestoreAsync(_schoolContext.CurrentSchoolId, target.Id, Actor)
                    : await _gradeRepo.DeleteAsync(_schoolContext.CurrentSchoolId, target.Id, Actor);
                EditingGrade  = null;
                StatusMessage = changed
                    ? (reactivate ? "Grade reactivated." : "Grade deactivated. Staff already on it keep the same salary.")
                    : "Nothing changed.";
                await LoadAsync();
            }
            catch (Exception ex) { StatusMessage = $"Could not change it: {ex.Message}"; }
            finally              { IsBusy = false; }
        }

        // ── Component editing ──────────────────────────────────────────────
        private void NewComponent()
            => EditingComponent = new ComponentEditVm(new PayComponent { SchoolId = _schoolContext.CurrentSchoolId })
            { IsNew = true };

        private void BeginEditComponent(ComponentEditVm? vm)
        {
            if (vm == null) return;
            // Same copy-on-edit approach as grades. DefaultValueTx round-trips through
            // ParsedDefaultValue, so unparseable text reopens as empty.
            EditingComponent = new ComponentEditVm(vm.ToModel()) { IsNew = false };
        }

        private void CancelComponent() => EditingComponent = null;

        private async Task SaveComponentAsync()
        {
            if (EditingComponent == null) return;
            // Type, method and default value are not checked. A default that does not parse is
            // saved as 0.
            if (string.IsNullOrWhiteSpace(EditingComponent.ComponentCode)
                || string.IsNullOrWhiteSpace(EditingComponent.ComponentName))
            {
                StatusMessage = "Component Code and Name are required.";
                return;
            }

            IsBusy = true;
            try
            {
                var model = EditingComponent.ToModel();
                if (EditingComponent.IsNew)
                    await _componentRepo.InsertAsync(_schoolContext.CurrentSchoolId, model);
                else
                    await _componentRepo.UpdateAsync(_schoolContext.CurrentSchoolId, model);

                EditingComponent = null;
                StatusMessage    = "Saved.";
                await LoadAsync();
            }
            catch (Exception ex) { StatusMessage = $"Save failed: {ex.Message}"; }
            finally              { IsBusy = false; }
        }

        private async Task DeleteComponentAsync(ComponentEditVm? vm)
        {
            var target = vm ?? EditingComponent;
            if (target == null) return;
            // An unsaved new item is just discarded, as with grades.
            if (target.IsNew) { EditingComponent = null; return; }

            IsBusy = true;
            try
            {
                // Same toggle as for grades: inactive goes to RestoreAsync, active goes to
                // DeleteAsync.
                var reactivate = !target.IsActive;
                var changed = reactivate
                    ? await _componentRepo.RestoreAsync(_schoolContext.CurrentSchoolId, target.Id, Actor)
                    : await _componentRepo.DeleteAsync(_schoolContext.CurrentSchoolId, target.Id, Actor);
                EditingComponent = null;
                StatusMessage    = changed
                    ? (reactivate ? "Item reactivated." : "Item deactivated. Payslips already produced keep it.")
                    : "Nothing changed.";
                await LoadAsync();
            }
            catch (Exception ex) { StatusMessage = $"Could not change it: {ex.Message}"; }
            finally              { IsBusy = false; }
        }

        /// <summary>
        /// Built again on each use. The user id is null when there is no session or no signed-in
        /// user.
        /// </summary>
        private PayrollActor Actor => PayrollActor.Desktop(_session?.CurrentUser?.Id);

        // ── Edit VM for one grade ──────────────────────────────────────────
        public class GradeEditVm : ViewModelBase
        {
            /// <summary>
            /// Copies the model's values into editable fields. The class is used both for list rows
            /// and for the edit copy.
            /// </summary>
            public GradeEditVm(PayrollGrade g)
            {
                Id           = g.Id;
                SchoolId     = g.SchoolId;
                GradeCode    = g.GradeCode;
                GradeName    = g.GradeName;
                // A zero salary shows as a blank box rather than "0". The plain ToString has no
                // group separators, so the text parses back unchanged.
                BaseSalaryTx = g.BaseSalary == 0 ? string.Empty : g.BaseSalary.ToString();
                IsActive     = g.IsActive;
            }

            public long Id { get; }
            public long SchoolId { get; }
            /// <summary>
            /// Set to true only by NewGrade. Rows made by LoadAsync and copies made by
            /// BeginEditGrade are false.
            /// </summary>
            public bool IsNew { get; init; }
            // Whether this grade can be given to staff.
            public bool IsActive { get; set; }

            private string _gradeCode    = string.Empty;
            private string _gradeName    = string.Empty;
            private string _baseSalaryTx = string.Empty;

            public string GradeCode    { get => _gradeCode;    set => SetField(ref _gradeCode, value); }
            public string GradeName    { get => _gradeName;    set => SetField(ref _gradeName, value); }
            public string BaseSalaryTx { get => _baseSalaryTx; set => SetField(ref _baseSalaryTx, value); }

            public long ParsedBaseSalary
            {
                get
                {
                    // Commas and spaces are stripped before parsing, so "150,000" or "150 000"
                    // gives 150000. Text such as "150.000" or "abc" fails the integer parse and
                    // yields 0, and "-5" parses as -5.
                    var txt = BaseSalaryTx.Replace(",", "").Replace(" ", "");
                    return long.TryParse(txt, out var n) ? n : 0;
                }
            }

            /// <summary>
            /// Zero or unparseable input shows a dash. 150000 shows as "150,000 XAF", with the
            /// group separator taken from the current culture.
            /// </summary>
            public string FormattedBase => ParsedBaseSalary == 0
                ? "—"
                : $"{ParsedBaseSalary:N0} XAF";

            /// <summary>
            /// Code and name are trimmed here, so a save stores " G1 " as "G1". The salary stored
            /// is the parsed value, not the typed text.
            /// </summary>
            public PayrollGrade ToModel() => new()
            {
                Id         = Id,
                SchoolId   = SchoolId,
                GradeCode  = GradeCode.Trim(),
                GradeName  = GradeName.Trim(),
                BaseSalary = ParsedBaseSalary,
                IsActive   = IsActive,
            };
        }

        // ── Edit VM for one component ──────────────────────────────────────
        public class ComponentEditVm : ViewModelBase
        {
            public ComponentEditVm(PayComponent c)
            {
                Id                = c.Id;
                SchoolId          = c.SchoolId;
                ComponentCode     = c.ComponentCode;
                ComponentName     = c.ComponentName;
                ComponentType     = c.ComponentType;
                CalculationMethod = c.CalculationMethod;
                // A percentage uses the current culture, so 7.5 may render as "7,5", which
                // ParsedDefaultValue reads back as 7.5. A fixed amount uses the invariant culture,
                // since there a comma is read as a thousands separator.
                DefaultValueTx    = c.DefaultValue == 0 ? string.Empty : c.DefaultValue.ToString("G", c.CalculationMethod == "Fixed" ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture);
                IsTaxable         = c.IsTaxable;
                SortOrder         = c.SortOrder;
                IsActive          = c.IsActive;
            }

            public long Id { get; }
            public long SchoolId { get; }
            public bool IsNew { get; init; }
            // Whether this component still turns up on new payslips.
            public bool IsActive { get; set; }

            private string _componentCode     = string.Empty;
            private string _componentName     = string.Empty;
            /// <summary>
            /// These defaults are overwritten at once by the constructor with the model's values.
            /// </summary>
            private string _componentType     = "Earning";
            private string _calculationMethod = "Fixed";
            private string _defaultValueTx    = string.Empty;

            public string ComponentCode     { get => _componentCode;     set => SetField(ref _componentCode, value); }
            public string ComponentName     { get => _componentName;     set => SetField(ref _componentName, value); }
            public string ComponentType     { get => _componentType;     set => SetField(ref _componentType, value); }
            public string CalculationMethod { get => _calculationMethod; set => SetField(ref _calculationMethod, value); }
            public string DefaultValueTx    { get => _defaultValueTx;    set => SetField(ref _defaultValueTx, value); }

            /// <summary>
            /// Plain auto-properties that raise no change notification, unlike the text fields
            /// above.
            /// </summary>
            public bool IsTaxable { get; set; }
            public int  SortOrder { get; set; }

            public double ParsedDefaultValue
            {
                get
                {
                    // For a fixed amount a comma groups thousands and is dropped, so "25,000" gives
                    // 25000; for a percentage it becomes a dot, so "7,5" gives 7.5. The parse uses
                    // the invariant culture; NumberStyles.Any also accepts signs and currency
                    // symbols.
                    var txt = DefaultValueTx.Replace(",", CalculationMethod == "Fixed" ? "" : ".");
                    return double.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;
                }
            }

            /// <summary>
            /// Fixed amounts are rounded to whole units, so 25000.4 shows "25,000". Any other
            /// method shows a percentage, so 7.5 shows "7.5%", using the current culture's
            /// separators.
            /// </summary>
            public string FormattedDefault => CalculationMethod == "Fixed"
                ? $"{ParsedDefaultValue:N0}"
                : $"{ParsedDefaultValue:G}%";

            /// <summary>
            /// Only code and name are trimmed. Type and method strings pass through exactly as
            /// selected, and the default value is the parsed number, 0 when the text did not parse.
            /// </summary>
            public PayComponent ToModel() => new()
            {
                Id                = Id,
                SchoolId          = SchoolId,
                ComponentCode     = ComponentCode.Trim(),
                ComponentName     = ComponentName.Trim(),
                ComponentType     = ComponentType,
                CalculationMethod = CalculationMethod,
                DefaultValue      = ParsedDefaultValue,
                IsTaxable         = IsTaxable,
                SortOrder         = SortOrder,
                IsActive          = IsActive,
            };
        }
    }
}
