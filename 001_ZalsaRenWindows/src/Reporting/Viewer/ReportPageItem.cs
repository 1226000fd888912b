/*
 * A viewer page entry that asks its owning view model for a thumbnail on the first read of
 * Thumbnail, then shows whatever the owner later stores through the internal setter.
 */
using System.Windows.Media;
using ZalsaRen.Windows.Reporting.Core.Layout;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Reporting.Viewer;

/// <summary>
/// One page entry of the viewer's thumbnail strip. The thumbnail is requested from the owner the first time it is
/// read.
/// </summary>
public sealed class ReportPageItem : ViewModelBase
{
    private readonly ReportViewerViewModel _owner;
    private ImageSource? _thumbnail;
    /// <summary>
    /// Set before the owner is called, so a read during the request, or any later read, never asks
    /// twice, even while the thumbnail is still null.
    /// </summary>
    private bool _thumbnailRequested;

    internal ReportPageItem(ReportViewerViewModel owner, int index, RenderPage page, string label)
    {
        _owner = owner;
        Index = index;
        Page = page;
        Label = label;
    }

    public int Index { get; }

    /// <summary>
    /// One-based display number, so index 0 shows as 1.
    /// </summary>
    public string Number => (Index + 1).ToString();

    public string Label { get; }

    internal RenderPage Page { get; }

    public ImageSource? Thumbnail
    {
        get
        {
            if (!_thumbnailRequested)
            {
                _thumbnailRequested = true;
                _owner.RequestThumbnail(this);
            }
            // Stays null until the owner assigns a thumbnail.
            return _thumbnail;
        }
        internal set => SetField(ref _thumbnail, value);
    }
}
