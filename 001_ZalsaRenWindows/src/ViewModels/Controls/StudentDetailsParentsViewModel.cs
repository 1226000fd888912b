/*
 * Backs the parent-linking panel for one student. LoadAsync fetches the school's users and the
 * student's existing parent links at the same time. The users fill a searchable left list, and the
 * links become right-hand rows, each with its own remove command. Assigning checks the selection,
 * the cap of three and any existing link, inserts an approved link, then reloads only the right
 * panel. AssignedCount feeds the cap flag, the label and whether assigning is allowed. LoadAsync
 * must be awaited after construction, and it does nothing until the school context is initialized.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.Views.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalsaRen.Windows.ViewModels.Controls
{
    public class StudentDetailsParentsViewModel : ViewModelBase
    {
        /// <summary>
        /// Cap on linked parents. With three rows assigned, IsAtMaxParents turns true, CanAssign
        /// turns false and AssignSelectedAsync refuses. The default count label also has the 3
        /// written into it.
        /// </summary>
        private const int MaxParents = 3;

        private readonly IParentRepository _parentRepo;
        private readonly IUserRepository _userRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly ILocalizationService _localization;
        private readonly Dispatcher _dispatcher;

        // ─── Per-student identity ──────────────────────────────────────────────
        public long StudentId { get; }
        public string StudentName { get; }

        // ─── Constructor ────────────────────────────────────────────────────────
        public StudentDetailsParentsViewModel(
            long studentId,
            string studentName,
            IParentRepository parentRepo,
            IUserRepository userRepo,
            ISchoolContext schoolContext,
            ILocalizationService localization)
        {
            StudentId = studentId;
            StudentName = studentName;
            _parentRepo = parentRepo ?? throw new ArgumentNullException(nameof(parentRepo));
            _userRepo = userRepo ?? throw new ArgumentNullException(nameof(userRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            // Captured from the constructing thread, so collection updates after awaits are
            // marshalled back to it; the view-model must be created on the UI thread.
            _dispatcher = Dispatcher.CurrentDispatcher;

            FilteredUsers = new ObservableCollection<UserRowViewModel>();
            AssignedParents = new ObservableCollection<ParentRowViewModel>();

            // Fixed choices for the parent-type combo. The selection starts at Guardian and is put
            // back to Guardian after every successful assignment.
            ParentTypes = new List<string> { "Father", "Mother", "Guardian" };
            SelectedParentType = "Guardian";

            // Executable only while a user is selected, fewer than three parents are linked and
            // nothing is busy. RaiseCanAssignChanged re-queries it when the selection or the count
            // changes.
            AssignSelectedCommand = new AsyncRelayCommand(
                _ => AssignSelectedAsync(),
                _ => CanAssign && !IsBusy);

            AddNewParentCommand = new RelayCommand(_ =>
            {
                // Accounts are created in the staff-account window, which is modal. After it
                // closes LoadAsync reruns, so a new account can be linked at once.
                var services = App.Services;
                var roleRepo = services.GetRequiredService<IRoleRepository>();
                var session = services.GetRequiredService<IUserSessionService>();
                var vm = new ManageUsersViewModel(
                    _userRepo, roleRepo, services.GetRequiredService<IRoleApplicationRepository>(),
                    _schoolContext, session, _localization,
                    services.GetRequiredService<IReportOverlayService>(),
                    services.GetRequiredService<ISynchronizationService>(),
                    new UserPermissionsViewModel(_userRepo, roleRepo, _schoolContext,
                        services.GetRequiredService<ISyncTracker>(), session, _localization));
                new ManageUsersWindow(vm, services.GetService<IReportOverlayService>()) { Owner = Application.Current?.MainWindow }.ShowDialog();
                _ = LoadAsync();
            });

            StatusMessage = _localization.Translate("SDP_Status_Ready", "Ready.");
        }

        // ─── Parent-type combo ─────────────────────────────────────────────────
        public IReadOnlyList<string> ParentTypes { get; }

        private string _selectedParentType = "Guardian";
        public string SelectedParentType
        {
            get => _selectedParentType;
            set => SetField(ref _selectedParentType, value);
        }

        // ─── State ─────────────────────────────────────────────────────────────
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetField(ref _isBusy, value);
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get => _errorMessage;
            // HasError is computed from the backing field, so its change is raised here next to
            // ErrorMessage. A null or empty message clears it.
            private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
        }
        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        // ─── Left panel ────────────────────────────────────────────────────────
        public ObservableCollection<UserRowViewModel> FilteredUsers { get; }
        /// <summary>
        /// Complete user list for the school. FilteredUsers is refilled from these same instances
        /// on every search, so a row keeps its IsSelected flag across filters.
        /// </summary>
        private readonly List<UserRowViewModel> _allUsers = new();

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Equal text is ignored to avoid a needless rebuild; any real change re-filters at
                // once.
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ApplySearchFilter();
            }
        }

        private bool _leftIsEmpty;
        public bool LeftIsEmpty { get => _leftIsEmpty; private set => SetField(ref _leftIsEmpty, value); }

        // ─── Right panel ───────────────────────────────────────────────────────
        public ObservableCollection<ParentRowViewModel> AssignedParents { get; }

        private bool _rightIsEmpty;
        public bool RightIsEmpty { get => _rightIsEmpty; private set => SetField(ref _rightIsEmpty, value); }

        private int _assignedCount;
        public int AssignedCount
        {
            get => _assignedCount;
            private set
            {
                // A new count also changes the label, the cap flag and whether assigning is
                // allowed, so all three are raised together.
                SetField(ref _assignedCount, value);
                OnPropertyChanged(nameof(AssignedCountLabel));
                OnPropertyChanged(nameof(IsAtMaxParents));
                RaiseCanAssignChanged();
            }
        }

        public bool IsAtMaxParents => AssignedCount >= MaxParents;
        public string AssignedCountLabel =>
            string.Format(_localization.Translate("SDP_Count", "{0} of 3 parent(s) assigned"), AssignedCount);

        // ─── Selection ─────────────────────────────────────────────────────────
        private UserRowViewModel _selectedUser;
        public UserRowViewModel SelectedUser
        {
            get => _selectedUser;
            set
            {
                // Keeps at most one row marked: the previous row is unmarked before the new one is
                // marked, and setting null only unmarks the old row.
                if (_selectedUser != null) _selectedUser.IsSelected = false;
                _selectedUser = value;
                if (_selectedUser != null) _selectedUser.IsSelected = true;
                OnPropertyChanged(nameof(SelectedUser));
                RaiseCanAssignChanged();
            }
        }

        public bool CanAssign => SelectedUser != null && !IsAtMaxParents;

        // ─── Commands ──────────────────────────────────────────────────────────
        public AsyncRelayCommand AssignSelectedCommand { get; }
        public ICommand AddNewParentCommand { get; }

        // ─── Load ──────────────────────────────────────────────────────────────
        public async Task LoadAsync()
        {
            // Without an initialized school context the method returns before touching busy state,
            // status or either panel.
            if (!_schoolContext.IsInitialized) return;
            IsBusy = true;
            StatusMessage = _localization.Translate("SDP_Status_Loading", "Loading...");
            ClearError();

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;

                // Both queries start before either is awaited, so they run concurrently.
                // Task.WhenAll passes a failure on to the catch, and Result below does not block
                // because both tasks have finished.
                var usersTask = _userRepo.GetUsersForSchoolAsync(schoolId);
                var parentsTask = _parentRepo.GetParentsForStudentAsync(schoolId, StudentId);
                await Task.WhenAll(usersTask, parentsTask);

                var users = usersTask.Result.ToList();
                var parents = parentsTask.Result.ToList();

                // Collection changes run on the captured dispatcher. Reapplying the filter keeps
                // the current search text in effect after a reload.
                await _dispatcher.InvokeAsync(() =>
                {
                    _allUsers.Clear();
                    foreach (var u in users)
                        _allUsers.Add(new UserRowViewModel(u));

                    ApplySearchFilter();
                    RebuildAssignedParents(parents);
                });
            }
            catch (Exception ex)
            {
                // On failure the panels keep their previous contents and the exception message is
                // shown; finally still clears busy and resets the status.
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
                StatusMessage = _localization.Translate("SDP_Status_Ready", "Ready.");
            }
        }

        // ─── Assign ────────────────────────────────────────────────────────────
        private async Task AssignSelectedAsync()
        {
            // Selection and cap are checked again here, even though CanExecute already guards
            // them, so a stray execution still gets a visible message.
            ClearError();
            if (SelectedUser == null)
            {
                ErrorMessage = _localization.Translate("SDP_No_Selection", "Please select a user.");
                return;
            }
            if (IsAtMaxParents)
            {
                ErrorMessage = _localization.Translate("SDP_Max_Warning", "Maximum 3 parents allowed per student.");
                return;
            }

            IsBusy = true;
            StatusMessage = _localization.Translate("SDP_Status_Saving", "Saving...");
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;

                // The duplicate check asks the repository rather than the right panel, so a link
                // made elsewhere is caught too. The early return still passes through finally.
                var exists = await _parentRepo.ParentLinkExistsAsync(schoolId, StudentId, SelectedUser.UserId);
                if (exists)
                {
                    ErrorMessage = _localization.Translate("SDP_Already_Linked", "This user is already a parent of this student.");
                    return;
                }

                var parentType = SelectedParentType;  
                // The link is stored already approved, with the parent type that was chosen in the
                // combo at the moment of the click.
                var parent = new Parent
                {
                    StudentId = StudentId,
                    UserId = SelectedUser.UserId,
                    ParentType = parentType,
                    IsApproved = true
                };
                await _parentRepo.InsertParentAsync(schoolId, parent);

                // Clearing the selection unmarks the row and re-evaluates CanAssign. Only the
                // assigned panel is reloaded; the user list and search stay as they are.
                SelectedUser = null;
                SelectedParentType = "Guardian";              
                await RefreshAssignedPanelAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
                StatusMessage = _localization.Translate("SDP_Status_Ready", "Ready.");
            }
        }

        // ─── Remove ────────────────────────────────────────────────────────────
        private async Task RemoveParentAsync(long parentId)
        {
            // The delete runs at once with no confirmation, and the right panel is then rebuilt
            // from the repository.
            IsBusy = true;
            StatusMessage = _localization.Translate("SDP_Status_Removing", "Removing...");
            ClearError();

            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                await _parentRepo.DeleteParentAsync(schoolId, parentId);
                await RefreshAssignedPanelAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
                StatusMessage = _localization.Translate("SDP_Status_Ready", "Ready.");
            }
        }

        // ─── Private helpers ───────────────────────────────────────────────────
        private async Task RefreshAssignedPanelAsync()
        {
            // Re-reads the student's links for the current school and rebuilds the right panel on
            // the dispatcher.
            var parents = (await _parentRepo.GetParentsForStudentAsync(
                _schoolContext.CurrentSchoolId, StudentId)).ToList();

            await _dispatcher.InvokeAsync(() => RebuildAssignedParents(parents));
        }

        /// <summary>
        /// Replaces every row, giving each its own remove command that captures that row's ParentId
        /// and runs only while not busy. Count and empty flag are then updated. For example, two
        /// links give AssignedCount 2 and RightIsEmpty false, and assigning is allowed once a user
        /// is selected.
        /// </summary>
        private void RebuildAssignedParents(List<StudentParentDto> parents)
        {
            AssignedParents.Clear();
            foreach (var dto in parents)
            {
                var cmd = new AsyncRelayCommand(
                    _ => RemoveParentAsync(dto.ParentId),
                    _ => !IsBusy);
                AssignedParents.Add(new ParentRowViewModel(dto, cmd));
            }
            AssignedCount = AssignedParents.Count;
            RightIsEmpty = AssignedParents.Count == 0;
        }

        private void ApplySearchFilter()
        {
            FilteredUsers.Clear();
            // Trimmed text is matched case-insensitively as a substring of the full name, user
            // name or email, and blank text shows every user. For example, " ann " matches the
            // user name "joanna".
            var q = _searchText.Trim();
            var source = string.IsNullOrWhiteSpace(q)
                ? (IEnumerable<UserRowViewModel>)_allUsers
                : _allUsers.Where(u =>
                      u.FullName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                      u.UserName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                      u.Email.Contains(q, StringComparison.OrdinalIgnoreCase));

            foreach (var u in source)
                FilteredUsers.Add(u);

            // Lets the view show an empty state when no user matches or none were loaded.
            LeftIsEmpty = FilteredUsers.Count == 0;
        }

        /// <summary>
        /// Notifies the bindings and makes the command re-query CanExecute, so the assign button
        /// follows selection and count.
        /// </summary>
        private void RaiseCanAssignChanged()
        {
            OnPropertyChanged(nameof(CanAssign));
            AssignSelectedCommand.RaiseCanExecuteChanged();
        }

        private void ClearError() => ErrorMessage = null;
    }
}
