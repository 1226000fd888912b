/*
 * Collects a school post's fields, keeps a chosen picture only as a source path until saving, and
 * writes the post through the post service. Loading converts the stored UTC dates to local time
 * and parses the stored content into a rich document, and saving converts them back. A new post is
 * created first, so that its returned id can name the copied picture file, and then updated with
 * that file name. An existing post is updated in place, and its status is changed in a separate
 * call only when it differs. Property setters raise change notices for the flags that depend on
 * them and ask WPF to re-check the commands.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Win32;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services;
using ZalsaRen.Library.Services.Content;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// The form a post is written in: its title, what kind it is, who it shows to,
/// its dates, one optional picture and its body. Saving either keeps it as a
/// draft or publishes it.
/// </summary>
public sealed class PostEditorViewModel : ViewModelBase
{
    private readonly IPostService _service;
    private readonly ILocalizationService _localization;
    private readonly ISchoolContext _schoolContext;
    private readonly IUserSessionService _session;
    private Post? _existing;
    private string? _pendingImagePath;

    public PostEditorViewModel(
        IPostService service,
        ILocalizationService localization,
        ISchoolContext schoolContext,
        IUserSessionService session,
        Post? existing)
    {
        // Every service is required and fails at once when missing; only the post may be null,
        // which marks a new post.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _schoolContext = schoolContext ?? throw new ArgumentNullException(nameof(schoolContext));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _existing = existing;

        if (existing is not null)
        {
            Title = existing.Title;
            PostType = existing.PostType;
            // A post without a stored visibility opens as "public", the same default a new form
            // starts with.
            Visibility = existing.Visibility ?? "public";
            IsImportant = existing.IsImportant;
            EventStart = existing.EventStartUtc?.ToLocalTime();
            EventEnd = existing.EventEndUtc?.ToLocalTime();
            Expires = existing.ExpiresAtUtc?.ToLocalTime();
            // ImageFile takes the stored file name, not a full path; ImagePreviewPath joins it to
            // PostImageFolder.
            ImageFile = existing.ImageUrl;
            Body = RichDocument.Parse(existing.Content);
        }

        ChooseImageCommand = new RelayCommand(_ => ChooseImage());
        // Remove is only enabled while either a pending choice or a stored file name exists.
        RemoveImageCommand = new RelayCommand(_ => RemoveImage(), _ => HasImage);

        // Both save commands share SaveAsync and differ only in the status string they pass.
        SaveDraftCommand = new AsyncRelayCommand(_ => SaveAsync("draft"), _ => CanSave);
        PublishCommand = new AsyncRelayCommand(_ => SaveAsync("published"), _ => CanSave);
    }

    // -- the things somebody picks ---------------------------------------

    public IReadOnlyList<string> PostTypeOptions { get; } = PostTypes.All;
    public IReadOnlyList<string> VisibilityOptions { get; } = PostVisibilities.All;

    /// <summary>Raised once the post has been saved.</summary>
    public event EventHandler? Saved;

    /// <summary>True when this is a new post rather than one being edited.</summary>
    public bool IsNew => _existing is null;

    public string WindowTitle => IsNew
        ? _localization.Translate("Posts_Editor_New", "New post")
        : _localization.Translate("Posts_Editor_Edit", "Edit post");

    // -- fields -----------------------------------------------------------

    private string _title = string.Empty;
    public string Title
    {
        get => _title;
        // The save commands depend on CanSave, which reads Title, so each edit raises CanSave and
        // asks WPF to re-check which commands can run.
        set { SetField(ref _title, value); OnPropertyChanged(nameof(CanSave)); CommandManager.InvalidateRequerySuggested(); }
    }

    private string _postType = "announcement";
    public string PostType
    {
        get => _postType;
        // IsEvent is derived from the type, so it is raised here for the event date fields to show
        // or hide.
        set { SetField(ref _postType, value); OnPropertyChanged(nameof(IsEvent)); }
    }

    /// <summary>Only an event keeps its start and end when saved.</summary>
    public bool IsEvent => _postType == "event";

    private string _visibility = "public";
    public string Visibility
    {
        get => _visibility;
        set => SetField(ref _visibility, value);
    }

    private bool _isImportant;
    public bool IsImportant
    {
        get => _isImportant;
        set => SetField(ref _isImportant, value);
    }

    private DateTime? _eventStart;
    public DateTime? EventStart
    {
        get => _eventStart;
        set => SetField(ref _eventStart, value);
    }

    private DateTime? _eventEnd;
    public DateTime? EventEnd
    {
        get => _eventEnd;
        set => SetField(ref _eventEnd, value);
    }

    private DateTime? _expires;
    /// <summary>The local time the post expires at, if any.</summary>
    public DateTime? Expires
    {
        get => _expires;
        set => SetField(ref _expires, value);
    }

    public RichDocument Body { get; set; } = new();

    // -- the picture ------------------------------------------------------

    private string? _imageFile;
    /// <summary>Only the stored file name; the picture itself lives in
    /// <see cref="PostImageFolder"/>.</summary>
    public string? ImageFile
    {
        get => _imageFile;
        private set
        {
            // The private setter raises HasImage and ImagePreviewPath because both are read from
            // this field and from the pending path.
            SetField(ref _imageFile, value);
            OnPropertyChanged(nameof(HasImage));
            OnPropertyChanged(nameof(ImagePreviewPath));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// A picture counts as present if one was just chosen, even when nothing is stored yet.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(_pendingImagePath) || !string.IsNullOrWhiteSpace(_imageFile);

    public string? ImagePreviewPath
    {
        get
        {
            // A fresh choice wins over the stored file, so the preview shows the new picture
            // before it has been copied.
            if (!string.IsNullOrWhiteSpace(_pendingImagePath))
            {
                return _pendingImagePath;
            }

            return string.IsNullOrWhiteSpace(_imageFile) ? null : Path.Combine(PostImageFolder, _imageFile);
        }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set { SetField(ref _isBusy, value); CommandManager.InvalidateRequerySuggested(); }
    }

    private string _error = string.Empty;
    public string ErrorMessage
    {
        get => _error;
        private set { SetField(ref _error, value); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_error);

    public ICommand ChooseImageCommand { get; }
    public ICommand RemoveImageCommand { get; }
    public ICommand SaveDraftCommand { get; }
    public ICommand PublishCommand { get; }

    /// <summary>Where copies of chosen pictures are kept: a folder of its own
    /// under the local application data folder.</summary>
    internal static string PostImageFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaRen", "PostImages");

    // -- behaviour --------------------------------------------------------

    private void ChooseImage()
    {
        // Only the three listed extensions are offered, and CheckFileExists rejects a typed name
        // with no file behind it.
        var dialog = new OpenFileDialog
        {
            Title = _localization.Translate("Posts_Image_Choose", "Choose a picture"),
            Filter = "Images (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            CheckFileExists = true,
        };

        // A cancelled dialog leaves both the pending choice and the stored file as they were.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Nothing is copied yet; the path is only remembered until a save gives the post an id to
        // name the copy after.
        _pendingImagePath = dialog.FileName;
        // The notices are raised by hand because _pendingImagePath is a plain field with no setter
        // of its own.
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(ImagePreviewPath));
        CommandManager.InvalidateRequerySuggested();
    }

    private void RemoveImage()
    {
        _pendingImagePath = null;
        // Going through the ImageFile setter raises the notices for both fields; on the next save
        // an existing post then gets a null ImageUrl, which drops its picture.
        ImageFile = null;
    }

    /// <summary>Copies a chosen picture into <see cref="PostImageFolder"/> under a
    /// name made of the school's id, the post's id and a time stamp, and returns
    /// that name. Without a new choice, or when the copy fails, the current
    /// <see cref="ImageFile"/> is returned.</summary>
    private string? SaveImageIfChosen(long postId)
    {
        if (string.IsNullOrWhiteSpace(_pendingImagePath))
        {
            return ImageFile;
        }

        try
        {
            Directory.CreateDirectory(PostImageFolder);

            // The extension is lower-cased, and anything that is not .jpg, .jpeg or .png is saved
            // as .jpg; for example "Photo.PNG" keeps ".png".
            var extension = Path.GetExtension(_pendingImagePath).ToLowerInvariant();
            if (extension is not (".jpg" or ".jpeg" or ".png"))
            {
                extension = ".jpg";
            }

            // For school 3 and post 42 this yields "post_3_42_" followed by the UTC time as
            // yyyyMMddHHmmss and the extension, so two saves of the same post in different seconds
            // give different names.
            var fileName = $"post_{_schoolContext.CurrentSchoolId}_{postId}_{DateTime.UtcNow:yyyyMMddHHmmss}{extension}";
            File.Copy(_pendingImagePath, Path.Combine(PostImageFolder, fileName), overwrite: true);
            // The pending path is cleared only after a successful copy, so a failed copy leaves
            // the choice in place for the next save.
            _pendingImagePath = null;
            return fileName;
        }
        catch (Exception)
        {
            // A picture that cannot be copied does not stop the post from being
            // saved; it keeps the picture it had.
            return ImageFile;
        }
    }

    /// <summary>Saves the post with the given <paramref name="status"/>, either
    /// "draft" or "published".</summary>
    private async Task SaveAsync(string status)
    {
        // This repeats the command's CanSave check, so a call while a save is running or with a
        // blank title does nothing.
        if (!CanSave)
        {
            return;
        }

        IsBusy = true;
        // An old error message is cleared before each attempt.
        ErrorMessage = string.Empty;

        try
        {
            // An empty body stops the save with a message; finally still resets IsBusy.
            if (Body.IsEmpty)
            {
                ErrorMessage = _localization.Translate("Posts_Error_EmptyBody", "Write something in the post first.");
                return;
            }

            // A missing signed-in user throws, and the catch below shows that message in
            // ErrorMessage.
            var author = _session.CurrentUser?.Id ?? throw new InvalidOperationException("No signed-in user.");

            if (_existing is null)
            {
                var post = new Post
                {
                    SchoolId = _schoolContext.CurrentSchoolId,
                    Title = Title.Trim(),
                    PostType = PostType,
                    Visibility = Visibility,
                    IsImportant = IsImportant,
                    Status = status,
                    EventStartUtc = IsEvent ? EventStart?.ToUniversalTime() : null,
                    EventEndUtc = IsEvent ? EventEnd?.ToUniversalTime() : null,
                    ExpiresAtUtc = Expires?.ToUniversalTime(),
                };

                // The post must exist before its id is known, and the picture's file name is built
                // from that id.
                var postId = await _service.CreateAsync(post, Body, author);
                post.Id = postId;
                _existing = post;
                var fileName = SaveImageIfChosen(postId);
                // For a new post a name results only from a successful copy, and only then is the
                // post updated a second time with its id and picture.
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    post.Id = postId;
                    post.ImageUrl = fileName;
                    ImageFile = fileName;
                    await _service.UpdateAsync(post, Body);
                }
            }
            else
            {
                _existing.Title = Title.Trim();
                _existing.PostType = PostType;
                _existing.Visibility = Visibility;
                _existing.IsImportant = IsImportant;
                _existing.EventStartUtc = IsEvent ? EventStart?.ToUniversalTime() : null;
                _existing.EventEndUtc = IsEvent ? EventEnd?.ToUniversalTime() : null;
                _existing.ExpiresAtUtc = Expires?.ToUniversalTime();
                // This can set a new copy's name, keep the stored name, or set null after the
                // picture was removed.
                _existing.ImageUrl = SaveImageIfChosen(_existing.Id);
                await _service.UpdateAsync(_existing, Body);

                // The status goes through its own service call, and only when it actually changes,
                // for example when a draft is published.
                if (_existing.Status != status)
                {
                    await _service.SetStatusAsync(_existing, status);
                }
            }

            // Saved is raised only after every service call has succeeded; any exception ends up
            // in ErrorMessage instead.
            Saved?.Invoke(this, EventArgs.Empty);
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

    public bool CanSave => !IsBusy && !string.IsNullOrWhiteSpace(Title);
}
