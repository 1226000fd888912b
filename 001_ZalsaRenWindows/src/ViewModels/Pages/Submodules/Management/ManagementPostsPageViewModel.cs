/*
 * Drives a posts management page: it loads the current school's posts into a private list, then
 * rebuilds the visible Rows from that list whenever the search text or status filter changes.
 * Loading runs on a worker task, and the list and rows are then replaced on the dispatcher that
 * built the view model. Edit, status-change and delete commands act on a row's Id, write through
 * the post service or repository, and then call LoadAsync again so that the rows and counts are
 * rebuilt from fresh data. PostRowViewModel wraps one list item and exposes display labels that
 * are translated when read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Models.DTOs;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Content;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels.Forms;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Management
{
    /// <summary>
    /// Holds every loaded post in _all and shows a filtered, ordered copy in Rows; the counts are
    /// always taken from _all, so filtering never changes them.
    /// </summary>
    public class ManagementPostsPageViewModel : PlaceholderSubmoduleViewModel
    {
        private readonly IPostRepository _posts;
        private readonly IPostService _service;
        private readonly ISchoolContext _schoolContext;
        private readonly IUserSessionService _session;
        private readonly ILocalizationService _localization;
        private readonly Dispatcher _dispatcher;

        public const string AnyStatus = "all";

        private readonly List<PostListItemDto> _all = new List<PostListItemDto>();
        private bool _isBusy;
        private string _statusFilter;
        private string _search = string.Empty;
        private string _statusMessage = string.Empty;

        public ManagementPostsPageViewModel(
            ILocalizationService localization,
            IPostRepository posts,
            IPostService service,
            ISchoolContext schoolContext,
            IUserSessionService session)
            : base(localization, "Submodule_Management_Posts_Title", "Submodule_Management_Posts_Subtitle", "Newspaper", "management.posts")
        {
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _posts = posts ?? throw new ArgumentNullException(nameof(posts));
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            // Captured during construction so that LoadAsync can marshal list and row updates back
            // to this thread after awaiting worker tasks.
            _dispatcher = Dispatcher.CurrentDispatcher;

            // New and Edit are enabled only for users with the post permission and only while no
            // load is running, and they are re-queried whenever IsBusy changes.
            NewPostCommand = new AsyncRelayCommand(_ => EditAsync(null), _ => CanManage && !IsBusy);
            EditCommand = new AsyncRelayCommand(p => EditAsync(p as PostRowViewModel), _ => CanManage && !IsBusy);
            RefreshCommand = new AsyncRelayCommand(_ => LoadAsync(), _ => !IsBusy);
            // Unpublish and Restore both set the status to "draft", so an archived post comes back
            // as a draft rather than as published.
            PublishCommand = new AsyncRelayCommand(p => SetStatusAsync(p as PostRowViewModel, "published"), null);
            UnpublishCommand = new AsyncRelayCommand(p => SetStatusAsync(p as PostRowViewModel, "draft"), null);
            ArchiveCommand = new AsyncRelayCommand(p => SetStatusAsync(p as PostRowViewModel, "archived"), null);
            RestoreCommand = new AsyncRelayCommand(p => SetStatusAsync(p as PostRowViewModel, "draft"), null);
            DeleteCommand = new AsyncRelayCommand(p => DeleteAsync(p as PostRowViewModel), null);

            // "all" comes first in the list, followed by each status from PostStatuses.All.
            StatusFilters = new[] { AnyStatus }.Concat(PostStatuses.All).ToArray();
            // A null filter is treated the same as "all" by ApplyFilter, so the first load shows
            // every status.
            _statusFilter = null;

            // Row labels are computed when they are read, so raising their change notifications is
            // enough to redraw them in the new language.
            _localization.LanguageChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(StatusFilters));
                foreach (var row in Rows) row.Retranslate();
            };
        }

        public IReadOnlyList<string> StatusFilters { get; }
        public ObservableCollection<PostRowViewModel> Rows { get; } = new ObservableCollection<PostRowViewModel>();

        public ICommand NewPostCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand PublishCommand { get; }
        public ICommand UnpublishCommand { get; }
        public ICommand ArchiveCommand { get; }
        public ICommand RestoreCommand { get; }
        public ICommand DeleteCommand { get; }

        public bool IsBusy
        {
            get => _isBusy;
            // InvalidateRequerySuggested makes WPF call each command's CanExecute again, so New,
            // Edit and Refresh become available once a load finishes.
            private set { if (SetFieldChanged(ref _isBusy, value)) { OnPropertyChanged(nameof(IsIdle)); CommandManager.InvalidateRequerySuggested(); } }
        }

        public bool IsIdle => !_isBusy;

        /// <summary>
        /// Asked of the session on every read, so a permission change takes effect the next time a
        /// command is checked.
        /// </summary>
        public bool CanManage => _session.HasPermission("MANAGE_POSTS");

        public string SearchText
        {
            get => _search;
            // The filter is reapplied even when the value has not changed, which rebuilds every
            // row.
            set { SetField(ref _search, value); ApplyFilter(); }
        }

        public string StatusFilter
        {
            get => _statusFilter;
            set { SetField(ref _statusFilter, value); ApplyFilter(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        public bool IsEmpty => Rows.Count == 0 && !IsBusy;
        public int TotalCount => _all.Count;
        /// <summary>
        /// Expired posts still carry the "published" status but are left out of this count, so
        /// Published plus Draft plus Archived can be less than Total.
        /// </summary>
        public int PublishedCount => _all.Count(p => p.Status == "published" && !p.IsExpired);
        public int DraftCount => _all.Count(p => p.Status == "draft");
        public int ArchivedCount => _all.Count(p => p.Status == "archived");

        private void NotifyCounts()
        {
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(PublishedCount));
            OnPropertyChanged(nameof(DraftCount));
            OnPropertyChanged(nameof(ArchivedCount));
        }

        public async Task LoadAsync()
        {
            // Returns before any state changes when no school has been selected, leaving the rows
            // as they were.
            if (!_schoolContext.IsInitialized) return;

            IsBusy = true;
            StatusMessage = _localization.Translate("Posts_Status_Loading", "Loading posts…");
            try
            {
                var schoolId = _schoolContext.CurrentSchoolId;
                // Task.Run unwraps the repository's task, so rows holds the finished result and
                // the repository call starts on a pool thread.
                var rows = await Task.Run(() => _posts.GetPostsForManagementAsync(schoolId));

                // _all and the observable Rows are replaced on the UI dispatcher, and the counts
                // are raised only after both have been refilled.
                await _dispatcher.InvokeAsync(() =>
                {
                    _all.Clear();
                    _all.AddRange(rows);
                    ApplyFilter();
                    NotifyCounts();
                });

                StatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                // The old rows and counts remain on screen; only the message reports the failure
                // and includes the exception text.
                StatusMessage = _localization.Translate("Posts_Status_LoadFailed", "The posts could not be loaded.") + " " + ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so the commands are always enabled again and
                // IsEmpty is re-evaluated now that IsBusy is false.
                IsBusy = false;
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// Each post is sorted by its publish time, or else its update time, or else its creation
        /// time, newest first. A draft updated on Tuesday therefore sorts above a post published on
        /// Monday. Posts with equal times fall back to the higher Id first, and posts with no times
        /// sort last.
        /// </summary>
        internal static IEnumerable<PostListItemDto> InOrder(IEnumerable<PostListItemDto> posts)
            => posts
                .OrderByDescending(p => p.PublishedAtUtc ?? p.UpdatedAtUtc ?? p.CreatedAtUtc ?? DateTime.MinValue)
                .ThenByDescending(p => p.Id);

        /// <summary>
        /// An empty or whitespace query matches every post. Otherwise the query must appear in the
        /// title, excerpt or author name, ignoring case, so "exam" matches the title "Exams week".
        /// Null fields never match.
        /// </summary>
        internal static bool Matches(PostListItemDto post, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            return (post.Title?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (post.Excerpt?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (post.AuthorName?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false);
        }

        private void ApplyFilter()
        {
            // The trimmed query is also passed to Matches, so leading or trailing spaces typed in
            // the box do not stop a match.
            var q = _search.Trim();
            Rows.Clear();
            foreach (var post in InOrder(_all))
            {
                // An empty filter, a null filter or "all" lets every status through; any other
                // value must equal the post's status exactly.
                if (!string.IsNullOrEmpty(_statusFilter) && _statusFilter != AnyStatus && post.Status != _statusFilter) continue;
                if (!Matches(post, q)) continue;
                // A new row view model is created for every shown post on each rebuild, so rows
                // from earlier rebuilds are never reused.
                Rows.Add(new PostRowViewModel(post, _localization));
            }
            OnPropertyChanged(nameof(IsEmpty));
        }

        /// <summary>
        /// A null row means a new post; otherwise the full post is fetched by Id, because the list
        /// item does not hold everything the editor needs.
        /// </summary>
        private async Task EditAsync(PostRowViewModel row)
        {
            if (!CanManage) return;

            Library.Models.Post post = null;
            if (row != null)
            {
                post = await Task.Run(() => _posts.GetPostByIdAsync(row.Id));
                // A post deleted elsewhere since the last load triggers a reload so that its row
                // disappears.
                if (post == null) { StatusMessage = _localization.Translate("Posts_Status_Gone", "That post is no longer there."); await LoadAsync(); return; }
            }

            var window = new Views.Forms.PostEditorWindow(new PostEditorViewModel(_service, _localization, _schoolContext, _session, post))
            {
                Owner = Application.Current?.MainWindow,
            };
            // The editor is modal, and the list is reloaded only when the dialog closes with a
            // true result.
            if (window.ShowDialog() == true) await LoadAsync();
        }

        private async Task SetStatusAsync(PostRowViewModel row, string status)
        {
            using var busy = Busy.Begin(null, false);
            if (row == null || !CanManage) return;
            try
            {
                // The status is applied to a freshly read post rather than to the row, and a post
                // that has vanished simply causes a reload.
                var post = await Task.Run(() => _posts.GetPostByIdAsync(row.Id));
                if (post == null) { await LoadAsync(); return; }
                await _service.SetStatusAsync(post, status);
                await LoadAsync();
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
        }

        private async Task DeleteAsync(PostRowViewModel row)
        {
            if (row == null || !CanManage) return;

            // The dialog defaults to No. The title is inserted with Replace rather than a format
            // call, so braces in the title or the translated text cannot cause a format error.
            var confirm = MessageBox.Show(
                _localization.Translate("Posts_Delete_Confirm", "Delete “{0}”?\n\nThis cannot be undone. To take a post off the site but keep it, archive it instead.").Replace("{0}", row.Title),
                _localization.Translate("Posts_Delete_Title", "Delete post"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            // A failed delete or reload leaves the rows unchanged and shows only the exception
            // message.
            try { await _posts.DeletePostAsync(row.Id); await LoadAsync(); }
            catch (Exception ex) { StatusMessage = ex.Message; }
        }
    }

    /// <summary>One row of the posts board.</summary>
    public sealed class PostRowViewModel : ViewModelBase
    {
        private readonly PostListItemDto _post;
        private readonly ILocalizationService _localization;

        /// <summary>
        /// Keeps the list item it is given; every property reads from that item, so a row never
        /// changes until ApplyFilter builds a new one.
        /// </summary>
        public PostRowViewModel(PostListItemDto post, ILocalizationService localization)
        {
            _post = post;
            _localization = localization;
        }

        public long Id => _post.Id;
        public string Title => _post.Title;
        public string Excerpt => _post.Excerpt ?? string.Empty;
        public string AuthorName => _post.AuthorName ?? string.Empty;
        public bool IsImportant => _post.IsImportant;
        public long ViewCount => _post.ViewCount;
        public string Status => _post.Status;
        public bool IsDraft => _post.Status == "draft";
        public bool IsPublished => _post.Status == "published";
        public bool IsArchived => _post.Status == "archived";
        public bool IsExpired => _post.IsExpired;

        /// <summary>
        /// The translation key is built from the raw type or status, and the raw value is shown
        /// when no translation exists.
        /// </summary>
        public string TypeLabel => _localization.Translate("Posts_Type_" + _post.PostType, _post.PostType);
        public string StatusLabel => _localization.Translate("Posts_Status_" + _post.Status, _post.Status);

        public string WhenLabel
        {
            get
            {
                // The publish date takes priority; otherwise the label falls back to the update
                // date, then the creation date, shown in local time as a day, short month and
                // year.
                if (_post.PublishedAtUtc is { } published)
                    return _localization.Translate("Posts_When_Published", "Published {0}").Replace("{0}", published.ToLocalTime().ToString("d MMM yyyy"));
                if ((_post.UpdatedAtUtc ?? _post.CreatedAtUtc) is { } saved)
                    return _localization.Translate("Posts_When_Saved", "Saved {0}").Replace("{0}", saved.ToLocalTime().ToString("d MMM yyyy"));
                return string.Empty;
            }
        }

        public string EventLabel
        {
            get
            {
                // Returns an empty string when the post has no event start, which matches HasEvent
                // being false.
                if (_post.EventStartUtc is not { } start) return string.Empty;
                return _localization.Translate("Posts_When_Event", "Event {0}").Replace("{0}", start.ToLocalTime().ToString("d MMM yyyy"));
            }
        }

        public bool HasEvent => _post.EventStartUtc.HasValue;

        /// <summary>
        /// Raises change notifications only for the labels that depend on the current language; the
        /// other properties do not change when the language switches.
        /// </summary>
        internal void Retranslate()
        {
            OnPropertyChanged(nameof(TypeLabel));
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(WhenLabel));
            OnPropertyChanged(nameof(EventLabel));
        }
    }
}
