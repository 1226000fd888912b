using ZalsaRen.Library.Models;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;
using System.Windows.Input;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules;

/// <summary>
/// Placeholder content for a sub-module: localised title and subtitle,
/// an icon and a link into the help.
/// </summary>
public class PlaceholderSubmoduleViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private readonly string _titleKey;
    private readonly string _subtitleKey;
    private readonly string? _helpAnchor;

    public PlaceholderSubmoduleViewModel(
        ILocalizationService localization,
        string titleKey,
        string subtitleKey,
        string iconKind,
        string? helpAnchor = null)
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        _titleKey = titleKey;
        _subtitleKey = subtitleKey;
        IconKind = iconKind;
        _helpAnchor = helpAnchor;

        // The help service is looked up only when the command runs. If it is not registered, the
        // as-cast yields null and the command does nothing. A null anchor is passed through
        // unchanged.
        OpenHelpCommand = new RelayCommand(
            _ => (App.Services.GetService(typeof(IHelpService)) as IHelpService)?.OpenTo(_helpAnchor),
            null);

        // The handler only re-announces the two text properties; their getters translate again
        // from the stored keys.
        _localization.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
        };
    }

    public string Title => _localization.Translate(_titleKey, null);
    public string Subtitle => _localization.Translate(_subtitleKey, null);
    public string IconKind { get; }
    public ICommand OpenHelpCommand { get; }
}
