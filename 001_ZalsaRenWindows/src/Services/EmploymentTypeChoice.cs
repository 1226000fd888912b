/*
 * Wraps one library employment type as a selectable item. Its Name starts as the English word, and
 * Rename replaces it with the type's text in a given language. PropertyChanged is raised only when
 * the text actually differs, so bindings to the shared choices redraw after a language change.
 * ToString returns the same name, for controls that show items without a display path.
 */
using ZalsaRen.Library.Services.Imports;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Services;

/// <summary>
/// One employment option, carrying its name in the current language, so a
/// selector bound to the shared <see cref="EmploymentTypeChoices.All"/>
/// collection has its names redrawn when the language changes.
/// </summary>
public sealed class EmploymentTypeChoice : System.ComponentModel.INotifyPropertyChanged
{
    private string _name;

    /// <summary>
    /// Internal, so choices are only built inside this assembly, as the shared collection does.
    /// </summary>
    internal EmploymentTypeChoice(EmploymentType type)
    {
        Type = type;
        _name = type.Word.English;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The library's employment type behind this choice.
    /// </summary>
    internal EmploymentType Type { get; }

    public int Id => Type.Id;
    public string Key => Type.Key;

    /// <summary>
    /// The type's template word, whatever language the choice is shown in.
    /// </summary>
    internal TemplateWord Word => Type.Word;

    /// <summary>
    /// The type in the current language; the English word until the first
    /// rename.
    /// </summary>
    public string Name
    {
        get => _name;
        private set
        {
            // Renaming to the text already shown raises nothing, so following the current language
            // again causes no redraw.
            if (_name == value)
            {
                return;
            }

            _name = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Name)));
        }
    }

    /// <summary>
    /// The text comes from the library type, so a language without its own word gives whatever
    /// Type.In returns.
    /// </summary>
    internal void Rename(ZalsaRen.Library.Models.Language language) => Name = Type.In(language);

    public override string ToString() => Name;
}
