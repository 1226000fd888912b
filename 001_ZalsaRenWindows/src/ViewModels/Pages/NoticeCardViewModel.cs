/*
 * Presents a published Post as a notice card. It builds a localised type label, a relative publish
 * date, an event date or range, and an image path found under the local application data folder.
 * Every label is worked out again on each read. Retranslate refreshes the two labels that the
 * language can change.
 */
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Services.Content;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using System.IO;

namespace ZalsaRen.Windows.ViewModels.Pages;

/// <summary>
/// Card projection of a published post.
/// </summary>
public sealed class NoticeCardViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;

    public NoticeCardViewModel(Post post, ILocalizationService localization)
    {
        Post = post;
        _localization = localization;
    }

    public Post Post { get; }

    public long Id => Post.Id;
    public string Title => Post.Title;
    public string Excerpt => Post.Excerpt ?? string.Empty;
    public bool IsImportant => Post.IsImportant;

    /// <summary>
    /// The raw PostType doubles as the fallback, so an untranslated type still shows something.
    /// </summary>
    public string TypeLabel =>
        _localization.Translate("Posts_Type_" + Post.PostType, Post.PostType);

    public string WhenLabel => Ago(Post.PublishedAtUtc, _localization);

    /// <summary>Relative day label for the last week, a plain date
    /// otherwise (also for future dates).</summary>
    internal static string Ago(DateTime? publishedUtc, ILocalizationService localization)
    {
        if (!publishedUtc.HasValue) return string.Empty;

        var local = publishedUtc.Value.ToLocalTime();
        // The difference is counted in calendar days, not 24-hour spans. A post made at 23:00
        // yesterday and read at 00:30 counts as 1 day, which shows "Yesterday".
        var days = (DateTime.Now.Date - local.Date).Days;

        // Days 2 to 6 fill in the number, so 3 gives "3 days ago". Negative values (future posts)
        // and 7 or more fall back to a date formatted with the current culture.
        return days switch
        {
            < 0 or >= 7 => local.ToString("d MMM yyyy"),
            0 => localization.Translate("Home_Notice_Today", "Today"),
            1 => localization.Translate("Home_Notice_Yesterday", "Yesterday"),
            _ => localization.Translate("Home_Notice_DaysAgo", "{0} days ago").Replace("{0}", days.ToString())
        };
    }

    /// <summary>
    /// The file system is checked on every read, and HasImage triggers another check. A value that
    /// is set but whose file is missing counts as no image.
    /// </summary>
    public string? ImagePath
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Post.ImageUrl)) return null;
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaRen", "PostImages", Post.ImageUrl);
            return File.Exists(path) ? path : null;
        }
    }

    public bool HasImage => ImagePath != null;

    /// <summary>
    /// The content is parsed again on each access.
    /// </summary>
    public RichDocument Body => RichDocument.Parse(Post.Content);

    public bool HasEvent => Post.EventStartUtc.HasValue;

    public string EventLabel
    {
        get
        {
            if (Post.EventStartUtc is not DateTime startUtc) return string.Empty;

            var start = startUtc.ToLocalTime();
            // The range form is used only when the end falls on a later local calendar day. An end
            // on the same day, or before the start, gives the single-date form.
            if (Post.EventEndUtc is DateTime endUtc && endUtc.ToLocalTime().Date > start.Date)
            {
                return _localization.Translate("Home_Notice_EventBetween", "From {0} to {1}")
                    .Replace("{0}", start.ToString("d MMM"))
                    .Replace("{1}", endUtc.ToLocalTime().ToString("d MMM yyyy"));
            }

            return _localization.Translate("Home_Notice_EventOn", "Takes place on {0}")
                .Replace("{0}", start.ToString("dddd d MMMM yyyy"));
        }
    }

    /// <summary>
    /// Only TypeLabel and WhenLabel are re-announced here.
    /// </summary>
    internal void Retranslate()
    {
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(WhenLabel));
    }
}
