/*
 * Builds the timetable matrix in code from the view model's days and slots, and keeps it in step
 * with that view model. The view model's collections and properties drive three passes. A change
 * to Slots rebuilds the whole grid and its day/slot cell index. A change to Entries repaints the
 * lesson cards into the existing cells. A change to AvailableSlotsForGroup re-tints the cells.
 * Palette rows and cards carry custom drag formats, and the cell drop handler turns these into
 * DropGroupAsync or ShiftDropGroupAsync calls. Edit and delete go through a shared context menu, a
 * double-click, and the view model's reload and delete methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalsaRen.Windows.ViewModels.Forms;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;
using ZalsaRen.Windows.Views.Forms;

namespace ZalsaRen.Windows.Views.Pages.Submodules.Academics;

/// <summary>
/// Timetable designer. The top row holds the day headers; the first column holds the
/// period/block names and times; every other cell is a day/slot drop target.
///
/// A group is dragged from the palette onto a cell (holding Shift uses the shift drop).
/// Existing entries can be dragged to another cell, double-clicked to edit, or edited and
/// deleted from their context menu. While a group is selected, the cells are tinted by availability.
///
/// The matrix is built in code whenever the slots change; the entries are then painted
/// into the cells afterwards.
/// </summary>
public partial class AcademicsTimeTablePage : UserControl
{
    /// <summary>
    /// The single source of days, day names, slots, entries and the selected group's availability
    /// sets; every pass reads it afresh rather than caching its values.
    /// </summary>
    private readonly AcademicsTimeTablePageViewModel _vm;

    /// <summary>Start position of the current drag (gesture detection).</summary>
    private Point _dragStart;
    /// <summary>
    /// Set while an entry drag is running, so that further mouse moves on the card do not start a
    /// second DoDragDrop; it is cleared after the drag, on mouse-up and on every new press.
    /// </summary>
    private bool _isDragging;

    /// <summary>During a palette drag: true when Shift was held at drag start (shift drop), false for the standard drop.</summary>
    private bool _isShiftDrag;

    /// <summary>
    /// The palette drag uses this format and an entry move uses the next one; EffectsFor and
    /// Cell_OnDrop test them in this order, so a payload carrying both would be treated as a group
    /// drop.
    /// </summary>
    private const string GroupDragFormat = "tt-group-id";
    private const string EntryDragFormat = "tt-entry-id";

    /// <summary>
    /// Every cell's stack panel, keyed with day and slot. The cells always exist, so the
    /// entries can be painted into the right one and rebuilt later without recreating anything.
    /// </summary>
    private readonly Dictionary<(int Day, long TimeSlotId), StackPanel> _cellPanels = new();

    /// <summary>The card currently marked as selected, so that only one stays highlighted.</summary>
    private Border? _selectedCardBorder;

    /// <summary>The entry whose card is currently marked as selected. Persists across repaints.</summary>
    private long? _selectedEntryId;

    /// <summary>Shared, frozen brushes per availability state (shared keeps the grid building cheap).</summary>
    private static readonly SolidColorBrush _availableCellBrush =
        new(Color.FromArgb(51, 46, 125, 50));   // soft green
    /// <summary>
    /// Each of these brushes is assigned to many cells at once, so it must never be mutated after
    /// the static constructor freezes it.
    /// </summary>
    private static readonly SolidColorBrush _occupiedCellBrush =
        new(Color.FromArgb(51, 245, 127, 23));  // soft orange
    private static readonly SolidColorBrush _blockedCellBrush =
        new(Color.FromArgb(34, 136, 0, 0));     // powder red

    /// <summary>
    /// Freezing makes the shared brushes read-only, so assigning one to any number of cells cannot
    /// let a change on one cell alter the others.
    /// </summary>
    static AcademicsTimeTablePage()
    {
        _availableCellBrush.Freeze();
        _occupiedCellBrush.Freeze();
        _blockedCellBrush.Freeze();
    }

    /// <summary>
    /// Wires the refresh passes. Entry changes only repaint cards, while slot changes need a full
    /// rebuild, because rows and cell panels are keyed by slot. Both go through the coalescing
    /// queue methods, so a burst of collection events costs one pass.
    /// </summary>
    public AcademicsTimeTablePage(AcademicsTimeTablePageViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        _vm.Entries.CollectionChanged += (_, __) => QueuePaintEntries();
        _vm.Slots.CollectionChanged += (_, __) => QueueRebuildGrid();
        _vm.PropertyChanged += (_, e) =>
        {
            // Only this property triggers a re-tint. The tint itself also reads SelectedGroup and
            // OccupiedSlotsForGroup as they are at the moment it runs.
            if (e.PropertyName == nameof(AcademicsTimeTablePageViewModel.AvailableSlotsForGroup))
                Dispatcher.BeginInvoke(PaintCellAvailability);
        };

        // The first build happens on Loaded. If the viewport has no size yet, ComputeColumnWidth
        // and ComputeRowHeight fall back to the minimum sizes, and the deferred SizeChanged pass
        // then stretches the cells.
        Loaded += (_, __) => RebuildGrid();
        // Re-size the matrix to fill the scroll viewport whenever its size changes.
        // Deferred so the new viewport size is in place.
        DesignerScrollViewer.SizeChanged += (_, __) =>
            Dispatcher.BeginInvoke(UpdateCellSizes);
    }

    // Background repaints — flags stop rapid event bursts from queuing up many rebuilds/paints.
    private int _paintQueued;
    /// <summary>
    /// 0 means nothing is pending and 1 means a dispatcher call is already queued;
    /// Interlocked.Exchange reads and sets the flag in one step.
    /// </summary>
    private int _rebuildQueued;

    /// <summary>
    /// Exchange returns the old flag, so only the first call of a burst queues work. For example, a
    /// Clear followed by twenty Adds queues one PaintEntries. The flag is cleared before painting,
    /// so a change made during the paint queues a fresh one.
    /// </summary>
    private void QueuePaintEntries()
    {
        if (Interlocked.Exchange(ref _paintQueued, 1) == 1) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref _paintQueued, 0);
            PaintEntries();
        });
    }

    /// <summary>
    /// The same coalescing as QueuePaintEntries, with its own flag. RebuildGrid ends by painting
    /// entries, so a paint still queued behind it simply repaints the same cards.
    /// </summary>
    private void QueueRebuildGrid()
    {
        if (Interlocked.Exchange(ref _rebuildQueued, 1) == 1) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref _rebuildQueued, 0);
            RebuildGrid();
        });
    }

    // The matrix: first column = period/block names, first row = day headers.
    // Every cell has its own stack panel to paint entries into.
    private const double LabelColWidth = 100;   // period/block name column
    /// <summary>
    /// Lower bounds for the stretched sizes; below them the scroll viewer scrolls instead of
    /// shrinking the cells.
    /// </summary>
    private const double MinCellWidth = 110;    // minimum day column width
    private const double HeaderRowHeight = 34;  // day-header row
    private const double MinCellHeight = 56;    // minimum assignment row height
    private const double GridMargin = 24;       // outer margin subtracted when fitting the viewport

    /// <summary>
    /// Lays out column 0 for labels, columns 1 to Days.Count for days, row 0 for headers and rows 1
    /// to Slots.Count for slots. Everything is discarded first, including the cell index, so cards
    /// and tints from the old grid never survive. DayNames is indexed by position, so it needs at
    /// least as many items as Days.
    /// </summary>
    private void RebuildGrid()
    {
        DesignerGrid.Children.Clear();
        DesignerGrid.RowDefinitions.Clear();
        DesignerGrid.ColumnDefinitions.Clear();
        _cellPanels.Clear();

        // With no slots the grid is left with no rows or columns at all; PaintEntries and
        // UpdateCellSizes both check for this case.
        if (_vm.Slots.Count == 0) return;

        DesignerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColWidth) });

        // Stretch the day columns / assignment rows to fill the viewport, so the matrix
        // spreads onto larger screens instead of hugging a fixed size — minimum widths keep
        // it readable on narrower windows (where it scrolls instead).
        double columnWidth = ComputeColumnWidth();
        for (int d = 0; d < _vm.Days.Count; d++)
            DesignerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columnWidth) });

        DesignerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(HeaderRowHeight) });
        double rowHeight = ComputeRowHeight();
        for (int s = 0; s < _vm.Slots.Count; s++)
            DesignerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(rowHeight) });

        // Day header in the top row.
        for (int d = 0; d < _vm.Days.Count; d++)
        {
            var cell = new TextBlock
            {
                Text = _vm.DayNames[d],
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // MaterialDesignBody adapts to either theme.
            cell.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
            Grid.SetRow(cell, 0);
            // The column is offset by one because column 0 is the label column.
            Grid.SetColumn(cell, d + 1);
            DesignerGrid.Children.Add(cell);
        }

        // One full-width row per assignment: label (period/block) + a cell for every day.
        for (int s = 0; s < _vm.Slots.Count; s++)
        {
            var slot = _vm.Slots[s];

            var labelPanel = new StackPanel { Margin = new Thickness(4) };
            var nameText = new TextBlock { Text = slot.Name, FontWeight = FontWeights.SemiBold, FontSize = 11 };
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
            labelPanel.Children.Add(nameText);
            // The two times are joined as they stand, with no formatting applied here.
            var timeText = new TextBlock { Text = slot.StartTime + " – " + slot.EndTime, FontSize = 10 };
            timeText.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBodyLight");
            labelPanel.Children.Add(timeText);
            Grid.SetRow(labelPanel, s + 1);
            Grid.SetColumn(labelPanel, 0);
            DesignerGrid.Children.Add(labelPanel);

            for (int d = 0; d < _vm.Days.Count; d++)
            {
                // The key uses the day value from Days, not the loop index, and the slot's Id.
                // This matches the DayOfWeek and TimeSlotId that PaintEntries looks up. If two
                // slots share an Id, the later row's panel replaces the earlier one in the index.
                var holder = new StackPanel { Margin = new Thickness(1) };
                _cellPanels[(_vm.Days[d], slot.Id)] = holder;

                // The Tag tells the drag and drop handlers which day and slot the cell stands for.
                // The holder panel is the Child, which lets PaintCellAvailability reach this
                // Border through panel.Parent.
                var cell = new Border
                {
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(4),
                    AllowDrop = true,
                    Tag = new CellTag(_vm.Days[d], slot.Id),
                    Child = holder,
                };
                SetNormalBackground(cell);
                cell.Drop += Cell_OnDrop;
                cell.DragEnter += Cell_OnDragEnter;
                cell.DragLeave += Cell_OnDragLeave;
                cell.DragOver += Cell_OnDragOver;

                Grid.SetRow(cell, s + 1);
                Grid.SetColumn(cell, d + 1);
                DesignerGrid.Children.Add(cell);
            }
        }

        // The old cards went away with the old panels, so the entries must be painted again into
        // the new ones.
        PaintEntries();
    }

    /// <summary>
    /// The day-column width that makes the matrix fill its scroll viewport: the viewport width
    /// minus the label column and the grid's outer margin, split evenly across the days, but never below <see cref="MinCellWidth"/>.
    /// </summary>
    private double ComputeColumnWidth()
    {
        // For example, a 1024 px viewport with 5 days gives (1024 − 100 − 24) / 5 = 180. A 700 px
        // viewport with 6 days gives 96, which is raised to 110.
        double viewport = DesignerScrollViewer.ViewportWidth;
        if (viewport <= 0 || _vm.Days.Count == 0) return MinCellWidth;
        return Math.Max(MinCellWidth, (viewport - LabelColWidth - GridMargin) / _vm.Days.Count);
    }

    /// <summary>
    /// The assignment-row height that makes the matrix fill its scroll viewport vertically,
    /// never below <see cref="MinCellHeight"/> (where it scrolls).
    /// </summary>
    private double ComputeRowHeight()
    {
        // For example, a 600 px viewport with 8 slots gives (600 − 34 − 24) / 8 = 67.75. With 12
        // slots it gives 45.2, which is raised to 56.
        double viewport = DesignerScrollViewer.ViewportHeight;
        if (viewport <= 0 || _vm.Slots.Count == 0) return MinCellHeight;
        return Math.Max(MinCellHeight, (viewport - HeaderRowHeight - GridMargin) / _vm.Slots.Count);
    }

    /// <summary>
    /// Re-sizes existing cells to re-fill the viewport. Checks the row/column count
    /// (1 label column + days, 1 header row + slots), so it is safe to call any time.
    /// </summary>
    private void UpdateCellSizes()
    {
        // Fewer than two columns means no grid has been built yet.
        if (_vm.Slots.Count == 0 || DesignerGrid.ColumnDefinitions.Count < 2) return;
        double columnWidth = ComputeColumnWidth();
        double rowHeight = ComputeRowHeight();
        // Both loops are bounded by the view model count and by the built definitions. A Slots or
        // Days change whose rebuild is still queued therefore cannot index past the grid.
        for (int d = 0; d < _vm.Days.Count && d + 1 < DesignerGrid.ColumnDefinitions.Count; d++)
            DesignerGrid.ColumnDefinitions[d + 1].Width = new GridLength(columnWidth);
        for (int s = 0; s < _vm.Slots.Count && s + 1 < DesignerGrid.RowDefinitions.Count; s++)
            DesignerGrid.RowDefinitions[s + 1].Height = new GridLength(rowHeight);
    }

    /// <summary>
    /// Rebuilds every card from Entries. Cards that share a day and slot stack vertically in the
    /// cell. The old card borders are thrown away, so the selected border reference is dropped, but
    /// the selected id survives and marks the matching new card.
    /// </summary>
    private void PaintEntries()
    {
        foreach (var panel in _cellPanels.Values)
            panel.Children.Clear();
        _selectedCardBorder = null;

        if (_vm.Slots.Count == 0) return;   // no time slots configured yet

        foreach (var card in _vm.Entries)
        {
            // Entries whose day and slot have no cell in the current grid are silently not drawn.
            if (!_cellPanels.TryGetValue((card.DayOfWeek, card.TimeSlotId), out var panel))
                continue;

            long cardId = card.Id;
            // True only when an id is selected and it equals this card's id.
            bool isSelectedCard = _selectedEntryId is { } sid && cardId == sid;

            // A conflict always shows red, whatever the card's own colour. Otherwise the card's
            // colour is used, and it falls back to the default blue when it cannot be converted.
            var bg = card.HasConflict ? TryBrush("#D32F2F", "#D32F2F") : TryBrush(card.Color, "#1976D2");

            var cardBorder = new Border
            {
                Margin = new Thickness(0, 0, 0, 2),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 3, 5, 3),
                Background = bg,
                Tag = new EntryTag(card),
                Cursor = Cursors.Hand,
            };

            if (isSelectedCard)
            {
                ApplySelectedStyle(cardBorder, true);
                _selectedCardBorder = cardBorder;
            }

            var cardContent = new StackPanel();
            cardContent.Children.Add(new TextBlock
            {
                Text = card.GroupCode,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (!string.IsNullOrWhiteSpace(card.Model.SubjectName))
            {
                cardContent.Children.Add(new TextBlock
                {
                    Text = card.SubjectName,
                    FontSize = 10,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            if (!string.IsNullOrWhiteSpace(card.ScheduledTeacherName))
            {
                cardContent.Children.Add(new TextBlock
                {
                    Text = card.ScheduledTeacherName,
                    FontSize = 10,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            if (!string.IsNullOrWhiteSpace(card.RoomName))
            {
                cardContent.Children.Add(new TextBlock
                {
                    Text = "@ " + card.RoomName,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)),
                });
            }
            // Default tooltip; for joint lessons it is replaced further down by the joint warning,
            // which leaves out the teacher line.
            cardBorder.ToolTip = string.IsNullOrWhiteSpace(card.ScheduledTeacherFullName)
                ? card.GroupName
                : $"{card.GroupName}\nTaken by {card.ScheduledTeacherFullName}";

            // A joint lesson (one teacher taking several classes together) — moving or
            // deleting it here affects all of its classes.
            if (card.IsJoint)
            {
                cardContent.Children.Add(new TextBlock
                {
                    Text = $"⇄ joint · {card.JointClassCount} classes",
                    FontSize = 9,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromArgb(238, 255, 255, 255)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                cardBorder.ToolTip = $"{card.GroupName}\nTaught jointly to {card.JointClassCount} classes. " +
                    "Moving or deleting it here affects all of them.";
            }

            cardBorder.Child = cardContent;
            // Press selects the card or opens it on a double-click, move starts a drag past the
            // threshold, and release clears the drag flag.
            cardBorder.MouseLeftButtonDown += Entry_OnMouseLeftButtonDown;
            cardBorder.MouseMove += Entry_OnMouseMove;
            cardBorder.MouseLeftButtonUp += Entry_OnMouseLeftButtonUp;
            // One menu instance serves every card; which card it acts on is resolved when it
            // opens.
            cardBorder.ContextMenu = CardContextMenu;
            panel.Children.Add(cardBorder);
        }
    }

    // Timetable-card context menu. Built lazily once and shared by all cards:
    // PlacementTarget carries the right-clicked card, which is resolved into _menuCard on Opened.
    private ContextMenu? _cardContextMenu;
    /// <summary>
    /// Set on each menu opening, and null when the target is not a card border. The click handlers
    /// copy it into a local before awaiting, so a later opening cannot swap the card mid-operation.
    /// </summary>
    private TimetableEntryCardVm? _menuCard;

    /// <summary>
    /// Built on the first card's paint and reused for all cards after that.
    /// </summary>
    private ContextMenu CardContextMenu => _cardContextMenu ??= BuildCardContextMenu();

    private ContextMenu BuildCardContextMenu()
    {
        var menu = new ContextMenu();
        // PlacementTarget is the card border that was right-clicked; its EntryTag supplies the
        // card.
        menu.Opened += (_, __) =>
            _menuCard = (menu.PlacementTarget as Border)?.Tag is EntryTag tag ? tag.Card : null;

        var edit = new MenuItem { Header = "Edit entry" };
        edit.Click += async (_, __) =>
        {
            var card = _menuCard;
            if (card is null) return;
            // A new edit view model is taken from the app's service provider each time, and loaded
            // before the modal window opens. GetRequiredService throws if none is registered.
            var editVm = App.Services.GetRequiredService<TimetableEntryEditViewModel>();
            await editVm.LoadForEntryAsync(card.Model);
            var dlg = new TimetableEntryEditWindow(editVm) { Owner = Window.GetWindow(this) };
            // Only a confirmed dialog reloads the entries. The reload passes false, the same value
            // that the double-click path passes by name as fetchFromServer. The Entries change
            // then queues a repaint.
            if (dlg.ShowDialog() == true)
                await _vm.LoadEntriesAsync(false);
        };

        var delete = new MenuItem { Header = "Delete entry" };
        delete.Click += async (_, __) =>
        {
            var card = _menuCard;
            if (card is null) return;
            // Joint lessons get the longer warning, because the view model deletes them for every
            // class taking them.
            string warning = card.IsJoint
                ? $"\"{card.GroupName}\" is taught jointly to {card.JointClassCount} classes.\n\n" +
                  $"Deleting it here removes it from all of their timetables. Continue?"
                : $"Delete this entry for \"{card.GroupName}\"?";
            // Anything but Yes, including closing the box, leaves the entry alone.
            if (MessageBox.Show(warning, "Confirm Delete",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                await _vm.DeleteEntryAsync(card.Id);
        };

        menu.Items.Add(edit);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// Re-tints every cell through its holder's parent Border. The cell index is keyed by day and
    /// slot, so each key can be checked against the group's occupied and available sets.
    /// </summary>
    private void PaintCellAvailability()
    {
        foreach (var kvp in _cellPanels)
        {
            var (day, slotId) = kvp.Key;
            var panel = kvp.Value;
            if (panel.Parent is Border cell)
                ApplyCellBackground(cell, day, slotId);
        }
    }

    /// <summary>No group selected: cells stay in the normal theme colour.</summary>
    private void SetNormalBackground(Border cell)
    {
        cell.SetResourceReference(Border.BackgroundProperty, "MaterialDesignCardBackground");
    }

    /// <summary>
    /// Validation visualisation while a group is selected: orange where the slot is occupied
    /// for it, green where it fits, powder red where it is blocked.
    /// </summary>
    private void ApplyCellBackground(Border cell, int day, long slotId)
    {
        // The checks run in a fixed order. With no selected group the cell keeps the theme colour.
        // Occupied beats available, so a slot found in both sets shows orange. A slot in neither
        // set shows as blocked.
        if (_vm.SelectedGroup is null)
        {
            SetNormalBackground(cell);
        }
        else if (_vm.OccupiedSlotsForGroup.Contains((day, slotId)))
        {
            cell.Background = _occupiedCellBrush;
        }
        else if (_vm.AvailableSlotsForGroup.Contains((day, slotId)))
        {
            cell.Background = _availableCellBrush;
        }
        else
        {
            cell.Background = _blockedCellBrush;
        }
    }

    /// <summary>
    /// A null border is ignored, so the very first selection can clear the previous card when there
    /// is none.
    /// </summary>
    private static void ApplySelectedStyle(Border? b, bool selected)
    {
        if (b is null) return;
        b.BorderBrush = selected ? Brushes.White : Brushes.Transparent;
        b.BorderThickness = new Thickness(selected ? 2 : 0);
    }

    /// <summary>
    /// BrushConverter parses colour strings such as "#1976D2". If converting the given value
    /// throws, the fallback is converted instead. That second conversion has no catch, so the
    /// fallback must always be a valid colour.
    /// </summary>
    private static Brush TryBrush(string? hex, string fallback)
    {
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(hex)!;
        }
        catch
        {
            return (Brush)new BrushConverter().ConvertFromString(fallback)!;
        }
    }

    // ── Group search ─────────────────────────────────────────────────────

    private void ToggleSearch_OnClick(object sender, RoutedEventArgs e)
    {
        // Acts only when the search is expanded at the moment the click is handled. The focus is
        // queued at Input priority so it runs after the current click, and the caret goes to the
        // end of the existing text.
        if (DataContext is not AcademicsTimeTablePageViewModel vm || !vm.IsSearchExpanded) return;
        _ = Dispatcher.InvokeAsync(() =>
        {
            GroupSearchBox.Focus();
            GroupSearchBox.CaretIndex = GroupSearchBox.Text.Length;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    // ── Palette drag (group) ─────────────────────────────────────────────

    private void GroupsListBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The preview event records the start point before the ListBox handles the press and
        // selects the row.
        _dragStart = e.GetPosition(null);
    }

    private void GroupsListBox_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var delta = _dragStart - e.GetPosition(null);
        // The drag starts only once the pointer has moved past the system drag distance on either
        // axis, so ordinary clicks still just select a row.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // The dragged group is the selected row, not the item under the pointer.
        if (GroupsListBox.SelectedItem is not PaletteRowVm row) return;

        // Shift is read once at drag start and kept in a field. Cell_OnDrop reads it before its
        // first await, while DoDragDrop is still blocking here, and the field is reset only after
        // DoDragDrop returns.
        _isShiftDrag = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // The payload carries the group id and an optional teacher id, which are passed to the
        // drop call as they are.
        var data = new DataObject(GroupDragFormat,
            new GroupDrag(row.GroupId, row.TeacherId));
        DragDrop.DoDragDrop(GroupsListBox, data, DragDropEffects.Copy);
        _isShiftDrag = false;
    }

    // ── Entry drag (moving an existing card) ─────────────────────────────

    private async void Entry_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Every press resets the drag state, so a leftover flag from an interrupted drag cannot
        // block the next one.
        _dragStart = e.GetPosition(null);
        _isDragging = false;

        if (sender is Border b && b.Tag is EntryTag tag)
        {
            // The first press of a double-click has already run the selection branch, so the
            // second press only opens the editor.
            if (e.ClickCount == 2)
            {
                // Double-click: open the entry for editing instead of (only) selecting it.
                e.Handled = true; // suppress the second mouse-down's selection
                var editVm = App.Services.GetRequiredService<TimetableEntryEditViewModel>();
                await editVm.LoadForEntryAsync(tag.Card.Model);
                var dlg = new TimetableEntryEditWindow(editVm)
                {
                    Owner = Window.GetWindow(this),
                };
                if (dlg.ShowDialog() == true)
                    await _vm.LoadEntriesAsync(useLoader: false);
            }
            else
            {
                // Only one card stays highlighted. The previous border loses its frame, and the id
                // is stored so the selection survives the next repaint.
                ApplySelectedStyle(_selectedCardBorder, false);
                _selectedEntryId = tag.Card.Id;
                ApplySelectedStyle(b, true);
                _selectedCardBorder = b;
            }
        }
    }

    private void Entry_OnMouseMove(object sender, MouseEventArgs e)
    {
        // No drag starts while one is already running, or without the left button held.
        if (e.LeftButton != MouseButtonState.Pressed || _isDragging) return;
        var delta = _dragStart - e.GetPosition(null);
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (sender is not Border b || b.Tag is not EntryTag tag) return;

        _isDragging = true;
        // The card is dimmed while DoDragDrop blocks. It is restored afterwards, even if a repaint
        // has already replaced the card.
        b.Opacity = 0.45;
        // Only the entry id travels; the drop side looks the entry up again in Entries.
        var data = new DataObject(EntryDragFormat, tag.Card.Id);
        DragDrop.DoDragDrop(b, data, DragDropEffects.Move);
        b.Opacity = 1.0;
        _isDragging = false;
    }

    private void Entry_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
    }

    // ── Drop on a grid cell ──────────────────────────────────────────────

    private static DragDropEffects EffectsFor(DragEventArgs e)
    {
        // Copy for a group, Move for an existing entry, and None for anything else, which refuses
        // the drop.
        if (e.Data.GetDataPresent(GroupDragFormat)) return DragDropEffects.Copy;
        if (e.Data.GetDataPresent(EntryDragFormat)) return DragDropEffects.Move;
        return DragDropEffects.None;
    }

    private static void Cell_OnDragOver(object sender, DragEventArgs e)
    {
        // This runs on every pointer move over the cell, so the effect always matches the payload.
        e.Effects = EffectsFor(e);
        e.Handled = true;
    }

    private void Cell_OnDragEnter(object sender, DragEventArgs e)
    {
        e.Effects = EffectsFor(e);
        e.Handled = true;
        // A new highlight brush is made on each enter; DragLeave puts back the availability tint.
        if (sender is Border b)
            b.Background = new SolidColorBrush(Color.FromArgb(85, 33, 150, 243));
    }

    private void Cell_OnDragLeave(object sender, DragEventArgs e)
    {
        // Restores the tint for this cell's day and slot from the view model's current sets.
        if (sender is Border b && b.Tag is CellTag ct)
            ApplyCellBackground(b, ct.Day, ct.TimeSlotId);
    }

    /// <summary>
    /// Sends group drops to the shift or standard view model call and entry drops to a move. The
    /// view model's collection changes then trigger the repaint.
    /// </summary>
    private async void Cell_OnDrop(object sender, DragEventArgs e)
    {
        if (sender is not Border b || b.Tag is not CellTag ct) return;
        // The cell goes back to the theme colour; any availability tint returns on the next
        // PaintCellAvailability.
        SetNormalBackground(b);

        if (e.Data.GetDataPresent(GroupDragFormat))
        {
            // A group payload of the wrong type ends the drop with nothing done.
            if (e.Data.GetData(GroupDragFormat) is not GroupDrag drag) return;
            if (_isShiftDrag)
                await _vm.ShiftDropGroupAsync(drag.GroupId, ct.Day, ct.TimeSlotId, drag.TeacherId);
            else
                await _vm.DropGroupAsync(teachingGroupId: drag.GroupId, day: ct.Day, timeSlotId: ct.TimeSlotId,
                    teacherId: drag.TeacherId);
        }
        else if (e.Data.GetDataPresent(EntryDragFormat))
        {
            // An entry move is sent as a drop with group id 0 plus the existing entry id.
            long entryId = (long)e.Data.GetData(EntryDragFormat);
            // Ignore entries that are no longer on the board.
            var card = _vm.Entries.FirstOrDefault(c => c.Id == entryId);
            if (card is null) return;
            await _vm.DropGroupAsync(teachingGroupId: 0, day: ct.Day, timeSlotId: ct.TimeSlotId, movingEntryId: entryId);
        }
    }

    /// <summary>
    /// Records give value equality; CellTag is read by the drag-leave and drop handlers, and
    /// EntryTag by the menu and the card mouse handlers.
    /// </summary>
    private sealed record CellTag(int Day, long TimeSlotId);
    private sealed record EntryTag(TimetableEntryCardVm Card);
    private sealed record GroupDrag(long GroupId, long? TeacherId);
}
