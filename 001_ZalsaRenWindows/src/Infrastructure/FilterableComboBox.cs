/*
 * Turns a WPF ComboBox into an editable list that narrows its items to those whose display text
 * contains what the user types. Setting the IsEnabled attached property creates one FilterState
 * per combo, stores it in a private attached property and hooks the combo's events. On Loaded the
 * items are wrapped in a view owned by that combo, so filtering one combo never filters other
 * controls that share the same collection. Typing sets the view's Filter. Enter, closing the list
 * or losing focus clears the filter and puts the selected item's text back in the box. Short-lived
 * flags, reset on a later dispatcher turn, tell the combo's own text rewrites apart from real
 * typing. TextOf finds an item's text through DisplayMemberPath, the item template's bindings or
 * reflection, and filtering and display both use it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Windows.Infrastructure;

public static class FilterableComboBox
{
    /// <summary>
    /// Setting this to true attaches the filtering behaviour and setting it to false detaches it.
    /// The default is false, so nothing changes until it is set.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(FilterableComboBox),
            new PropertyMetadata(false, OnIsEnabledChanged));
        
    public static bool GetIsEnabled(DependencyObject o) => (bool)o.GetValue(IsEnabledProperty);
        
    public static void SetIsEnabled(DependencyObject o, bool v) => o.SetValue(IsEnabledProperty, v);
    
    /// <summary>
    /// Read only by Settle. When true, leaving the box empty clears the selection. When false, the
    /// box reverts to the selected item's text.
    /// </summary>
    public static readonly DependencyProperty AllowsEmptyProperty =
        DependencyProperty.RegisterAttached(
            "AllowsEmpty",
            typeof(bool),
            typeof(FilterableComboBox),
            new PropertyMetadata(false));

    public static bool GetAllowsEmpty(DependencyObject o) => (bool)o.GetValue(AllowsEmptyProperty);

    public static void SetAllowsEmpty(DependencyObject o, bool v) => o.SetValue(AllowsEmptyProperty, v);
    
    /// <summary>
    /// Holds the combo's FilterState. Because it is present only between Attach and Detach, it also
    /// records whether the behaviour is attached.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(FilterState),
            typeof(FilterableComboBox),
            new PropertyMetadata(null));

    private static void OnIsEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not ComboBox combo) return;

        if (e.NewValue is true)
        {
            Attach(combo);
        }
        else
        {
            Detach(combo);
        }
    }

    private static void Attach(ComboBox combo)
    {
        // Setting the property to true a second time must not create a second state or subscribe
        // every handler twice.
        if (combo.GetValue(StateProperty) is FilterState) return;
        
        var state = new FilterState(combo);
        combo.SetValue(StateProperty, state);

        combo.IsEditable = true;
        // WPF's built-in text search would autocomplete and select items while the user types,
        // which would fight the filter.
        combo.IsTextSearchEnabled = false;
        combo.StaysOpenOnEdit = true;
        
        // The items end up in a CollectionViewSource view, which WPF keeps in step with the
        // selection when this property is left unset. Filtering moves the view's current item and
        // could change the selection that way. A value set explicitly in markup is kept.
        if (combo.ReadLocalValue(Selector.IsSynchronizedWithCurrentItemProperty) == DependencyProperty.UnsetValue)
            combo.IsSynchronizedWithCurrentItem = false;

        combo.Loaded        += state.OnLoaded;
        combo.Unloaded      += state.OnUnloaded;
        combo.PreviewKeyDown += state.OnPreviewKeyDown;
        combo.DropDownClosed += state.OnDropDownClosed;
        combo.SelectionChanged += state.OnSelectionChanged;
        combo.LostKeyboardFocus += state.OnLostFocus;
        
        // Loaded has already fired for a combo that is attached while on screen, so the setup runs
        // at once.
        if (combo.IsLoaded) state.OnLoaded(combo, new RoutedEventArgs());
    }

    private static void Detach(ComboBox combo)
    {
        if (combo.GetValue(StateProperty) is not FilterState state) return;

        combo.Loaded        -= state.OnLoaded;
        combo.Unloaded      -= state.OnUnloaded;
        combo.PreviewKeyDown -= state.OnPreviewKeyDown;
        combo.DropDownClosed -= state.OnDropDownClosed;
        combo.SelectionChanged -= state.OnSelectionChanged;
        combo.LostKeyboardFocus -= state.OnLostFocus;

        // The text box handlers and the filter are released before the state is dropped, so no
        // handler keeps writing to the combo afterwards.
        state.Release();
        combo.ClearValue(StateProperty);
    }
    
    /// <summary>
    /// Per-combo state. It owns the hooks on the template's edit text box and the flags that keep
    /// programmatic text writes from being treated as typing.
    /// </summary>
    private sealed class FilterState
    {
        private readonly ComboBox _combo;
        /// <summary>
        /// The view created for items that were set directly rather than bound. It is checked so
        /// that a later Loaded does not wrap the items a second time.
        /// </summary>
        private PerControlView? _markupView;

        private bool _settingText;

        private TextBox? _editBox;
        /// <summary>
        /// Set after the first failed look-up, so the deferred retry is queued only once.
        /// </summary>
        private bool _lookedForTextBox;

        /// <summary>
        /// Resolved on every access because ItemsSource can be replaced or rebound while the combo
        /// lives.
        /// </summary>
        private ICollectionView? View => ResolveView();

        public FilterState(ComboBox combo) => _combo = combo;

        /// <summary>
        /// Loaded can fire each time the combo re-enters the visual tree, so each step returns
        /// early once its work is done.
        /// </summary>
        public void OnLoaded(object sender, RoutedEventArgs e)
        {
            Step(InstallPerControlView,   nameof(InstallPerControlView));
            Step(HookTextBox,             nameof(HookTextBox));
            Step(ShowSelectedText,        nameof(ShowSelectedText));
        }
        
        /// <summary>
        /// Runs one setup step and discards any exception, so a failure in one step does not stop
        /// the steps after it.
        /// </summary>
        private static void Step(Action step, string name)
        {
            try
            {
                step();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Leaves the view unfiltered while the combo is off screen.
        /// </summary>
        public void OnUnloaded(object sender, RoutedEventArgs e) => ClearFilter();
        
        /// <summary>
        /// Filtering the default view would filter every control bound to the same collection. Each
        /// combo therefore gets its own view, either through a converter on its binding or by
        /// wrapping items that were set directly.
        /// </summary>
        private void InstallPerControlView()
        {
            BindingBase? existing = BindingOperations.GetBindingBase(_combo, ItemsControl.ItemsSourceProperty);

            // The clone's converter is a PerControlView, so on the next Loaded this test fails and
            // the binding is not replaced again.
            if (existing is Binding binding && binding.Converter is not PerControlView)
            {
                Binding fresh = CloneWithConverter(binding);
                BindingOperations.SetBinding(_combo, ItemsControl.ItemsSourceProperty, fresh);
            }
            else if (existing is null)
            {
                // A collection assigned directly after an earlier wrap is not a view yet, so it is
                // wrapped as well; the wrapped view itself is left alone.
                System.Collections.IEnumerable? fixedSource = _combo.ItemsSource;
                if (fixedSource is not null && (_markupView is null || fixedSource is not ICollectionView))
                {
                    _markupView ??= new PerControlView();
                    _combo.ItemsSource = _markupView.Wrap(fixedSource);
                }
            }
        }

        /// <summary>
        /// Copies path, mode, trigger, converter parameter and culture, fallback and null values,
        /// plus whichever single source kind is set. A fresh PerControlView is used as converter,
        /// so each rebound combo gets its own view; it runs the original converter first.
        /// </summary>
        private static Binding CloneWithConverter(Binding original)
        {
            var clone = new Binding
            {
                Path                = original.Path,
                Mode                = original.Mode,
                UpdateSourceTrigger = original.UpdateSourceTrigger,
                Converter           = new PerControlView(original.Converter),
                ConverterParameter  = original.ConverterParameter,
                ConverterCulture    = original.ConverterCulture
            };

            // A Binding accepts only one of Source, RelativeSource and ElementName and throws if
            // more than one is set, so only the first one found is copied.
            if (original.Source is not null) clone.Source = original.Source;
            else if (original.RelativeSource is not null) clone.RelativeSource = original.RelativeSource;
            else if (!string.IsNullOrEmpty(original.ElementName)) clone.ElementName = original.ElementName;

            if (original.FallbackValue != DependencyProperty.UnsetValue)
                clone.FallbackValue = original.FallbackValue;

            if (original.TargetNullValue != DependencyProperty.UnsetValue)
                clone.TargetNullValue = original.TargetNullValue;

            return clone;
        }

        private ICollectionView? ResolveView()
        {
            System.Collections.IEnumerable? source = _combo.ItemsSource;
            // Order of choice: a source that is already a view is used as it is; any other source
            // gets its default view; items added directly use the ItemCollection, which is itself
            // a view; with no items at all the result is null.
            return source is ICollectionView
                ? (ICollectionView) source
                : source is not null
                    ? CollectionViewSource.GetDefaultView(source)
                    : _combo.Items.Count > 0
                        ? _combo.Items
                        : null;
        }

        private void HookTextBox()
        {
            if (_editBox is not null) return;

            // The edit text box exists only after the editable template is applied. IsEditable was
            // set just before, so the template may not be built yet.
            _combo.ApplyTemplate();
            _editBox = _combo.Template?.FindName("PART_EditableTextBox", _combo) as TextBox;

            if (_editBox is null)
            {
                // The box is retried once at Loaded priority, after layout has had a chance to
                // apply the template. The retry also shows the selected text.
                if (_lookedForTextBox) return;
                _lookedForTextBox = true;
                _combo.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    HookTextBox();
                    ShowSelectedText();
                });
                return;
            }

            _editBox.TextChanged += OnTextChanged;

            // handledEventsToo is needed because the combo may already have marked Escape as
            // handled before this handler runs.
            _editBox.AddHandler(UIElement.PreviewKeyDownEvent,
                new KeyEventHandler(OnEditBoxKeyDown),
                handledEventsToo: true);

            _editBox.PreviewMouseLeftButtonUp += OnEditBoxClicked;
        }

        private void OnEditBoxClicked(object sender, MouseButtonEventArgs e)
        {
            if (_editBox is null || _combo.IsDropDownOpen) return;

            OpenList();
            // Selecting all the text makes the next keystroke replace the shown item text instead
            // of adding to it.
            _editBox.SelectAll();
        }

        /// <summary>
        /// True while the combo itself may rewrite the edit text, for example after a selection
        /// change or a close. DisownWpfTextWrites clears it on the next Normal-priority dispatcher
        /// turn, so those writes are not taken as typing.
        /// </summary>
        private bool _comboIsWritingText;

        private void DisownWpfTextWrites()
        {
            if (_comboIsWritingText) return;
            _comboIsWritingText = true;
            _combo.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => _comboIsWritingText = false);
        }

        /// <summary>
        /// Stops OpenList from reopening the list while a close is in progress. It is cleared on
        /// the next dispatcher turn.
        /// </summary>
        private bool _listIsClosing;

        private void NoteListIsClosing()
        {
            if (_listIsClosing) return;
            _listIsClosing = true;
            _combo.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => _listIsClosing = false);
        }

        private void OpenList()
        {
            if (_listIsClosing) return;
            // Opening the drop-down can throw InvalidOperationException in some control states,
            // and such an open request is dropped.
            try
            {
                _combo.IsDropDownOpen = true;
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void OnEditBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || _editBox is null || _editBox.Text.Length == 0) return;

            // Deferred at Input priority so that it runs after the combo's own Escape handling,
            // which closes the list and may rewrite the text. Only then is the filter cleared, the
            // full list reopened and the box emptied.
            _combo.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                DisownWpfTextWrites();

                SetFilter(null, null);
                OpenList();
                SetText(string.Empty, 0);
            });
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settingText || _comboIsWritingText || _editBox is null) return;

            string typed = _editBox.Text;
            ApplyFilter(typed, CaretAfter(e));

            // The list opens only for typing in a focused combo with text present, so programmatic
            // changes and deletions down to empty never open it.
            if (!_combo.IsDropDownOpen && _combo.IsKeyboardFocusWithin && typed.Length > 0)
                OpenList();
        }

        /// <summary>
        /// Returns the furthest end of any change as the caret position. For example, inserting one
        /// character at offset 3 gives 4. With no changes the current caret index is used.
        /// </summary>
        private int CaretAfter(TextChangedEventArgs e)
        {
            int end = -1;
            foreach (TextChange change in e.Changes)
                end = Math.Max(end, change.Offset + change.AddedLength);

            return end < 0 ? _editBox?.CaretIndex ?? 0 : end;
        }

        private void ApplyFilter(string typed, int caret)
        {
            // ItemsSource may have been replaced since Loaded, so the new items get their own view
            // before any filter is set.
            InstallPerControlView();
            if (View is null) return;

            string path = _combo.DisplayMemberPath;
            object? chosen = _combo.SelectedItem;
            
            // Blank text removes the filter. The item selected when the text changed passes every
            // filter, so it stays in the view whatever is typed.
            SetFilter(
                string.IsNullOrWhiteSpace(typed)
                    ? null
                    : item => ReferenceEquals(item, chosen)
                              || Matches(TextOf(item, path, _combo.ItemTemplate), typed),
                typed,
                caret);
        }

        /// <summary>
        /// Replacing Filter refreshes the view, and the combo may then rewrite the edit text. Those
        /// writes are marked as not typing. Afterwards the typed text and caret are put back if
        /// they changed. For example, with "ab" typed and caret 2, a rewrite to the selected item's
        /// text is undone by SetText("ab", 2).
        /// </summary>
        private void SetFilter(Predicate<object>? filter, string? keepTyped, int caret = 0)
        {
            ICollectionView? view = View;
            if (view is null) return;

            // The earlier value is restored, not false, so that a window opened by
            // DisownWpfTextWrites is not closed early.
            bool wasWriting = _comboIsWritingText;
            _comboIsWritingText = true;
            try
            {
                view.Filter = filter;
            }
            finally
            {
                _comboIsWritingText = wasWriting;
            }

            if (keepTyped is null || _editBox is null || _editBox.Text == keepTyped) return;
            SetText(keepTyped, Math.Min(caret, keepTyped.Length));
        }

        private void ClearFilter() => SetFilter(null, null);

        public void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            // Pressing Enter with exactly one visible item selects it. The filter is then cleared
            // and the list closed either way.
            if (_combo.IsDropDownOpen && View is not null)
            {
                object? onlyMatch = OnlyMatch();
                if (onlyMatch is not null) _combo.SelectedItem = onlyMatch;
            }

            ClearFilter();
            _combo.IsDropDownOpen = false;
        }

        /// <summary>
        /// Returns the single item in the view, or null when the view has none or more than one.
        /// With two items, the loop returns null on reaching the second.
        /// </summary>
        private object? OnlyMatch()
        {
            ICollectionView? view = View;
            if (view is null) return null;

            object? found = null;
            foreach (object item in view)
            {
                if (found is not null) return null;
                found = item;
            }

            return found;
        }

        public void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change with no added items is a deselection and leaves the text alone.
            if (e.AddedItems.Count == 0) return;

            DisownWpfTextWrites();
            ClearFilter();
            ShowSelectedText();
            // The text is set now and again after data binding, because the combo can overwrite
            // the edit text later in the same dispatch.
            ShowSelectedTextSoon();
        }

        private bool _textCorrectionQueued;

        private void ShowSelectedTextSoon()
        {
            if (_textCorrectionQueued) return;
            _textCorrectionQueued = true;

            _combo.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
            {
                _textCorrectionQueued = false;
                // Skipped while the user is typing into a focused box with the list open, so their
                // filter text is not overwritten.
                if (_editBox is not null && _editBox.IsKeyboardFocusWithin
                    && !string.IsNullOrEmpty(_editBox.Text) && _combo.IsDropDownOpen)
                    return;

                ShowSelectedText();
            });
        }

        public void OnDropDownClosed(object sender, EventArgs e)
        {
            NoteListIsClosing();
            DisownWpfTextWrites();
            Settle();
            ShowSelectedTextSoon();
        }

        public void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) => Settle();

        /// <summary>
        /// Ends an edit. An empty box clears the selection when AllowsEmpty is set. Otherwise any
        /// partial typing is dropped and the selected item's text is shown.
        /// </summary>
        private void Settle()
        {
            if (_editBox is null)
            {
                ClearFilter();
                return;
            }

            // Read before ClearFilter, because clearing the filter can rewrite the box.
            string typed = _editBox.Text;

            ClearFilter();
            
            if (string.IsNullOrWhiteSpace(typed) && GetAllowsEmpty(_combo))
            {
                _combo.SelectedItem = null;
                return;
            }

            ShowSelectedText();
        }

        private void SetText(string text, int caret)
        {
            if (_editBox is null) return;
            // Marks the write so OnTextChanged ignores it. The caret is clamped to the new text
            // length.
            _settingText = true;
            try
            {
                _editBox.Text = text;
                _editBox.CaretIndex = Math.Clamp(caret, 0, text.Length);
            }
            finally
            {
                _settingText = false;
            }
        }

        private void ShowSelectedText()
        {
            if (_editBox is null) return;

            string text = TextOf(_combo.SelectedItem, _combo.DisplayMemberPath, _combo.ItemTemplate);
            // Leaving matching text untouched keeps the caret and selection where the user left
            // them.
            if (_editBox.Text == text) return;

            SetText(text, text.Length);
        }

        public void Release()
        {
            ClearFilter();

            if (_editBox is not null)
            {
                _editBox.TextChanged -= OnTextChanged;
                _editBox.PreviewMouseLeftButtonUp -= OnEditBoxClicked;
                _editBox.RemoveHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnEditBoxKeyDown));
            }

            _editBox = null;
        }
    }
    
    /// <summary>
    /// Blank input matches every item, and an item with empty text never matches non-blank input.
    /// Otherwise both sides go through the same Flatten before an ordinal substring test, so
    /// whatever folding Flatten applies affects both equally.
    /// </summary>
    public static bool Matches(string itemText, string typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return true;
        if (string.IsNullOrEmpty(itemText)) return false;

        return Flatten(itemText).Contains(Flatten(typed), StringComparison.Ordinal);
    }
    
    internal static string Flatten(string text) => AccentFoldedText.Flatten(text);

    public static string TextOf(object? item, string displayMemberPath)
        => TextOf(item, displayMemberPath, null);

    public static string TextOf(object? item, string displayMemberPath, DataTemplate? itemTemplate)
    {
        // Order of sources: a ContentControl container such as a ComboBoxItem is unwrapped to its
        // Content, then DisplayMemberPath is used if set, then the paths bound in the item
        // template, then Describe.
        if (item is null) return string.Empty;

        if (item is ContentControl container) item = container.Content;
        if (item is null) return string.Empty;

        if (!string.IsNullOrWhiteSpace(displayMemberPath))
            return ValueAt(item, displayMemberPath);

        if (itemTemplate is not null)
        {
            string fromTemplate = FromTemplate(item, itemTemplate);
            if (fromTemplate.Length > 0) return fromTemplate;
        }

        return Describe(item);
    }

    /// <summary>
    /// Walks a dotted path through public properties. A null value on the way gives an empty
    /// string. A name the current object lacks returns that object's ToString. For example,
    /// "Teacher.Name" reads Teacher, then its Name.
    /// </summary>
    private static string ValueAt(object item, string path)
    {
        object? current = item;
        foreach (string name in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current is null) return string.Empty;

            PropertyInfo? property = current.GetType().GetProperty(name);
            if (property is null) return current.ToString() ?? string.Empty;

            current = property.GetValue(current);
        }
        return current?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The properties whose bindings in an item template are taken as showing text.
    /// </summary>
    private static readonly DependencyProperty[] TextProperties =
    {
        TextBlock.TextProperty,
        Run.TextProperty,
        TextBox.TextProperty,
        ContentControl.ContentProperty,
        ContentPresenter.ContentProperty
    };
    
    /// <summary>
    /// Weakly keyed per template, so each template's content is loaded and walked once, and caching
    /// does not keep a template alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DataTemplate, string[]> TemplatePaths = new();

    /// <summary>
    /// Joins the non-empty values of the bound paths with single spaces. Paths giving "A1", "" and
    /// "Math" yield "A1 Math".
    /// </summary>
    private static string FromTemplate(object item, DataTemplate template)
    {
        string[] paths = PathsOf(template);
        if (paths.Length == 0) return string.Empty;

        var sb = new StringBuilder();
        foreach (string path in paths)
        {
            string value = ValueAt(item, path);
            if (value.Length == 0) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(value);
        }
        return sb.ToString();
    }

    internal static string[] PathsOf(DataTemplate template)
        => TemplatePaths.GetValue(template, ReadPaths);

    /// <summary>
    /// Any failure to load or walk the template gives no paths, and TextOf then falls back to
    /// Describe. Duplicate paths are dropped while their first order is kept.
    /// </summary>
    private static string[] ReadPaths(DataTemplate template)
    {
        var found = new List<string>();

        try
        {
            Walk(template.LoadContent(), found);
        }
        catch
        {
            return Array.Empty<string>();
        }

        var distinct = new List<string>();
        foreach (string path in found)
            if (!distinct.Contains(path, StringComparer.Ordinal)) distinct.Add(path);

        return distinct.ToArray();
    }

    private static void Walk(DependencyObject node, List<string> found)
    {
        foreach (DependencyProperty property in TextProperties)
        {
            Binding? binding = BindingOperations.GetBinding(node, property);
            string? path = binding?.Path?.Path;

            // A path of "." binds the whole item, so it names no property to read and is skipped.
            if (!string.IsNullOrWhiteSpace(path) && path != ".") found.Add(path);
        }

        // Inlines inside a TextBlock are walked as well, so Runs bound to text are found.
        if (node is TextBlock textBlock)
            foreach (Inline inline in textBlock.Inlines)
                Walk(inline, found);

        foreach (object child in LogicalTreeHelper.GetChildren(node))
            if (child is DependencyObject childNode) Walk(childNode, found);
    }
    
    /// <summary>
    /// An overridden ToString wins. Otherwise the first non-empty string property from the
    /// preferred names is used, matched case-insensitively, then any string property whose name
    /// ends in Name, Display or Title. Indexers are excluded. If none of these gives text, the
    /// result is empty.
    /// </summary>
    internal static string Describe(object item)
    {
        Type type = item.GetType();

        // A declaring type other than object means the item's type overrides ToString.
        if (type.GetMethod("ToString", Type.EmptyTypes)?.DeclaringType != typeof(object))
            return item.ToString() ?? string.Empty;

        List<PropertyInfo> properties = type.GetProperties()
            .Where(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0)
            .ToList();

        string[] preferred = { "Display", "DisplayName", "Name", "Title", "Label", "Text", "FullName" };
        for (int i = 0; i < preferred.Length; i++)
        {
            string name = preferred[i];
            var property = properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (property?.GetValue(item) is string value && value.Length > 0) return value;
        }

        foreach (PropertyInfo property in properties)
        {
            if (!property.Name.EndsWith("Name", StringComparison.Ordinal)
                && !property.Name.EndsWith("Display", StringComparison.Ordinal)
                && !property.Name.EndsWith("Title", StringComparison.Ordinal))
                continue;

            if (property.GetValue(item) is string value && value.Length > 0) return value;
        }

        return string.Empty;
    }
    
    /// <summary>
    /// A converter that gives its binding its own CollectionViewSource view. The view is cached by
    /// source reference, so the same collection returns the same view and a new collection gets a
    /// new one. Values that are not enumerable pass through. A converter taken over from the
    /// original binding runs first. ConvertBack does nothing.
    /// </summary>
    private sealed class PerControlView : IValueConverter
    {
        private readonly IValueConverter? _inner;
        private object? _source;
        private ICollectionView? _view;
        private CollectionViewSource? _viewSource;
        
        public ICollectionView? Wrap(object? value)
        {
            if (value is null) return null;
            if (ReferenceEquals(value, _source) && _view is not null) return _view;

            _source = value;
            _viewSource = new CollectionViewSource { Source = value };
            _view = _viewSource.View;
            return _view;
        }
        
        public PerControlView(IValueConverter? inner = null) => _inner = inner;

        public object? Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            object? converted = _inner is null ? value : _inner.Convert(value, targetType, parameter, culture);
            return converted is System.Collections.IEnumerable ? Wrap(converted) : converted;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
