/*
 * View model for the staff-account screen. LoadAsync fetches users, roles, role assignments and
 * pending role applications for the current school in parallel. From them it rebuilds the caches
 * _allUsers, _rolesByUser, _roleNames and _assignableRoles, then derives the filtered Users list
 * and the Pending queue. Every mutating command sets IsBusy, writes through the repositories,
 * raises UsersChanged and then calls LoadAsync again, so the caches always come from a fresh read.
 * Temporary passwords from create and reset are held in plain text in IssuedCredentials, which the
 * print commands turn into sheets and slips. Whether a command can run depends on session
 * permissions, the current selection and IsBusy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Infrastructure;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Reporting.Hosting;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// All state lives in this instance and is read and written from command handlers. Collections are
/// cleared and refilled in place, so bindings to Users, Pending and the role lists keep working
/// across reloads.
/// </summary>
public class ManageUsersViewModel : ViewModelBase
{
    /// <summary>
    /// Holds every account for the school from the last load. Users is the filtered view rebuilt
    /// from this list by ApplyUserFilter, and filtering never refetches.
    /// </summary>
    private readonly List<ManagedUserRowVm> _allUsers = new();
    /// <summary>
    /// Holds the active roles, minus the non-applicable ones and the baseline role, sorted by name.
    /// ApprovalRoles and NewUserRoles are built from it, and it stays empty until the first load
    /// finishes.
    /// </summary>
    private IReadOnlyList<Role> _assignableRoles = new List<Role>();
    /// <summary>
    /// Compared by exact string against role names to find the baseline role's id. The lookup
    /// happens both in BuildPendingQueue and in RemoveNewUserRoleAsync.
    /// </summary>
    private const string NewUserRoleName = "New User";
    private readonly IUserRepository _userRepo;
    private readonly IRoleRepository _roleRepo;
    private readonly IRoleApplicationRepository _applicationRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;
    private readonly ILocalizationService _localization;
    private readonly IReportOverlayService _reportOverlay;
    private readonly ISynchronizationService _sync;
    private readonly Dispatcher _dispatcher;

    public ManageUsersViewModel(
        IUserRepository userRepo, IRoleRepository roleRepo,
        IRoleApplicationRepository applicationRepo,
        ISchoolContext schoolContext, IUserSessionService session, ILocalizationService localization,
        IReportOverlayService reportOverlay, ISynchronizationService sync, UserPermissionsViewModel permissions)
    {
        Permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        _userRepo = userRepo    ?? throw new ArgumentNullException(nameof(userRepo));
        _roleRepo = roleRepo    ?? throw new ArgumentNullException(nameof(roleRepo));
        _applicationRepo = applicationRepo ?? throw new ArgumentNullException(nameof(applicationRepo));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session      ?? throw new ArgumentNullException(nameof(session));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _reportOverlay = reportOverlay ?? throw new ArgumentNullException(nameof(reportOverlay));
        _sync           = sync ?? throw new ArgumentNullException(nameof(sync));
        _dispatcher = Dispatcher.CurrentDispatcher;

        // Refresh has no CanExecute, so it can also be started while another operation is running.
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync());
        // Approve and Reject share CanDecide, so both need a selected pending row, role-assignment
        // rights and no operation in progress.
        ApproveCommand = new AsyncRelayCommand(_ => ApproveSelectedAsync(), _ => CanDecide);
        RejectCommand = new AsyncRelayCommand(_ => RejectSelectedAsync(), _ => CanDecide);
        ResetPasswordCommand = new AsyncRelayCommand(p => ResetPasswordAsync(p as ManagedUserRowVm),
            p => CanManage && p is ManagedUserRowVm);
        // The own account is excluded here with IsSelf. ToggleBlockAsync checks the same condition
        // again, for callers that skip CanExecute.
        ToggleBlockCommand   = new AsyncRelayCommand(p => ToggleBlockAsync(p as ManagedUserRowVm),
            p => CanManage && p is ManagedUserRowVm { IsSelf: false });
        SaveUserCommand = new AsyncRelayCommand(_ => SaveSelectedUserAsync(), _ => CanManage && SelectedUser != null);
        CreateUserCommand = new AsyncRelayCommand(_ => CreateUserAsync(), _ => CanManage);
        BeginCreateUserCommand = new RelayCommand(_ => BeginCreateUser(), _ => CanManage);
        CancelCreateUserCommand = new RelayCommand(_ => IsCreatingUser = false);
        // The print commands need at least one issued credential and no operation in progress.
        // Because IsBusy forces a requery whenever it changes, the buttons update without further
        // code.
        PrintCredentialsCommand = new AsyncRelayCommand(_ => PrintCredentialsAsync(),
            _ => IssuedCredentials.Count > 0 && !IsBusy);
        PrintSlipsCommand = new AsyncRelayCommand(_ => PrintSlipsAsync(),
            _ => IssuedCredentials.Count > 0 && !IsBusy);
        PrintSlipCommand = new AsyncRelayCommand(p => PrintSlipAsync(p as IssuedCredentialVm),
            p => p is IssuedCredentialVm && !IsBusy);
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));

        // Loading starts without being awaited, so the constructor returns at once and the lists
        // fill in later. LoadAsync reports its own errors through ErrorMessage.
        LoadAsync();
        Permissions.LoadAsync();
    }

    public UserPermissionsViewModel Permissions { get; }

    /// <summary>
    /// Read from the session on every call, so a permission change takes effect at the next
    /// requery.
    /// </summary>
    public bool CanManage =>
        _session.HasPermission("MANAGE_USERS");

    /// <summary>
    /// Either permission allows approving or declining. Resets, blocking, editing and creating need
    /// MANAGE_USERS only.
    /// </summary>
    public bool CanAssignRoles =>
        _session.HasPermission("MANAGE_USERS") ||
        _session.HasPermission("MANAGE_ROLES_PERMISSIONS");

    public bool IsReadOnly => !CanManage && !CanAssignRoles;

    /// <summary>
    /// Gates Approve and Reject. It needs rights, a selected pending row and no operation in
    /// progress.
    /// </summary>
    private bool CanDecide => CanAssignRoles && SelectedPending != null && !IsBusy;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // The requery runs only when the value actually changes. It makes WPF re-evaluate every
        // CanExecute that reads IsBusy.
        private set { if (SetFieldChanged(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string? _statusMessage;
    public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is computed from the field, so it has to be raised by hand every time
        // ErrorMessage is set.
        private set { SetField(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// These counts are not raised when the collections change. LoadAsync raises PendingCount and
    /// HasPending in its finally block, and RecordIssuedCredential raises IssuedCount and
    /// HasIssued.
    /// </summary>
    public int PendingCount => Pending.Count;
    public int IssuedCount => IssuedCredentials.Count;
    public bool HasPending => Pending.Count > 0;
    public bool HasIssued => IssuedCredentials.Count > 0;

    private PendingApprovalRowVm? _selectedPending;
    public PendingApprovalRowVm? SelectedPending
    {
        get => _selectedPending;
        set
        {
            // A new selection rebuilds the role checkboxes for that request and clears them when
            // the selection is null.
            if (SetFieldChanged(ref _selectedPending, value))
            {
                OnPropertyChanged(nameof(HasSelectedPending));
                BuildApprovalRoles(value);
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    public bool HasSelectedPending => _selectedPending != null;

    public ObservableCollection<PendingApprovalRowVm> Pending { get; } = new();
    public ObservableCollection<RoleChoiceVm> ApprovalRoles { get; } = new();

    /// <summary>
    /// Creates one checkbox per assignable role and pre-checks the role that a role request asked
    /// for. The admin can then change the set before approving.
    /// </summary>
    private void BuildApprovalRoles(PendingApprovalRowVm? row)
    {
        ApprovalRoles.Clear();
        if (row == null) return;

        foreach (var role in _assignableRoles)
            ApprovalRoles.Add(new RoleChoiceVm(role, role.Id == row.RequestedRoleId));
    }

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set { if (SetFieldChanged(ref _searchText, value)) ApplyUserFilter(); }
    }

    /// <summary>
    /// ApplyUserFilter matches these strings literally. If one is renamed without changing the
    /// switch, it falls through to the default case and shows everyone.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } =
        ["All", "Active", "Blocked", "Never signed in", "Temporary password", "Staff"];

    private string? _selectedStatusFilter;
    public string? SelectedStatusFilter
    {
        get => _selectedStatusFilter;
        set { if (SetFieldChanged(ref _selectedStatusFilter, value)) ApplyUserFilter(); }
    }

    public ObservableCollection<ManagedUserRowVm>    Users        { get; } = new();

    public ObservableCollection<RoleChoiceVm>        NewUserRoles { get; } = new();
    public ObservableCollection<IssuedCredentialVm>  IssuedCredentials { get; } = new();

    /// <summary>
    /// _rolesByUser maps a user id to the role ids that user holds at this school. _roleNames maps
    /// an active role id to its name, so ids of inactive roles have no entry.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> _rolesByUser = new();
    private readonly Dictionary<long, string>        _roleNames   = new();

    private ManagedUserRowVm? _selectedUser;
    public ManagedUserRowVm? SelectedUser
    {
        get => _selectedUser;
        set
        {
            if (SetFieldChanged(ref _selectedUser, value))
            {
                OnPropertyChanged(nameof(HasSelectedUser));
                // Copies the row into the editor fields. The row itself stays unchanged until a
                // save and a reload replace it.
                LoadEditorFrom(value);
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    public bool HasSelectedUser => _selectedUser != null;

    private string _editFirstName = string.Empty;
    public string EditFirstName { get => _editFirstName; set => SetField(ref _editFirstName, value); }

    private string? _editLastName;
    public string? EditLastName { get => _editLastName; set => SetField(ref _editLastName, value); }

    private string? _editEmail;
    public string? EditEmail { get => _editEmail; set => SetField(ref _editEmail, value); }

    private string? _editTelephone;
    public string? EditTelephone { get => _editTelephone; set => SetField(ref _editTelephone, value); }

    /// <summary>
    /// A null row clears the editor, and the first name becomes an empty string rather than null.
    /// </summary>
    private void LoadEditorFrom(ManagedUserRowVm? row)
    {
        EditFirstName = row?.FirstName ?? string.Empty;
        EditLastName = row?.LastName;
        EditEmail = row?.Email;
        EditTelephone = row?.Telephone;
    }

    /// <summary>
    /// Applies the status filter first, then the text search. It rebuilds Users completely from
    /// _allUsers each time.
    /// </summary>
    private void ApplyUserFilter()
    {
        var matching = _allUsers.AsEnumerable();
        // A null selection and "All" both reach the default case, which keeps every row.
        matching = _selectedStatusFilter switch
        {
            "Active" => matching.Where(u => u.IsActive),
            "Blocked" => matching.Where(u => u.IsBlocked),
            "Never signed in" => matching.Where(u => u.HasNeverSignedIn),
            "Temporary password" => matching.Where(u => u.MustChangePassword),
            "Staff" => matching.Where(u => u.IsEmployee),
            _ => matching,
        };
        // The search is a case-insensitive substring match on full name, user name or email. For
        // example, "smi" matches "Jane Smith", and rows without an email can only match on name.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // The query is trimmed, so " smi " behaves like "smi", and a search of only whitespace
            // shows every row.
            var query = _searchText.Trim();
            matching = matching.Where(u =>
                u.FullName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || u.UserName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (u.Email?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        Users.Clear();
        foreach (var row in matching)
            Users.Add(row);
        // Raised by hand because FilteredUserCount reads Users.Count, which does not notify on its
        // own.
        OnPropertyChanged(nameof(FilteredUserCount));
    }

    public int FilteredUserCount => Users.Count;

    private bool _isCreatingUser;
    public bool IsCreatingUser
    {
        get => _isCreatingUser;
        private set => SetField(ref _isCreatingUser, value);
    }

    private string _newFirstName = string.Empty;
    public string NewFirstName
    {
        get => _newFirstName;
        // Each first-name or last-name change asks for a new suggested username. The suggestion is
        // skipped once the admin has typed a username of their own.
        set { SetField(ref _newFirstName, value); SuggestUserName(); }
    }

    private string? _newLastName;
    public string? NewLastName
    {
        get => _newLastName;
        set { SetField(ref _newLastName, value); SuggestUserName(); }
    }

    private string _newUserName = string.Empty;
    public string NewUserName { get => _newUserName; set => SetField(ref _newUserName, value); }

    private string? _newEmail;
    public string? NewEmail { get => _newEmail; set => SetField(ref _newEmail, value); }

    private string? _newTelephone;
    public string? NewTelephone { get => _newTelephone; set => SetField(ref _newTelephone, value); }

    // Once the admin types a username of their own, first/last-name changes
    // stop overwriting it.
    private bool _userNameEdited;

    /// <summary>
    /// Lower-cases the trimmed names and joins them with a dot, then keeps only letters, digits and
    /// dots. For example, "Anne-Marie" and "O'Neil" give "annemarie.oneil", an empty last name
    /// gives just the first name, and two empty names give "".
    /// </summary>
    private void SuggestUserName()
    {
        if (_userNameEdited) return;

        var first = (_newFirstName ?? string.Empty).Trim().ToLowerInvariant();
        var last = (_newLastName ?? string.Empty).Trim().ToLowerInvariant();
        var suggested = string.IsNullOrEmpty(last) ? first : $"{first}.{last}";
        // Writes the backing field and raises the change itself. Only MarkUserNameEdited sets
        // _userNameEdited, so the view has to call it when the admin types a username.
        _newUserName = new string(suggested
            .Where(c => char.IsLetterOrDigit(c) || c == '.')
            .ToArray());
        OnPropertyChanged(nameof(NewUserName));
    }

    public void MarkUserNameEdited() => _userNameEdited = true;

    /// <summary>
    /// The names are cleared while the edited flag may still be set, so those setters do not
    /// produce a suggestion. The flag is then reset and the username cleared explicitly. All role
    /// boxes start unchecked, and the list stays empty if the first load has not finished yet.
    /// </summary>
    private void BeginCreateUser()
    {
        NewFirstName = string.Empty;
        NewLastName = null;
        NewEmail = null;
        NewTelephone = null;
        _userNameEdited = false;
        NewUserName = string.Empty;
        NewUserRoles.Clear();
        foreach (var role in _assignableRoles)
            NewUserRoles.Add(new RoleChoiceVm(role, isSelected: false));
        ErrorMessage = null;
        IsCreatingUser = true;
    }

    public ICommand RefreshCommand { get; }
    public ICommand ApproveCommand { get; }
    public ICommand RejectCommand { get; }
    public ICommand ResetPasswordCommand { get; }
    public ICommand ToggleBlockCommand { get; }

    public ICommand SaveUserCommand { get; }
    public ICommand BeginCreateUserCommand { get; }
    public ICommand CreateUserCommand { get; }
    public ICommand CancelCreateUserCommand { get; }
    public ICommand PrintCredentialsCommand { get; }
    public ICommand PrintSlipsCommand { get; }
    public ICommand PrintSlipCommand { get; }
    public ICommand CloseCommand { get; }

    public event EventHandler? CloseRequested;
    public event EventHandler? UsersChanged;

    /// <summary>
    /// Starts all four queries before awaiting any of them. After WhenAll, reading .Result does not
    /// block because every task has completed.
    /// </summary>
    private async Task LoadAsync()
    {
        IsBusy = true;
        await UiPause.LetTheWindowPaintAsync();
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var usersTask = _userRepo.GetSchoolUserRowsAsync(schoolId);
            var rolesTask = _roleRepo.GetAllRolesAsync();
            var assignmentsTask = _userRepo.GetUserSchoolRolesForSchoolAsync(schoolId);
            var applicationsTask = _applicationRepo.GetPendingForSchoolAsync(schoolId);
            // If any query fails, WhenAll throws before any cache is touched. The lists from the
            // previous load stay on screen next to the error.
            await Task.WhenAll(usersTask, rolesTask, assignmentsTask, applicationsTask);

            var userRows = usersTask.Result.ToList();
            // Inactive roles are dropped here. Their assignments therefore get no name in
            // DescribeRoles, and they are never offered as choices.
            var roles = rolesTask.Result.Where(r => r.IsActive).ToList();
            var assignments = assignmentsTask.Result.ToList();
            var applications = applicationsTask.Result.ToList();

            _roleNames.Clear();
            foreach (var role in roles)
                _roleNames[role.Id] = role.RoleName;
            _assignableRoles = roles
                .Where(r => !RoleApplicationStatus.NonApplicableRoles.Contains(r.RoleName)
                            && r.RoleName != NewUserRoleName)
                .OrderBy(r => r.RoleName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            _rolesByUser.Clear();
            foreach (var assignment in assignments)
            {
                // Groups the flat assignment rows into one set per user, and a HashSet ignores
                // duplicate role ids.
                if (!_rolesByUser.TryGetValue(assignment.UserId, out var held))
                    _rolesByUser[assignment.UserId] = held = new HashSet<long>();
                held.Add(assignment.RoleId);
            }

            // When the session has no current user this becomes 0, and IsSelf is true only for a
            // row whose id equals that value.
            var selfId = _session.CurrentUser?.Id ?? 0;
            _allUsers.Clear();
            _allUsers.AddRange(userRows.Select(dto =>
                new ManagedUserRowVm(dto, DescribeRoles(dto.UserId)) { IsSelf = dto.UserId == selfId }));

            // Runs only after _roleNames and _rolesByUser are rebuilt, because the queue reads
            // both of them to spot accounts that hold only the baseline role.
            BuildPendingQueue(userRows, applications);

            // Re-apply the filter so an open search survives a reload instead
            // of showing everyone again.
            ApplyUserFilter();
            StatusMessage = string.Format(
                _localization.Translate("ManageUsers_Status_Loaded", "{0} accounts · {1} awaiting a decision"),
                _allUsers.Count, Pending.Count);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs even when loading failed, so IsBusy is cleared, the pending counts are raised
            // and the command states are refreshed.
            IsBusy = false;
            OnPropertyChanged(nameof(PendingCount));
            OnPropertyChanged(nameof(HasPending));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Joins the names of the active roles a user holds, in culture-aware case-insensitive order.
    /// For example, ids {3, 7} named Teacher and Admin give "Admin, Teacher".
    /// </summary>
    private string DescribeRoles(long userId)
    {
        if (!_rolesByUser.TryGetValue(userId, out var ids) || ids.Count == 0)
            return _localization.Translate("ManageUsers_NoRoles", "No roles");
        return string.Join(", ", ids
            .Select(id => _roleNames.TryGetValue(id, out var name) ? name : null)
            .Where(n => n != null)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)!);
    }

    /// <summary>
    /// Builds the queue in two passes: new sign-ups first, then role requests, each newest first.
    /// One user can appear in both passes.
    /// </summary>
    private void BuildPendingQueue(
        IReadOnlyList<ZalsaRen.Library.Models.DTOs.SchoolUserRowDto> userRows,
        IReadOnlyList<RoleApplication> applications)
    {
        Pending.Clear();
        var usersById = userRows.ToDictionary(u => u.UserId);
        // FirstOrDefault on the dictionary yields a default pair with key 0 when no role has the
        // baseline name, so 0 means that role was not found.
        var newUserRoleId = _roleNames.FirstOrDefault(kv => kv.Value == NewUserRoleName).Key;

        // Only active accounts count as sign-ups. A missing CreatedAt sorts as DateTime.MinValue,
        // which puts those users last.
        foreach (var user in userRows.Where(u => u.IsActive).OrderByDescending(u => u.CreatedAt ?? DateTime.MinValue))
        {
            var heldRoleIds = _rolesByUser.TryGetValue(user.UserId, out var held) ? held : new HashSet<long>();
            // && binds tighter than ||, so an account qualifies if it has no roles at all, or
            // exactly one role that is the baseline role found above.
            var onlyBaseline = heldRoleIds.Count == 0 ||
                               heldRoleIds.Count == 1 && newUserRoleId != 0 && heldRoleIds.Contains(newUserRoleId);
            if (!onlyBaseline)
                continue;

            Pending.Add(new PendingApprovalRowVm
            {
                Kind = "NewSignUp",
                UserId = user.UserId,
                UserSchoolId = user.UserSchoolId,
                FullName = user.FullName,
                UserName = user.UserName,
                Email = user.Email,
                RequestedAt = user.CreatedAt ?? default,
            });
        }

        foreach (var app in applications.OrderByDescending(a => a.RequestedAt))
        {
            // An application whose user is not among this school's rows is skipped.
            if (!usersById.TryGetValue(app.UserId, out var user))
                continue;
            Pending.Add(new PendingApprovalRowVm
            {
                Kind = "RoleRequest",
                UserId = app.UserId,
                UserSchoolId = user.UserSchoolId,
                FullName = user.FullName,
                UserName = user.UserName,
                Email = user.Email,
                ApplicationId = app.Id,
                RequestedRoleId = app.RoleId,
                RequestedRoleName = _roleNames.TryGetValue(app.RoleId, out var name) ? name : app.RoleName,
                Note = app.Note,
                RequestedAt = app.RequestedAt,
            });
        }
    }

    /// <summary>
    /// Adds every checked role the user does not already hold, and never removes a held role that
    /// was left unchecked. The baseline role is removed afterwards, then a role request is marked
    /// approved.
    /// </summary>
    private async Task ApproveSelectedAsync()
    {
        var row = SelectedPending;
        if (row == null) return;

        var chosenIds = ApprovalRoles.Where(r => r.IsSelected).Select(r => r.RoleId).ToList();
        if (chosenIds.Count == 0)
        {
            ErrorMessage = _localization.Translate("ManageUsers_Error_PickRole", "Choose at least one role before approving.");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            // Held roles come from the cache of the last load. A role that was inserted elsewhere
            // since then is sent again.
            _rolesByUser.TryGetValue(row.UserId, out var held);
            held ??= new HashSet<long>();

            foreach (var roleId in chosenIds.Where(id => !held.Contains(id)))
            {
                await _userRepo.InsertUserSchoolRoleAsync(
                    new UserSchoolRole { UserSchoolId = row.UserSchoolId, RoleId = roleId }, schoolId);
            }

            // A sign-up lands here still carrying the baseline role; once a
            // real role is in place it has to go.
            await RemoveNewUserRoleAsync(row.UserId, row.UserSchoolId, schoolId);

            // Sign-up rows carry no ApplicationId, so only role requests get a status update.
            if (row.ApplicationId is long applicationId)
                await _applicationRepo.SetStatusAsync(applicationId, "Approved", CurrentUserId);

            StatusMessage = string.Format(
                _localization.Translate("ManageUsers_Status_Approved", "{0} approved."), row.FullName);
            UsersChanged?.Invoke(this, EventArgs.Empty);
            // The reload clears IsBusy in its own finally block before this one runs. It also
            // catches its own errors, so a failed reload shows in ErrorMessage without being
            // caught here.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RejectSelectedAsync()
    {
        var row = SelectedPending;
        if (row == null) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A role request is only marked as declined, and the account is left as it is.
            if (row.ApplicationId is long applicationId)
            {
                await _applicationRepo.SetStatusAsync(applicationId, "Rejected", CurrentUserId);
                StatusMessage = string.Format(
                    _localization.Translate("ManageUsers_Status_Rejected", "{0}'s request was declined."), row.FullName);
            }
            else
            {
                // A refused sign-up is blocked from signing in at once; the
                // same ToggleBlock button an admin already uses for anyone
                // else brings the account back.
                await _userRepo.SetActiveAsync(_schoolContext.CurrentSchoolId, row.UserId, false);
                StatusMessage = string.Format(
                    _localization.Translate("ManageUsers_Status_BlockedOnReject",
                        "{0}'s account was blocked. Unblock it from the Users tab to reconsider."), row.FullName);
            }

            UsersChanged?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // A user who has no such assignment simply has nothing to remove.
    private async Task RemoveNewUserRoleAsync(long userId, long userSchoolId, long schoolId)
    {
        using var busy = Busy.Begin();
        // Uses the same key-0 rule as BuildPendingQueue: with no baseline role among the active
        // roles, nothing is removed.
        var newUserRoleId = _roleNames.FirstOrDefault(kv => kv.Value == NewUserRoleName).Key;
        if (newUserRoleId == 0) return;

        // Reads the assignments fresh from the repository, because the delete needs the
        // assignment's own id. The cache keeps only role ids.
        var assignments = await _userRepo.GetUserSchoolRolesAsync(userId, schoolId);
        var baseline = assignments.FirstOrDefault(a => a.RoleId == newUserRoleId);
        // Deletes only the first matching assignment.
        if (baseline != null)
            await _userRepo.DeleteUserSchoolRoleAsync(baseline.Id);
    }

    /// <summary>
    /// Recorded as the person who decided an application. It is 0 when the session has no current
    /// user.
    /// </summary>
    private long CurrentUserId => _session.CurrentUser?.Id ?? 0L;

    /// <summary>
    /// The hash is written locally before any sync attempt, so the new password works on this
    /// computer even if the upload fails. The sync result only changes the wording of the status
    /// message and the ReachedServer flag on the slip.
    /// </summary>
    private async Task ResetPasswordAsync(ManagedUserRowVm? row)
    {
        if (row == null) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var password = TemporaryPassword.Generate(10);
            var (hash, salt) = AuthenticationService.HashPassword(password);
            var schoolId = _schoolContext.CurrentSchoolId;

            await _userRepo.SetPasswordAsync(schoolId, row.UserId, hash, salt, true);
            var reachedServer = await SendPasswordNowAsync(schoolId, row.UserId);
            // Uses the row's cached role names and contact details, as they were at the last load.
            RecordIssuedCredential(row.UserId, row.FullName, row.UserName, row.RoleNames, password,
                row.Email, row.Telephone, reachedServer);

            StatusMessage = string.Format(
                _localization.Translate(
                    reachedServer ? "ManageUsers_Status_PasswordReset" : "ManageUsers_Status_PasswordResetLocal",
                    reachedServer
                        ? "New password issued for {0}, and the website now accepts it. Print the sheet before closing this window."
                        : "New password issued for {0}. It works on this computer now and will reach the website at the next sync. Print the sheet before closing this window."),
                row.FullName);

            UsersChanged?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Best-effort: the new password already works here and is what the sheet
    // carries, so failing to reach the website leaves nobody locked out. It
    // just means the cloud taking it is deferred rather than immediate.
    private async Task<bool> SendPasswordNowAsync(long schoolId, long userId)
    {
        try
        {
            // Returns true only if the upload finishes and no change for this user is still queued
            // in "users". Any exception counts as false.
            await _sync.SyncSchoolDataAsync((int)schoolId, SyncDirection.Push);
            return !await _sync.IsChangePendingAsync((int)schoolId, "users", userId);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps at most one entry per user: an earlier entry is removed and the new one is appended at
    /// the end. After two resets of the same account, only the second password is left to print.
    /// </summary>
    private void RecordIssuedCredential(long userId, string fullName, string userName, string roleNames,
        string tempPassword, string? email = null, string? telephone = null, bool reachedServer = false)
    {
        var existing = IssuedCredentials.FirstOrDefault(c => c.UserId == userId);
        if (existing != null)
            IssuedCredentials.Remove(existing);

        IssuedCredentials.Add(new IssuedCredentialVm(userId, fullName, userName, roleNames, tempPassword, email, telephone, reachedServer));
        OnPropertyChanged(nameof(IssuedCount));
        OnPropertyChanged(nameof(HasIssued));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// row.IsBlocked, as of the last load, is passed as the new active flag. A blocked row becomes
    /// active and an active row becomes blocked.
    /// </summary>
    private async Task ToggleBlockAsync(ManagedUserRowVm? row)
    {
        if (row == null) return;
        if (row.IsSelf)
        {
            ErrorMessage = _localization.Translate("ManageUsers_Error_NotYourself", "You cannot block your own account.");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _userRepo.SetActiveAsync(_schoolContext.CurrentSchoolId, row.UserId, row.IsBlocked);
            StatusMessage = string.Format(
                row.IsBlocked
                    ? _localization.Translate("ManageUsers_Status_Unblocked", "{0} can sign in again.")
                    : _localization.Translate("ManageUsers_Status_Blocked", "{0} can no longer sign in."),
                row.FullName);
            UsersChanged?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-reads the whole user from the repository and overwrites only the four contact fields, so
    /// the other stored fields keep their values. Optional fields that are blank are stored as
    /// null.
    /// </summary>
    private async Task SaveSelectedUserAsync()
    {
        var row = SelectedUser;
        if (row == null) return;
        if (string.IsNullOrWhiteSpace(EditFirstName))
        {
            ErrorMessage = _localization.Translate("ManageUsers_Error_FirstNameRequired", "A first name is required.");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var user = await _userRepo.GetUserByIdAsync(row.UserId);
            // The account was deleted after the last load. The error is shown and nothing is
            // written.
            if (user == null)
            {
                ErrorMessage = _localization.Translate("ManageUsers_Error_UserGone", "That account no longer exists.");
                return;
            }

            user.FirstName = EditFirstName.Trim();
            user.LastName = string.IsNullOrWhiteSpace(EditLastName) ? null : EditLastName.Trim();
            user.Email = string.IsNullOrWhiteSpace(EditEmail) ? null : EditEmail.Trim();
            user.Telephone = string.IsNullOrWhiteSpace(EditTelephone) ? null : EditTelephone.Trim();
            await _userRepo.UpdateUserAsync(user);

            StatusMessage = string.Format(
                _localization.Translate("ManageUsers_Status_Saved", "{0} updated."), user.FullName);
            UsersChanged?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Checks for the required fields, then inserts the user, its link to the school and academic
    /// year, and each checked role, in that order. The inserted ids feed each following step.
    /// </summary>
    private async Task CreateUserAsync()
    {
        if (string.IsNullOrWhiteSpace(NewFirstName))
        {
            ErrorMessage = _localization.Translate("ManageUsers_Error_FirstNameRequired", "A first name is required.");
            return;
        }
        // The username is trimmed when stored, but its uniqueness is not checked here.
        if (string.IsNullOrWhiteSpace(NewUserName))
        {
            ErrorMessage = _localization.Translate("ManageUsers_Error_UserNameRequired", "A username is required.");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var schoolId = _schoolContext.CurrentSchoolId;
            var password = TemporaryPassword.Generate(10);
            var (hash, salt) = AuthenticationService.HashPassword(password);

            var user = new ZalsaRen.Library.Models.User
            {
                UserName = NewUserName.Trim(),
                PasswordHash = hash,
                PasswordSalt = salt,
                FirstName = NewFirstName.Trim(),
                LastName = string.IsNullOrWhiteSpace(NewLastName) ? null : NewLastName.Trim(),
                Email = string.IsNullOrWhiteSpace(NewEmail) ? null : NewEmail.Trim(),
                Telephone = string.IsNullOrWhiteSpace(NewTelephone) ? null : NewTelephone.Trim(),
                IsActive = true,
                MustChangePassword = true,
                CreatedAt = DateTime.UtcNow,
            };
            // The user, link and role rows are one unit of work: if a later insert throws, disposing
            // the unit rolls back the rows written before it, so a retry starts clean.
            await using var unit = ((IDataAccess)App.Services.GetService(typeof(IDataAccess))!).BeginTransaction();
            var userId = await _userRepo.InsertUserAsync(user, schoolId);

            var userSchoolId = await _userRepo.InsertUserSchoolAsync(new UserSchool
            {
                UserId = userId, SchoolId = schoolId,
                AcademicYearId = _schoolContext.CurrentAcademicYearId,
                IsActive = true, IsDefaultSchool = true,
            });

            // If no role is checked, the account is created without roles. The next load then
            // lists it in Pending as a new sign-up, because it is active and holds no roles.
            var chosen = NewUserRoles.Where(r => r.IsSelected).ToList();
            foreach (var role in chosen)
            {
                await _userRepo.InsertUserSchoolRoleAsync(
                    new UserSchoolRole { UserSchoolId = userSchoolId, RoleId = role.RoleId }, schoolId);
            }
            await unit.CommitAsync();
            await unit.DisposeAsync();

            var rolesDescription = chosen.Count > 0
                ? string.Join(", ", chosen.Select(r => r.RoleName))
                : _localization.Translate("ManageUsers_NoRoles", "No roles");
            // reachedServer keeps its default of false here, since no sync is attempted for a
            // newly created account.
            RecordIssuedCredential(userId, user.FullName, user.UserName, rolesDescription, password,
                user.Email, user.Telephone);

            StatusMessage = string.Format(
                _localization.Translate("ManageUsers_Status_Created",
                    "{0} created. Print the password sheet before closing this window."), user.FullName);
            // The create panel is closed before the reload, so it does not stay open over the
            // refreshed list.
            IsCreatingUser = false;
            UsersChanged?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task PrintCredentialsAsync() => PrintAsync(
        "UserCredentials",
        IssuedCredentials);

    /// <summary>
    /// Previews slips for every issued credential; PrintSlipAsync instead wraps a single credential
    /// in a one-item collection.
    /// </summary>
    private Task PrintSlipsAsync() => PreviewSlipsAsync(IssuedCredentials);

    private Task PrintSlipAsync(IssuedCredentialVm? credential) =>
        credential == null ? Task.CompletedTask : PreviewSlipsAsync([credential]);

    /// <summary>
    /// Unlike PrintAsync, this shows no overlay and leaves IsBusy untouched. A failure only sets
    /// ErrorMessage. Each slip carries contact details and whether the password reached the server.
    /// </summary>
    private async Task PreviewSlipsAsync(IReadOnlyCollection<IssuedCredentialVm> credentials)
    {
        if (credentials.Count == 0) return;

        try
        {
            await CredentialSlipReports.PreviewAsync(App.Services, credentials
                .Select(c => new CredentialSlipSource(c.FullName, c.UserName, c.RoleNames, c.TempPassword,
                    c.Email, c.Telephone, c.ReachedServer))
                .ToList());
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Shows the overlay and sets IsBusy for the whole build, and the finally block always undoes
    /// both. Lines are sorted by full name and carry only name, username, roles and password.
    /// </summary>
    private async Task PrintAsync(string reportCode,
        IReadOnlyCollection<IssuedCredentialVm> credentials)
    {
        if (credentials.Count == 0) return;

        _reportOverlay.Show(_localization.Translate("ManageUsers_Printing", "Building password sheet…"));
        IsBusy = true;
        try
        {
            var lines = credentials
                .OrderBy(c => c.FullName, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => new ZalsaRen.Windows.Reporting.Documents.Lists.UserCredentialLine
                {
                    FullName = c.FullName,
                    UserName = c.UserName,
                    RoleNames = c.RoleNames,
                    TempPassword = c.TempPassword,
                })
                .ToList();

            await UserCredentialListReports.PreviewAsync(App.Services, lines);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            _reportOverlay.Hide();
            IsBusy = false;
        }
    }
}
