/*
 * Lists the classes of a teaching structure file so the teacher can choose which to bring in.
 * Classes whose code this school already has are shown but cannot be ticked; the new ones start
 * ticked. The reader's problems are listed under the classes. Ask returns the ticked class codes,
 * or null when the window is cancelled.
 */
using System.Windows;
using ZalsaRen.Library.Services.DataTransfer;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.ViewModels;

namespace ZalsaRen.Windows.Views.Settings;

public partial class StructurePickerWindow : Window
{
    private readonly List<Row> _rows;

    private StructurePickerWindow(Window? owner, SubjectStructure structure, IReadOnlySet<string> already,
        IReadOnlyList<StructureProblem> problems, ILocalizationService localization)
    {
        InitializeComponent();
        Owner = owner;
        Title = localization.Translate("StructurePicker_Title", "Choose the classes to bring in");
        var alreadyLabel = localization.Translate("StructurePicker_AlreadyHere", "already here");
        _rows = structure.Classes
            .Select(c => new Row(c, already.Contains(c.Code) ? alreadyLabel : null))
            .ToList();
        ClassList.ItemsSource = _rows;
        ProblemList.ItemsSource = problems;
        ProblemPanel.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public static IReadOnlySet<string>? Ask(Window? owner, SubjectStructure structure, IReadOnlySet<string> already,
        IReadOnlyList<StructureProblem> problems, ILocalizationService localization)
    {
        var window = new StructurePickerWindow(owner, structure, already, problems, localization);
        if (window.ShowDialog() != true) return null;
        return window._rows.Where(r => r.IsSelected).Select(r => r.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => _rows.ForEach(r => r.IsSelected = true);

    private void SelectNone_Click(object sender, RoutedEventArgs e) => _rows.ForEach(r => r.IsSelected = false);

    private void Import_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>One class of the file; a class already here keeps its tick off.</summary>
    public sealed class Row : ViewModelBase
    {
        private bool _isSelected;

        public Row(StructureClass cls, string? stateLabel)
        {
            Code = cls.Code;
            Name = cls.Name;
            OptionCode = cls.OptionCode;
            StateLabel = stateLabel ?? string.Empty;
            CanPick = stateLabel is null;
            _isSelected = CanPick;
        }

        public string Code { get; }
        public string Name { get; }
        public string OptionCode { get; }
        public string StateLabel { get; }
        public bool CanPick { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value && CanPick);
        }
    }
}
