/*
 * Loads the current school's users, roles, permissions and role-permission links, then keeps
 * in-memory caches and bound collections in step as an administrator assigns or removes roles and
 * toggles permissions. LoadAsync fetches everything, builds a role-to-permission-id cache and
 * per-user role chips, then selects the first user. Selecting a user rebuilds AvailableRoles
 * (roles not yet assigned) and PermissionGroups (one group per assigned role, listing every
 * permission with its state). Each edit writes to the repositories first, then patches the caches
 * and collections in place rather than reloading, and finally refreshes the session when the
 * signed-in user's own rights may have changed. Each collection is registered for cross-thread
 * access with its own lock, and UI updates after awaits go through the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Models.Dtos;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    /// <summary>
    /// ViewModel for the Roles &amp; Permissions page: user role assignment
    /// and the permissions each role grants.
    /// </summary>
    public class UserPermissionsViewModel : ViewModelBase
    {
        private readonly IUserRepository _userRepo;
        private readonly IRoleRepository _roleRepo;
        private readonly ISchoolContext _schoolContext;
        private readonly ISyncTracker _syncTracker;
        private readonly IUserSessionService _session;
        private readonly ILocalizationService _localization;

        /// <summary>
        /// Taken from the running application when there is one, else from the thread constructing
        /// the view model; collection updates made after awaits are marshalled through it.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        // ── Caches ────────────────────────────────────────────────────────
        private List<Role> _allRoles = new List<Role>();
        /// <summary>
        /// Replaced wholesale on each load; RebuildPermissionMatrix shows no groups while this list
        /// is empty, so nothing appears before the first successful load.
        /// </summary>
        private List<Permission> _allPermissions = new List<Permission>();
        /// <summary>
        /// Maps a role id to the set of permission ids that role grants. LoadAsync fills it with an
        /// entry for every role (an empty set if it has none) and TogglePermissionAsync patches it
        /// in place, so the matrix can be rebuilt without querying again.
        /// </summary>
        private readonly Dictionary<long, HashSet<long>> _rolePermissionCache =
            new Dictionary<long, HashSet<long>>();

        // ── Backing fields ────────────────────────────────────────────────
        private string _userSearchText = string.Empty;
        private UserDto? _selectedUser;
        private bool _isBusy;
        private string _statusMessage;
        private string _schoolName = string.Empty;

        // ── Lock objects for thread safety ────────────────────────────────
        private readonly object _usersLock = new object();
        /// <summary>
        /// One lock per collection; code that changes a collection takes its matching lock, as
        /// LoadAsync and the rebuild methods do.
        /// </summary>
        private readonly object _allRolesLock = new object();
        private readonly object _availableRolesLock = new object();
        private readonly object _permissionGroupsLock = new object();

        // ═════════════════════════════════════════════════════════════════
        // CONSTRUCTOR
        // ═════════════════════════════════════════════════════════════════

        public UserPermissionsViewModel(
            IUserRepository userRepo,
            IRoleRepository roleRepo,
            ISchoolContext schoolContext,
            ISyncTracker syncTracker,
            IUserSessionService session,
            ILocalizationService localization)
        {
            _userRepo      = userRepo      ?? throw new ArgumentNullException(nameof(userRepo));
            _roleRepo      = roleRepo      ?? throw new ArgumentNullException(nameof(roleRepo));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _syncTracker   = syncTracker   ?? throw new ArgumentNullException(nameof(syncTracker));
            _session       = session       ?? throw new ArgumentNullException(nameof(session));
            _localization  = localization  ?? throw new ArgumentNullException(nameof(localization));
            _dispatcher    = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

            // ── Initialize collections and enable thread synchronization ──
            Users                  = new ObservableCollection<UserDto>();
            AllRoles               = new ObservableCollection<RoleDto>();
            AvailableRoles         = new ObservableCollection<RoleDto>();
            PermissionGroups       = new ObservableCollection<RolePermissionGroupDto>();

            // Enable cross-thread collection access
            BindingOperations.EnableCollectionSynchronization(Users, _usersLock);
            // EnableCollectionSynchronization makes WPF take the given lock when it reads the
            // collection, so bound views tolerate changes made under that lock on another thread.
            BindingOperations.EnableCollectionSynchronization(AllRoles, _allRolesLock);
            BindingOperations.EnableCollectionSynchronization(AvailableRoles, _availableRolesLock);
            BindingOperations.EnableCollectionSynchronization(PermissionGroups, _permissionGroupsLock);

            // The default view is shared by every binding to Users, so this filter applies
            // wherever the list is shown through it.
            UsersView = System.Windows.Data.CollectionViewSource.GetDefaultView(Users);
            UsersView.Filter = UserFilter;

            // AddRoleCommand is enabled only while at least one available role is ticked;
            // RemoveRoleCommand receives the clicked role chip and TogglePermissionCommand the
            // clicked permission cell as their parameter.
            AddRoleCommand        = new AsyncRelayCommand(_ => AddSelectedRolesToUserAsync(),  _ => CanAddRoles());
            RemoveRoleCommand     = new AsyncRelayCommand(RemoveRoleFromUserAsync, _ => CanAssignRoles);
            TogglePermissionCommand = new AsyncRelayCommand(TogglePermissionAsync, _ => CanEditRolePermissions);
            // Reruns the full load; LoadAsync ignores the call while any busy operation is
            // running.
            RefreshCommand        = new AsyncRelayCommand(_ => LoadAsync());
            // The help service is resolved when the command runs; if it is not registered the call
            // is skipped.
            OpenHelpCommand       = new RelayCommand(_ =>
                (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo("management.users"));

            // Title and Subtitle are translated on every read, so raising change notifications is
            // enough to show them in the new language; InvokeAsync raises them on the UI thread
            // whatever thread fired the event.
            _localization.LanguageChanged += (_, _) => _dispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Subtitle));
            });
        }

        // ═════════════════════════════════════════════════════════════════
        // Localised title / subtitle
        // ═════════════════════════════════════════════════════════════════

        public string Title    => _localization.Translate("RolesPermissions_Title");
        public string Subtitle => _localization.Translate("RolesPermissions_Subtitle");

        // ═════════════════════════════════════════════════════════════════
        // OBSERVABLE PROPERTIES
        // ═════════════════════════════════════════════════════════════════

        public string SchoolName
        {
            get => _schoolName;
            set => SetField(ref _schoolName, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetField(ref _isBusy, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        /// <summary>All users of the current school.</summary>
        public ObservableCollection<UserDto> Users { get; }
        /// <summary>
        /// Bind the list to this view rather than to Users so the search filter applies.
        /// </summary>
        public ICollectionView               UsersView  { get; }

        /// <summary>All roles in the school.</summary>
        public ObservableCollection<RoleDto> AllRoles           { get; }
        /// <summary>Roles not yet assigned to the selected user.</summary>
        public ObservableCollection<RoleDto> AvailableRoles     { get; }
        /// <summary>
        /// Holds one group per role assigned to the selected user, rebuilt by
        /// RebuildPermissionMatrix.
        /// </summary>
        public ObservableCollection<RolePermissionGroupDto> PermissionGroups { get; }

        // ── Search ────────────────────────────────────────────────────────

        public string UserSearchText
        {
            get => _userSearchText;
            set
            {
                // Refreshing the view reruns UserFilter over every user after each keystroke.
                SetField(ref _userSearchText, value);
                UsersView.Refresh();
            }
        }

        // ── User selection (DRIVES the permission matrix) ─────────────────

        /// <summary>
        /// The user whose roles and permission matrix are displayed.
        /// Set to the first user after loading if nothing is selected yet.
        /// </summary>
        public UserDto? SelectedUser
        {
            get => _selectedUser;
            set
            {
                // Reference comparison: reselecting the same object does nothing, while a
                // different object for the same user still triggers a rebuild.
                if (ReferenceEquals(_selectedUser, value)) return;

                _selectedUser = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSelectedUser));
                // Fire-and-forget because a setter cannot await; OnSelectedUserChangedAsync
                // catches its own exceptions.
                _ = OnSelectedUserChangedAsync();
            }
        }

        public bool HasSelectedUser => _selectedUser != null;

        // ═════════════════════════════════════════════════════════════════
        // COMMANDS
        // ═════════════════════════════════════════════════════════════════

        public ICommand AddRoleCommand        { get; }
        public ICommand RemoveRoleCommand     { get; }
        public ICommand TogglePermissionCommand { get; }
        public ICommand RefreshCommand        { get; }
        public ICommand OpenHelpCommand       { get; }

        // ═════════════════════════════════════════════════════════════════
        // LOAD
        // ═════════════════════════════════════════════════════════════════

        public async Task LoadAsync()
        {
            // Re-entry guard. IsBusy is shared with add, remove and toggle, so a load requested
            // during one of them is skipped as well.
            if (IsBusy) return;
            IsBusy = true;
            StatusMessage = "Loading users & roles...";

            try
            {
                // Without an initialized context there is no school id to query; the finally block
                // still clears IsBusy.
                if (!_schoolContext.IsInitialized)
                {
                    StatusMessage = "School context is not initialized. Please log in again.";
                    return;
                }

                var schoolId   = _schoolContext.CurrentSchoolId;
                var schoolName = _schoolContext.CurrentSchoolName;

                // Run independent queries in parallel
                var allRolesTask = _roleRepo.GetAllRolesAsync();
                // The three reads do not depend on each other, so they start together and are
                // awaited as a group; the awaits below only unwrap completed results.
                var allPermsTask = _roleRepo.GetAllPermissionsAsync();
                var usersTask    = _userRepo.GetUsersForSchoolAsync(schoolId);

                await Task.WhenAll(allRolesTask, allPermsTask, usersTask);

                // Each result is materialised once so the later loops and the UI-thread lambda
                // enumerate the same lists.
                var allRolesLocal = (await allRolesTask).ToList();
                var allPermsLocal = (await allPermsTask).ToList();
                var usersLocal    = (await usersTask).ToList();

                // Pre-load every role's permission set in one call and build a dict
                var roleToPerms = (await _roleRepo.GetAllRolePermissionsAsync())
                    .GroupBy(rp => rp.RoleId)
                    .ToDictionary(g => g.Key, g => g.Select(rp => rp.PermissionId).ToHashSet());

                // GroupBy yields only roles that own at least one link, so the remaining roles get
                // an empty set. Example: links (1,10), (1,11), (3,10) with roles 1, 2, 3 give
                // 1→{10,11}, 2→{}, 3→{10}.
                foreach (var role in allRolesLocal)
                {
                    if (!roleToPerms.ContainsKey(role.Id))
                        roleToPerms[role.Id] = new HashSet<long>();
                }

                // Load user-school-role assignments in bulk for this school
                var userAssignmentsResult = await _userRepo.GetUserSchoolRolesForSchoolAsync(schoolId);
                // Assignments are grouped by user id and converted with ToUserSchoolRole; users
                // without any get an empty list in the loop below.
                var userAssignments = userAssignmentsResult
                    .GroupBy(a => a.UserId)
                    .ToDictionary(g => g.Key, g => g.Select(a => a.ToUserSchoolRole()).ToList());

                foreach (var u in usersLocal)
                {
                    if (!userAssignments.ContainsKey(u.Id))
                        userAssignments[u.Id] = new List<UserSchoolRole>();
                }

                // Populate in-memory structures on the UI thread
                await _dispatcher.InvokeAsync(() =>
                {
                    // Caches are swapped inside the dispatcher call so they change on the UI
                    // thread together with the collections built from them.
                    _allRoles       = allRolesLocal;
                    _allPermissions = allPermsLocal;

                    // The field is readonly, so it is cleared and refilled; entries for roles no
                    // longer returned are dropped.
                    _rolePermissionCache.Clear();
                    foreach (var kvp in roleToPerms)
                        _rolePermissionCache[kvp.Key] = kvp.Value;

                    // AllRoles is ordered by role name, and RebuildAvailableRoles copies from it,
                    // so available roles keep that order.
                    lock (_allRolesLock)
                    {
                        AllRoles.Clear();
                        foreach (var r in allRolesLocal.OrderBy(r => r.RoleName))
                            AllRoles.Add(MapRole(r));
                    }

                    lock (_usersLock)
                    {
                        Users.Clear();
                        foreach (var u in usersLocal)
                        {
                            var dto = new UserDto
                            {
                                Id       = u.Id,
                                FullName = BuildFullName(u),
                                UserName = u.UserName,
                                Email    = u.Email,
                                ImageUrl = u.ImageUrl
                            };

                            // Each assignment becomes a role chip carrying the assignment row id
                            // in UserSchoolRoleId, which RemoveRoleFromUserAsync uses to delete
                            // exactly that row; assignments whose role is not among the loaded
                            // roles are skipped.
                            if (userAssignments.TryGetValue(u.Id, out var asns))
                            {
                                foreach (var asn in asns)
                                {
                                    var r = allRolesLocal.FirstOrDefault(x => x.Id == asn.RoleId);
                                    if (r == null) continue;
                                    var roleDto = MapRole(r);
                                    roleDto.UserSchoolRoleId = asn.Id;
                                    dto.Roles.Add(roleDto);
                                }
                            }

                            Users.Add(dto);
                        }
                    }

                    SchoolName = schoolName;

                    // A user is picked only when none is selected; on a later load an existing
                    // selection is left as it is. Setting SelectedUser here runs its setter, which
                    // rebuilds available roles and the matrix.
                    if (Users.Count > 0 && SelectedUser == null)
                        SelectedUser = Users[0];

                    StatusMessage =
                        $"Loaded {Users.Count} user(s), {allRolesLocal.Count} role(s), {allPermsLocal.Count} permission(s) for '{schoolName}'.";
                });
            }
            catch (Exception ex)
            {
                // Catches failures from any of the reads or the UI-thread population and shows the
                // exception message; IsBusy is still cleared below.
                StatusMessage = "Failed to load data: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including the uninitialized-context return.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Called from the SelectedUser setter. Rebuilds the available roles
        /// and the permission matrix for the newly selected user.
        /// </summary>
        private async Task OnSelectedUserChangedAsync()
        {
            try
            {
                // Runs synchronously in the setter's call, before the first await.
                RebuildAvailableRoles();

                // Yield so any in-flight dispatcher work (e.g. the Users list
                // finishing its own UI-thread repopulation) completes before we
                // read this user's roles — avoids racing the same collection.
                await Task.Yield();
                // Built after the yield, so it reads the user's roles in a later dispatcher turn
                // than the selection change.
                RebuildPermissionMatrix();
            }
            catch (Exception)
            {
                // Swallow — AddRole/Load surface their own status; never crash the binding.
            }
        }

        // ═════════════════════════════════════════════════════════════════
        // ADD / REMOVE — fully optimistic UI, no per-user reload
        // ═════════════════════════════════════════════════════════════════

        private bool UserFilter(object? obj)
        {
            // A blank search passes every item before the type check; otherwise a user is kept if
            // the trimmed text occurs, ignoring case, in the full name, user name or e-mail.
            // Example: " ann " becomes "ann" and matches "Joanna".
            var user = obj as UserDto;
            if (string.IsNullOrWhiteSpace(_userSearchText)) return true;
            if (user == null) return false;

            var s = _userSearchText.Trim();
            return
                (user.FullName?.Contains(s, StringComparison.OrdinalIgnoreCase)  ?? false) ||
                (user.UserName?.Contains(s, StringComparison.OrdinalIgnoreCase)  ?? false) ||
                (user.Email?.Contains(s, StringComparison.OrdinalIgnoreCase)     ?? false);
        }

        /// <summary>
        /// Assigning roles accepts either permission code, while changing what a role grants needs
        /// MANAGE_ROLES_PERMISSIONS alone; both are read from the session on every evaluation.
        /// </summary>
        public bool CanAssignRoles     => _session.HasPermission("MANAGE_ROLES_PERMISSIONS")
                                       || _session.HasPermission("MANAGE_USERS");
        public bool CanEditRolePermissions => _session.HasPermission("MANAGE_ROLES_PERMISSIONS");
        /// <summary>
        /// True only when neither kind of edit is allowed.
        /// </summary>
        public bool IsReadOnly         => !CanAssignRoles && !CanEditRolePermissions;

        private bool CanAddRoles()
        {
            // Feeds AddRoleCommand's CanExecute: it needs the right, a selected user and at least
            // one ticked available role.
            if (!CanAssignRoles || SelectedUser == null) return false;
            return AvailableRoles.Any(r => r.IsSelected);
        }

        private async Task AddSelectedRolesToUserAsync()
        {
            // The permission is checked here too, so the method refuses on its own even when
            // reached without CanAddRoles.
            if (!CanAssignRoles)
            {
                StatusMessage = "You do not have permission to assign roles.";
                return;
            }
            if (SelectedUser == null) return;
            if (!_schoolContext.IsInitialized) return;

            var schoolId = _schoolContext.CurrentSchoolId;
            var userId   = SelectedUser.Id;

            // Assignments hang off the user-school row rather than the user, so that row must
            // exist for this school before any role can be added.
            var userSchool = await _userRepo.GetUserSchoolAsync(userId, schoolId);
            if (userSchool == null)
            {
                StatusMessage = "User is not registered to the current school.";
                return;
            }

            // Only ticked roles are added; with none ticked, nothing is written and IsBusy is
            // never set.
            var rolesToAdd = AvailableRoles.Where(r => r.IsSelected).ToList();
            if (rolesToAdd.Count == 0) return;

            IsBusy = true;
            try
            {
                var newChips = new List<RoleDto>();
                // Inserts run one at a time. If one throws, the earlier inserts stay written while
                // the chip list stays unchanged until the next load, because the catch skips the
                // dispatcher step.
                foreach (var role in rolesToAdd)
                {
                    var assignment = new UserSchoolRole
                    {
                        UserSchoolId = userSchool.Id,
                        RoleId       = role.Id
                    };
                    // The returned row id goes onto the new chip so it can be removed later
                    // without a reload.
                    var newId = await _userRepo.InsertUserSchoolRoleAsync(assignment, schoolId);
                    assignment.Id = newId;

                    newChips.Add(new RoleDto
                    {
                        Id               = role.Id,
                        RoleName         = role.RoleName,
                        Description      = role.Description,
                        IsSystemRole     = role.IsSystemRole,
                        UserSchoolRoleId = newId
                    });
                }

                // Marshal UI updates back to UI thread
                await _dispatcher.InvokeAsync(() =>
                {
                    // Update UI on UI thread
                    lock (SelectedUser.RolesLock)
                    {
                        // A user's Roles collection is guarded by that user's own RolesLock.
                        foreach (var chip in newChips)
                            SelectedUser.Roles.Add(chip);
                    }

                    // The new chips drop out of the available list, and the matrix gains one group
                    // per added role.
                    RebuildAvailableRoles();   // cheap in-memory — no DB hit
                    RebuildPermissionMatrix(); // cheap in-memory — reflects combined toggles immediately
                    StatusMessage = $"Added {newChips.Count} role(s) to {SelectedUser.FullName}.";
                });
                // Called without a role id, so a refresh happens only when the selected user is
                // the signed-in user.
                await RefreshSessionIfSelfAffectedAsync(); // affects self → permissions change won't apply mid-session otherwise
            }
            catch (Exception ex)
            {
                StatusMessage = "Failed to add role: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Deletes the single assignment row identified by the chip's UserSchoolRoleId, logs the
        /// deletion for sync, then removes the chip locally and rebuilds both views.
        /// </summary>
        private async Task RemoveRoleFromUserAsync(object? param)
        {
            if (!CanAssignRoles)
            {
                StatusMessage = "You do not have permission to change roles.";
                return;
            }
            if (SelectedUser == null || param is not RoleDto chip)
                return;
            // Chips without a positive assignment row id are ignored without a message.
            if (chip.UserSchoolRoleId <= 0) return;

            IsBusy = true;
            try
            {
                // Delete comes before the sync log; if it throws, nothing is logged and the UI is
                // left as it was.
                await _userRepo.DeleteUserSchoolRoleAsync(chip.UserSchoolRoleId);
                await _syncTracker.LogChangeAsync(
                    "userschoolroles", "DELETE", _schoolContext.CurrentSchoolId, chip.UserSchoolRoleId, null);

                // Marshal UI updates back to UI thread
                await _dispatcher.InvokeAsync(() =>
                {
                    // Update UI on UI thread
                    lock (SelectedUser.RolesLock)
                    {
                        // Removes the chip instance passed as the command parameter from the
                        // selected user's roles.
                        SelectedUser.Roles.Remove(chip);
                    }

                    RebuildAvailableRoles();
                    RebuildPermissionMatrix();
                    StatusMessage = $"Removed role '{chip.RoleName}' from {SelectedUser.FullName}.";
                });
                await RefreshSessionIfSelfAffectedAsync(); // affects self → permissions change won't apply mid-session otherwise
            }
            catch (Exception ex)
            {
                StatusMessage = "Failed to remove role: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Rebuilds from AllRoles minus the selected user's roles, as fresh copies with IsSelected
        /// cleared, so ticks are lost after every add, remove or selection change. Example:
        /// AllRoles {Admin, Clerk, Teacher} with the user holding Clerk gives Admin and Teacher.
        /// </summary>
        private void RebuildAvailableRoles()
        {
            lock (_availableRolesLock)
            {
                AvailableRoles.Clear();
                // The clear happens before the null check, so clearing the selection leaves the
                // list empty.
                if (SelectedUser == null) return;

                var assignedIds = new HashSet<long>(SelectedUser.Roles.Select(r => r.Id));
                foreach (var r in AllRoles)
                {
                    if (assignedIds.Contains(r.Id)) continue;
                    // Create a new RoleDto copy to avoid circular reference issues
                    AvailableRoles.Add(new RoleDto
                    {
                        Id = r.Id,
                        RoleName = r.RoleName,
                        Description = r.Description,
                        IsSystemRole = r.IsSystemRole,
                        IsSelected = false
                    });
                }
            }
        }

        /// <summary>
        /// Builds one group per role assigned to the selected user, each listing every known
        /// permission with a state derived from the role-permission cache.
        /// </summary>
        private void RebuildPermissionMatrix()
        {
            lock (_permissionGroupsLock)
            {
                PermissionGroups.Clear();
                if (SelectedUser == null || _allPermissions.Count == 0) return;

                // A role's own permissions = Granted; permissions granted only by another of the user's roles = Inherited
                var inheritedPermIds = new HashSet<long>();
                // Collects the union of permissions across all of the user's roles. Example:
                // Teacher {10,11} and Clerk {11,12}: in the Teacher group 10 and 11 are Granted
                // and 12 Inherited; in the Clerk group 11 and 12 are Granted and 10 Inherited; all
                // others are NotGranted.
                foreach (var r in SelectedUser.Roles)
                {
                    if (_rolePermissionCache.TryGetValue(r.Id, out var ids))
                    {
                        foreach (var id in ids)
                            inheritedPermIds.Add(id);
                    }
                }

                // Only the first group starts expanded.
                var firstRole = true;

                foreach (var r in SelectedUser.Roles)
                {
                    var group = new RolePermissionGroupDto
                    {
                        RoleId      = r.Id,
                        RoleName    = r.RoleName,
                        Description = r.Description,
                        IsExpanded  = firstRole
                    };
                    firstRole = false;

                    // A role missing from the cache gets an empty set, so each of its permissions
                    // shows as Inherited or NotGranted.
                    _rolePermissionCache.TryGetValue(r.Id, out var grantedIds);
                    grantedIds ??= new HashSet<long>();

                    // Sorted by module then permission name; the sort is repeated for each role.
                    foreach (var p in _allPermissions
                                 .OrderBy(p => p.ModuleName)
                                 .ThenBy(p => p.PermissionName))
                    {
                        PermissionState state;
                        if (grantedIds.Contains(p.Id))
                            state = PermissionState.Granted;
                        else if (inheritedPermIds.Contains(p.Id))
                            state = PermissionState.Inherited;
                        else
                            state = PermissionState.NotGranted;

                        // OwningRoleName records which group a cell belongs to;
                        // TogglePermissionAsync uses it to find the role to change. A missing
                        // module shows as "General".
                        group.Permissions.Add(new PermissionDto
                        {
                            Id             = p.Id,
                            PermissionCode = p.PermissionCode,
                            PermissionName = p.PermissionName,
                            Description    = p.Description,
                            Module         = p.ModuleName ?? "General",
                            OwningRoleName = r.RoleName,
                            State          = state
                        });
                    }

                    PermissionGroups.Add(group);
                }
            }
        }

        // ═════════════════════════════════════════════════════════════════
        // TOGGLE PERMISSION STATE
        // ═════════════════════════════════════════════════════════════════

        private async Task TogglePermissionAsync(object? param)
        {
            // Checked here as well as in the command's CanExecute, so the method refuses on its
            // own.
            if (!CanEditRolePermissions)
            {
                StatusMessage = "You do not have permission to change what a role grants.";
                return;
            }
            if (param is not PermissionDto p || SelectedUser == null)
                return;

            // Looked up by role name among the selected user's roles; if that role is no longer
            // assigned, the click does nothing.
            var owningRole = SelectedUser.Roles.FirstOrDefault(r => r.RoleName == p.OwningRoleName);
            if (owningRole == null)
                return;

            IsBusy = true;
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;

                // The cell's state decides the direction: Granted revokes, while Inherited and
                // NotGranted both grant, so clicking an inherited cell adds a direct grant to this
                // group's role.
                if (p.State == PermissionState.Granted)
                {
                    // Revoke; the sync entry names the link row, found before it is deleted.
                    var link = (await _roleRepo.GetAllRolePermissionsAsync())
                        .FirstOrDefault(rp => rp.RoleId == owningRole.Id && rp.PermissionId == p.Id);
                    await _roleRepo.RemovePermissionFromRoleAsync(owningRole.Id, p.Id);
                    if (link is not null)
                        await _syncTracker.LogChangeAsync(
                            "rolepermissions", "DELETE", schoolId, link.Id, null);

                    // The cache is patched only after the repository call succeeds, so the rebuild
                    // below shows the new state without a reload.
                    if (_rolePermissionCache.TryGetValue(owningRole.Id, out var set))
                        set.Remove(p.Id);

                    StatusMessage = $"Revoked '{p.PermissionName}' from role '{owningRole.RoleName}'.";
                }
                else
                {
                    // Grant
                    var rp = new RolePermission
                    {
                        RoleId       = owningRole.Id,
                        PermissionId = p.Id
                    };
                    var rolePermId = await _roleRepo.AssignPermissionToRoleAsync(rp);
                    // The new link row id is stored on the entity before logging, so the INSERT
                    // entry carries both the id and the record.
                    rp.Id = rolePermId;
                    await _syncTracker.LogChangeAsync(
                        "rolepermissions", "INSERT", schoolId, rolePermId, rp);

                    // A role with no cache entry gets a new set, which is stored before the
                    // permission is added.
                    if (!_rolePermissionCache.TryGetValue(owningRole.Id, out var set))
                    {
                        set = new HashSet<long>();
                        _rolePermissionCache[owningRole.Id] = set;
                    }
                    set.Add(p.Id);

                    StatusMessage = $"Granted '{p.PermissionName}' to role '{owningRole.RoleName}'.";
                }

                // Marshal UI matrix rebuild back to UI thread
                await _dispatcher.InvokeAsync(() => RebuildPermissionMatrix());
                // The role id is passed so that changing a role the signed-in user holds refreshes
                // their session even when another user is selected.
                await RefreshSessionIfSelfAffectedAsync(owningRole.Id);
            }
            catch (Exception ex)
            {
                StatusMessage = "Failed to toggle permission: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// If the user (or this role) being modified belongs to the one currently
        /// logged in, re-pull permissions into <see cref="IUserSessionService"/> so
        /// the change takes effect immediately instead of after the next login.
        /// </summary>
        private async Task RefreshSessionIfSelfAffectedAsync(long? mutatedRoleId = null)
        {
            // Without a signed-in session there is nothing to refresh.
            if (!_session.IsInitialized || _session.CurrentUser == null) return;

            // Role assignments made to the selected user count only when that user is the
            // signed-in user.
            var affectsSelf = SelectedUser != null && SelectedUser.Id == _session.CurrentUser.Id;

            // The signed-in user's roles are queried only for role-permission changes not already
            // covered by the selection check.
            if (!affectsSelf && mutatedRoleId.HasValue)
            {
                // Covers the role-template case (e.g. revoking a permission from
                // "Admin", which may not be the user currently selected above)
                // that would otherwise not be visible through the selection check.
                try
                {
                    // Fresh roles for the signed-in user in the session's school; if the query
                    // fails, affectsSelf stays false and no refresh happens.
                    var myRoles = await _roleRepo.GetUserRolesForSchoolAsync(
                        _session.CurrentUser.Id, _session.CurrentSchoolId);
                    affectsSelf = myRoles.Any(r => r.Id == mutatedRoleId.Value);
                }
                catch (Exception)
                {
                    // Never let a refresh check break the optimistic UI change itself.
                }
            }

            // Reloads the session's permissions, so CanAssignRoles and CanEditRolePermissions
            // reflect the change on their next read.
            if (affectsSelf)
                await _session.RefreshAsync();
        }

        // ═════════════════════════════════════════════════════════════════
        // MAPPERS
        // ═════════════════════════════════════════════════════════════════

        private static RoleDto MapRole(Role r) => new RoleDto
        {
            Id           = r.Id,
            RoleName     = r.RoleName,
            Description  = r.Description,
            IsSystemRole = r.IsSystemRole
        };

        /// <summary>
        /// Example: "Ann" and "Lee" give "Ann Lee"; with a blank last name the first name is
        /// returned as it is, untrimmed.
        /// </summary>
        private static string BuildFullName(User u)
            => string.IsNullOrWhiteSpace(u.LastName)
                ? u.FirstName
                : (u.FirstName + " " + u.LastName).Trim();
    }
}
