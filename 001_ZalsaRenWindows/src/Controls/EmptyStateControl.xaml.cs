/*
 * Provides a placeholder panel with an icon, a title, an optional hint line and up to two optional
 * buttons, all driven by dependency properties that the XAML binds to by element name. The hint
 * line's visibility comes from the read-only HasHint flag, which is recomputed whenever Hint
 * changes. Both buttons stay collapsed until their Show flags are set, and each runs the command
 * bound to it.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalsaRen.Windows.Controls;

/// <summary>
/// Reusable empty-state panel. Shown when a view has no data to display.
///
/// Bind <see cref="Visibility"/> on the host (or use a trigger) to e.g.
/// <c>!HasItems</c>.
/// </summary>
public partial class EmptyStateControl : UserControl
{
    /// <summary>
    /// Defaults when the host sets nothing: the TableEmpty icon, an empty title and hint, a Refresh
    /// action icon, both buttons hidden and no commands.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(PackIconKind),
            typeof(EmptyStateControl), new PropertyMetadata(PackIconKind.TableEmpty));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string),
            typeof(EmptyStateControl), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string),
            typeof(EmptyStateControl), new PropertyMetadata(string.Empty, OnHintChanged));

    /// <summary>
    /// Registered read-only, so only this class can change it, through the key; other code can
    /// still read HasHintProperty and bind to it.
    /// </summary>
    private static readonly DependencyPropertyKey HasHintKey =
        DependencyProperty.RegisterReadOnly(nameof(HasHint), typeof(bool),
            typeof(EmptyStateControl), new PropertyMetadata(false));

    public static readonly DependencyProperty HasHintProperty = HasHintKey.DependencyProperty;

    /// <summary>
    /// The XAML converts this through BooleanToVisibilityConverter, so false collapses the action
    /// button entirely instead of leaving an empty gap.
    /// </summary>
    public static readonly DependencyProperty ShowActionProperty =
        DependencyProperty.Register(nameof(ShowAction), typeof(bool),
            typeof(EmptyStateControl), new PropertyMetadata(false));

    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(nameof(ActionText), typeof(string),
            typeof(EmptyStateControl), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionIconProperty =
        DependencyProperty.Register(nameof(ActionIcon), typeof(PackIconKind),
            typeof(EmptyStateControl), new PropertyMetadata(PackIconKind.Refresh));

    /// <summary>
    /// The button follows the command's CanExecute for its enabled state; with no command it is
    /// clickable but does nothing.
    /// </summary>
    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(nameof(ActionCommand), typeof(ICommand),
            typeof(EmptyStateControl), new PropertyMetadata(null));

    /// <summary>
    /// The clear button's label is fixed in the XAML; only its visibility and its command can be
    /// configured here.
    /// </summary>
    public static readonly DependencyProperty ShowClearProperty =
        DependencyProperty.Register(nameof(ShowClear), typeof(bool),
            typeof(EmptyStateControl), new PropertyMetadata(false));

    public static readonly DependencyProperty ClearCommandProperty =
        DependencyProperty.Register(nameof(ClearCommand), typeof(ICommand),
            typeof(EmptyStateControl), new PropertyMetadata(null));

    public EmptyStateControl()
    {
        InitializeComponent();
    }

    /// <summary>MaterialDesign icon shown above the title.</summary>
    public PackIconKind Icon
    {
        get => (PackIconKind)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Main heading text (e.g. "چیز قابل نمایشی وجود ندارد").</summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Secondary descriptive line under the title. Empty by default —
    /// the control collapses to spare space. Supply your own copy when
    /// the empty state needs extra context (initial load, errors, …).
    /// </summary>
    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    /// <summary>True when there's actual hint text — handy for triggers.</summary>
    public bool HasHint => (bool)GetValue(HasHintProperty);

    /// <summary>
    /// Runs on every Hint change. A hint of "Try later" gives true and shows the line, while null,
    /// "" or "   " gives false and the line stays collapsed by the style's default setter.
    /// </summary>
    private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((EmptyStateControl)d).SetValue(HasHintKey,
            !string.IsNullOrWhiteSpace(e.NewValue as string));
    }

    /// <summary>
    /// Show the optional action button (retry, filter launcher, …).
    /// Off by default — empty states are often purely informational.
    /// </summary>
    public bool ShowAction
    {
        get => (bool)GetValue(ShowActionProperty);
        set => SetValue(ShowActionProperty, value);
    }

    /// <summary>Label rendered on the action button (e.g. "نمایش دوباره").</summary>
    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    /// <summary>Optional icon shown to the left of the action label.</summary>
    public PackIconKind ActionIcon
    {
        get => (PackIconKind)GetValue(ActionIconProperty);
        set => SetValue(ActionIconProperty, value);
    }

    /// <summary>Command fired when the action button is pressed.</summary>
    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    /// <summary>
    /// Shows a secondary "Clear filters" button. Off by default —
    /// largely useful when the filter panel is visible above the
    /// empty state.
    /// </summary>
    public bool ShowClear
    {
        get => (bool)GetValue(ShowClearProperty);
        set => SetValue(ShowClearProperty, value);
    }

    /// <summary>Command fired when the clear button is pressed.</summary>
    public ICommand? ClearCommand
    {
        get => (ICommand?)GetValue(ClearCommandProperty);
        set => SetValue(ClearCommandProperty, value);
    }
}
