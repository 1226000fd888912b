/*
 * Backs a class's services panel, which lists the school's service catalogue as checkable rows
 * with typed amounts and shows the class's registrations for the current academic year as rows
 * that can be edited inline. LoadAsync fills both collections from the repositories.
 * RegisterSelectedAsync turns checked catalogue rows into new registrations. Each editable row
 * saves or deletes through its parent view model, so every change ends in RefreshTotal and the
 * running total stays in step with RegisteredServices. Each write is gated on the
 * MANAGE_CLASS_SERVICES permission, and session changes requery the command states.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.ViewModels.Controls
{
    public class ClassDetailsServicesViewModel : ViewModelBase
    {
        /// <summary>
        /// A catalogue row as bound to the list: the service plus the user's pending choice of
        /// selection, amount and compulsory flag. Every setter raises PropertyChanged, which
        /// LoadAsync uses to re-evaluate CanRegisterSelected.
        /// </summary>
        public class SelectableService : INotifyPropertyChanged
        {
            private Service _service = new();
            public Service Service
            {
                get => _service;
                set { _service = value; Notify(nameof(Service));}
            }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; Notify(nameof(IsSelected)); } }
            }

            // keep amount as string for snappy typing; TryParse at action time
            private string _amount = "0";
            public string Amount
            {
                get => _amount;
                // A null assignment stores "0", so Amount is never null when it is later parsed.
                set { if (_amount != value) { _amount = value ?? "0"; Notify(nameof(Amount)); } }
            }

            private bool _isCompulsory;
            public bool IsCompulsory
            {
                get => _isCompulsory;
                set { if (_isCompulsory != value) { _isCompulsory = value; Notify(nameof(IsCompulsory)); } }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        private readonly IServiceRepository _serviceRepo;
        private readonly IServiceRegistrationRepository _serviceRegRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly IIdGenerator _idGenerator;
        private readonly ISyncTracker _syncTracker;
        private readonly IUserSessionService _session;

        public long ClassId { get; }
  

        private bool _isBusy;

        public ObservableCollection<SelectableService> AvailableServices { get; } = new();
        public ObservableCollection<EditableServiceRegistration> RegisteredServices { get; } = new();

        public long TotalServices { get; private set; }

        public event EventHandler? TotalServicesChanged;

        /// <summary>
        /// Recomputes the total from the Model of every row, not from unsaved edit values.
        /// Enumerable.Sum over long is checked, so a sum beyond long.MaxValue throws
        /// OverflowException. TotalServicesChanged is raised after every recompute, including when
        /// the value is unchanged.
        /// </summary>
        private void RefreshTotal()
        {
            // sum amounts of current registrations
            TotalServices = RegisteredServices.Sum(r => r.Model.ServiceAmount);
            TotalServicesChanged?.Invoke(this, EventArgs.Empty);
        }



        public ICommand RegisterSelectedCommand { get; }
        public ICommand ToggleEditCommand { get; }
        public ICommand DeleteEditableCommand { get; }
        public ICommand OpenServiceFormCommand { get; }


        /// <summary>
        /// True only when the user holds the permission and at least one checked row parses to a
        /// positive whole number. For example, one row checked with "250" enables the command, but
        /// "0", "-5" or "12.5" do not.
        /// </summary>
        public bool CanRegisterSelected =>
            _session.HasPermission("MANAGE_CLASS_SERVICES")
            && AvailableServices.Any(s => s.IsSelected && long.TryParse(s.Amount, out var a) && a > 0);


        // Preferred name, explicit about managing services
        public bool CanManageServices => _session?.HasPermission("MANAGE_CLASS_SERVICES") == true;

        public ClassDetailsServicesViewModel(
            IServiceRepository serviceRepo,
            IServiceRegistrationRepository serviceRegRepo,
            ISchoolContext schoolContext,
            IIdGenerator idGenerator,
            ISyncTracker syncTracker,
            long classId,
            IUserSessionService session)
        {
            _serviceRepo = serviceRepo ?? throw new ArgumentNullException(nameof(serviceRepo));
            _serviceRegRepo = serviceRegRepo ?? throw new ArgumentNullException(nameof(serviceRegRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _idGenerator = idGenerator ?? throw new ArgumentNullException(nameof(idGenerator));
            _syncTracker = syncTracker ?? throw new ArgumentNullException(nameof(syncTracker));
            _session = session ?? throw new ArgumentNullException(nameof(session));          
            ClassId = classId;

            // The can-execute predicate is CanRegisterSelected, so the button's state depends on
            // the PropertyChanged and requery calls made from row changes and after registering.
            RegisterSelectedCommand = new AsyncRelayCommand(_ => RegisterSelectedAsync(), _ => CanRegisterSelected);
            ToggleEditCommand = new AsyncRelayCommand(async p => { if (p is EditableServiceRegistration e) await e.ToggleEditAsync(); });
            DeleteEditableCommand = new AsyncRelayCommand(async p => { if (p is EditableServiceRegistration e) await e.DeleteAsync(); });


            // ShowDialog blocks until the form closes, so the reload that follows picks up any
            // service created or changed there.
            OpenServiceFormCommand = new RelayCommand(a =>
            {
                // The account repository comes from the application container, not the
                // constructor, and is passed straight to the form's view model.
                var accRepo = App.Services.GetRequiredService(typeof(IAccountRepository)) as IAccountRepository;
                var vm = new ViewModels.Forms.ServiceFormViewModel(_serviceRepo, _schoolContext, accRepo);
                new ServiceFormWindow(vm) { Owner = Application.Current?.MainWindow }.ShowDialog();
                _ = LoadAsync(); // refresh available services
            });

            // Permission can change with the logged-in user, so the bound flag and every command's
            // can-execute are re-queried.
            _session.SessionChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(CanManageServices));
                CommandManager.InvalidateRequerySuggested();
            };

            // Started without awaiting so that construction returns at once. The collections fill
            // in later on the calling context.
            _ = LoadAsync(); // do not block constructor; VM may be created on UI thread
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set => SetField(ref _isBusy, value);
        }

        /// <summary>
        /// A registered service row. Model is the persisted registration. EditedAmount and
        /// EditedIsCompulsory hold in-progress values, seeded from the model, that are copied back
        /// only when an edit is saved.
        /// </summary>
        public class EditableServiceRegistration : INotifyPropertyChanged
        {
            private readonly ClassDetailsServicesViewModel _parent;
            public ServiceRegistration Model { get; }
            public string ServiceName { get; set;} = string.Empty;
            private bool _isEditing;
            private long _editedAmount;
            private bool _editedIsCompulsory;

            public EditableServiceRegistration(ServiceRegistration model, ClassDetailsServicesViewModel parent)
            {
                Model = model;
                _parent = parent;
                EditedAmount = model.ServiceAmount;
                EditedIsCompulsory = model.IsCompulsory;
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

            public bool IsEditing { get => _isEditing; private set { if (_isEditing != value) { _isEditing = value; Notify(nameof(IsEditing)); } } }
            public long EditedAmount { get => _editedAmount; set { if (_editedAmount != value) { _editedAmount = value; Notify(nameof(EditedAmount)); } } }
            public bool EditedIsCompulsory  { get => _editedIsCompulsory; set { if (_editedIsCompulsory != value) { _editedIsCompulsory = value; Notify(nameof(EditedIsCompulsory)); } } }


            /// <summary>
            /// The first call only enters edit mode. The next call saves. Without the permission
            /// the save returns silently and the row stays in edit mode.
            /// </summary>
            public async Task ToggleEditAsync()
            {
                if (!IsEditing)
                {
                    IsEditing = true; // start editing
                    return;
                }
                // Save
                if (!_parent._session.HasPermission("MANAGE_CLASS_SERVICES")) return;


                // Negative amounts are clamped before saving, so an entry of -50 is stored as 0.
                if (EditedAmount < 0) EditedAmount = 0;
                Model.ServiceAmount = _editedAmount;
                Model.IsCompulsory = EditedIsCompulsory;

                try
                {
                    // Edit mode ends and the total is refreshed only after the repository update
                    // succeeds. On an exception an error box is shown and the row stays in edit
                    // mode.
                    await _parent._serviceRegRepo.UpdateServiceRegistrationAsync(_parent._schoolContext.CurrentSchoolId, Model);
                    IsEditing = false;
                    _parent.RefreshTotal();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to update service: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            public async Task DeleteAsync()
            {
                // Confirmation, permission and removal from the list are all handled by the
                // parent.
                await _parent.DeleteRegisteredAsync(Model);
            }
        }

        /// <summary>
        /// Sets IsBusy and yields so the busy state can paint before the repository calls. The
        /// finally block clears IsBusy even if loading throws.
        /// </summary>
        public async Task LoadAsync()
        {
            IsBusy = true;
            await UiPause.LetTheWindowPaintAsync();
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                // Registrations are read for the current academic year only.
                var yearId = _schoolContext.CurrentAcademicYearId; // this is considered as class year assuming class registrations are created at the beginning of academic year

                // Load service catalog
                var services = await _serviceRepo.GetServicesBySchoolAsync(schoolId);
                AvailableServices.Clear();
                foreach (var svc in services)
                {
                    var sel = new SelectableService { Service = svc };
                    // Any change to a row, such as checking it or typing an amount, re-raises
                    // CanRegisterSelected and forces a command requery so the register button
                    // follows the input.
                    sel.PropertyChanged += (_, __) => { OnPropertyChanged(nameof(CanRegisterSelected)); CommandManager.InvalidateRequerySuggested(); };
                    AvailableServices.Add(sel);
                }

                // Load already-registered services for this class & year
                RegisteredServices.Clear();
                var registered =
                    await _serviceRegRepo.GetByClassAsync(schoolId, ClassId, yearId);
                foreach (var reg in registered)
                {
                    var editable =
                        new EditableServiceRegistration(reg, this);
                    //lets find the registration's service name
                    var m = services.FirstOrDefault( s => s.Id == reg.ServiceId);
                    if( m != null)
                        editable.ServiceName = m.ServiceName;
                    RegisteredServices.Add(editable);
                }
                RefreshTotal();


            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RegisterSelectedAsync()
        {
            // Nothing happens when nothing is checked or the permission is missing.
            if (!_session.HasPermission("MANAGE_CLASS_SERVICES")) return;

            var schoolId = _schoolContext.CurrentSchoolId;
            var yearId = _schoolContext.CurrentAcademicYearId;

            var selected = AvailableServices.Where(s => s.IsSelected).ToList();
            if (!selected.Any()) return;
            // validate: selected items need a positive amount
            if (selected
                .Where(s => !(long.TryParse(s.Amount, out var a) && long.Parse(s.Amount) > 0))
                .Any())
            {
                // The whole batch is refused if any checked row lacks a positive amount. For
                // example, rows with "100" and "" both checked register nothing and show this
                // warning.
                MessageBox.Show("Please enter an amount for the selected services before registering.",
                    "Missing Amount", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            int added = 0;
            var duplicates = new List<string>();

            foreach (var sel in selected)
            {
                // prevent duplicates
                if (RegisteredServices.Any(r => r.Model.ServiceId == sel.Service.Id))
                {
                    sel.IsSelected = false; // uncheck duplicates
                    duplicates.Add(sel.Service.ServiceName);
                    continue;
                }

                // parse amount at the last moment; skip if user typed garbage
                if (!long.TryParse(sel.Amount, out long amt) || amt <= 0) { sel.IsSelected = false; continue; }

                var reg = new ServiceRegistration
                {
                    SchoolId = schoolId,
                    AcademicYearId = yearId,
                    ClassId = ClassId,
                    ServiceId = sel.Service.Id,
                    ServiceAmount = amt,
                    IsCompulsory = sel.IsCompulsory
                };

                // Each insert is awaited before its row is added. An exception stops the loop,
                // leaving the earlier rows of the batch registered.
                await _serviceRegRepo.InsertServiceRegistrationAsync(schoolId, reg);
                RegisteredServices.Add(new EditableServiceRegistration(reg, this) { ServiceName = sel.Service.ServiceName });

                // clear UI selection/textbox so we don't create dupes in the next batch
                sel.IsSelected = false;
                // The row is reset after its insert so that a later click does not register it
                // again.
                sel.Amount = "0";

                added++;
            }
            // The total is recomputed once, after the whole batch.
            if (added > 0) RefreshTotal();

            // re-evaluate command state so the button greys out if nothing valid remains
            OnPropertyChanged(nameof(CanRegisterSelected));
            CommandManager.InvalidateRequerySuggested();
        }


        /// <summary>
        /// Shared delete path used by each row's DeleteAsync. It returns without action when reg is
        /// null, when the permission is missing, or when the user does not answer Yes.
        /// </summary>
        internal async Task DeleteRegisteredAsync(ServiceRegistration reg)
        {
            if (reg == null) return;
            if (!_session.HasPermission("MANAGE_CLASS_SERVICES")) return;

            var confirmation = MessageBox.Show("Are you sure you want to remove this service from the class?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmation != MessageBoxResult.Yes) return;

            try
            {
                await _serviceRegRepo.DeleteServiceRegistrationAsync(_schoolContext.CurrentSchoolId, reg.Id);
                // The row is matched by registration Id, not by reference. If no row matches, the
                // list is left as it is, but the total is still recomputed.
                var editableToRemove = RegisteredServices.FirstOrDefault(r => r.Model.Id == reg.Id);
                if (editableToRemove != null)
                    RegisteredServices.Remove(editableToRemove);

                RefreshTotal();

            }
            catch (Exception ex)
            {
                // On failure the row stays in the list and the total is unchanged.
                MessageBox.Show("Failed to delete service: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }
    }
}
