/*
 * Keeps one shared pair of male and female choices whose display names are translated again
 * whenever the followed localization service changes language. GenderChoice raises PropertyChanged
 * on rename, so bound lists update in place without replacing items. Until Follow is called, the
 * English defaults show.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using ZalsaRen.Library.Models;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Infrastructure;

public sealed class GenderChoice : INotifyPropertyChanged
{
    private string _name;

    public GenderChoice(string value, string name)
    {
        Value = value;
        _name = name;
    }

    public string Value { get; }

    public string Name
    {
        get => _name;
        private set
        {
            if (_name == value) return;
            _name = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        }
    }

    internal void Rename(string name) => Name = name;

    public override string ToString() => Name;

    public event PropertyChangedEventHandler? PropertyChanged;
}

public static class GenderChoices
{
    private static ILocalizationService? _localization;

    public static void Follow(ILocalizationService localization)
    {
        // Following the same service again is ignored, so its LanguageChanged handler is not added
        // twice.
        if (ReferenceEquals(_localization, localization)) return;

        _localization = localization;
        localization.LanguageChanged += (_, _) => Name();
        Name();
    }

    private static void Name()
    {
        ILocalizationService? localization = _localization;
        if (localization is null) return;

        // Each key is chosen from the choice's fixed Value, not its current Name, so repeated
        // language changes always map to the right key.
        foreach (GenderChoice choice in All)
            choice.Rename(Genders.IsMale(choice.Value)
                ? localization.Translate("Common_Male", "Male")
                : localization.Translate("Common_Female", "Female"));
    }

    public static ObservableCollection<GenderChoice> All { get; } = new()
    {
        new GenderChoice("Male", "Male"),
        new GenderChoice("Female", "Female")
    };
}
