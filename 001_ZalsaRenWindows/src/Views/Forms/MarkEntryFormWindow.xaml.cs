/*
 * Builds a mark-entry grid when the window loads: after the four XAML columns it adds one template
 * column per selected exam, bound by position to each row's ExamMarks list, then a read-only grade
 * column. Grid events keep the current cell inside the exam range and put it straight into edit
 * mode. The first typed key travels through _pendingInput into the edit TextBox. Each keystroke is
 * checked against the exam total to paint a red border and tooltip, while Enter, arrows and Tab
 * commit the cell and move on, wrapping between rows. When the view model raises
 * MarkWindowsLoaded, exams it reports as shut become read-only columns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics;

namespace ZalsaRen.Windows.Views.Forms;

public partial class MarkEntryFormWindow : Window
{
    /// <summary>
    /// Set once in the constructor. GradeColIndex reads SelectedExams.Count live, so with 3 exams
    /// the exam columns are 4, 5 and 6 and the grade column is 7; this matches the built columns
    /// only while that count stays as it was when BuildExamColumns ran.
    /// </summary>
    private MarkEntryFormViewModel _vm;

    // The first four columns are declared in XAML.  Dynamic exam columns are
    // appended after them, so all exam column indexes are offset by this constant.
    private const int StaticColCount = 4;

    // Each exam contributes one column to the grid.
    private const int ColsPerExam = 1;

    // Index of the grade column, which follows the exam columns.
    // Computed dynamically so it's always correct regardless of exam count.
    private int GradeColIndex => StaticColCount + _vm.SelectedExams.Count;

    // Holds the key the user typed before edit mode was active, so the first
    // keystroke is not lost when exam cells enter edit mode.
    private string _pendingInput = string.Empty;

    // Tracks which DataGridColumn object belongs to which exam (by ExamId).
    private readonly Dictionary<DataGridColumn, long> _examOfColumn = [];

    public MarkEntryFormWindow(MarkEntryFormViewModel vm)
    {
        InitializeComponent();

        _vm = vm;
        DataContext = vm;

        vm.CloseRequested        += (_, _) => Close();
        // Dispatcher.Invoke runs LockShutColumns on the window's thread, since column headers and
        // IsReadOnly belong to UI objects. It only affects columns already recorded in
        // _examOfColumn, so it has effect only once OnLoaded has built them.
        vm.MarkWindowsLoaded     += (_, _) => Dispatcher.Invoke(LockShutColumns);
        // Commits the whole row and leaves edit mode, so any mark still sitting in an editing
        // TextBox is pushed to its cell view model.
        vm.CommitEditRequested   += (_, _) => MarksGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        Loaded += OnLoaded;
    }

    // ------------------------------------------------------------------ //
    //  Setup
    // ------------------------------------------------------------------ //

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Columns are built before the handlers below are attached, so their index checks against
        // GradeColIndex see the final layout.
        BuildExamColumns();

        // Selecting a row moves to the first mark cell and starts editing
        MarksGrid.SelectionChanged += MarksGrid_SelectionChanged;

        // Start editing when the current cell moves onto a mark cell
        MarksGrid.CurrentCellChanged += MarksGrid_CurrentCellChanged;

        // Start editing when a printable key is pressed on a mark cell
        MarksGrid.PreviewTextInput   += MarksGrid_PreviewTextInput;
    }

    // ------------------------------------------------------------------ //
    //  Dynamic exam column creation
    // ------------------------------------------------------------------ //

    private void BuildExamColumns()
    {
        // Remove any dynamic exam columns left from a previously loaded context.
        while (MarksGrid.Columns.Count > StaticColCount)
            MarksGrid.Columns.RemoveAt(MarksGrid.Columns.Count - 1);

        // Exam i becomes grid column StaticColCount + i, the same position used in the
        // ExamMarks[i] bindings of both templates.
        for (int i = 0; i < _vm.SelectedExams.Count; i++)
        {
            var exam      = _vm.SelectedExams[i];
            // The index is passed by value into both template builders, and their handlers capture
            // their own parameter, so each column keeps its own exam position.
            int capturedI = i;

            // The header puts the exam name over its total, and the 0.## format trims zeros: a
            // total of 100 shows "/100", and 50.5 shows "/50.5".
            var col = new DataGridTemplateColumn
            {
                Header       = $"{exam.Display}\n/{exam.ExamTotal:0.##}",
                Width        = new DataGridLength(88),
                IsReadOnly   = false,
                CellTemplate        = CreateMarkDisplayTemplate(capturedI),
                CellEditingTemplate = CreateMarkEditTemplate(capturedI),
            };
            // FindResource throws when the key cannot be found, so MarkCellStyle must be reachable
            // from this window.
            col.CellStyle = (Style)FindResource("MarkCellStyle");

            // The key is the column instance itself, which is how LockShutColumns finds the column
            // for an exam id.
            _examOfColumn[col] = exam.ExamId;
            MarksGrid.Columns.Add(col);
        }

        // Append the grade column
        var gradeCol = new DataGridTemplateColumn
        {
            Header     = FindResource("MarkEntry_Col_AvgGrade") as string ?? "Grade",
            Width      = new DataGridLength(72),
            IsReadOnly = true,
            CellTemplate = CreateAverageGradeTemplate()
        };
        // ReadOnlyCellStyle is looked up the same way and must also exist.
        gradeCol.CellStyle = (Style)FindResource("ReadOnlyCellStyle");
        MarksGrid.Columns.Add(gradeCol);
    }

    /// <summary>
    /// Marks all exam columns whose deadline has passed as read-only and appends
    /// the "closed" sub-label to every shut column header.
    /// </summary>
    private void LockShutColumns()
    {
        // Falls back to "closed" when the resource is missing or is not a string.
        string closedLabel = FindResource("MarkEntry_Form_Deadline_ColumnClosed") as string ?? "closed";

        foreach (var (col, examId) in _examOfColumn)
        {
            // The shut check belongs to the view model; columns of open exams are left untouched.
            if (!_vm.IsExamShut(examId)) continue;

            // Once IsReadOnly is set, the grid will not put these cells into edit mode, even when
            // the navigation handlers call BeginEdit on them.
            col.IsReadOnly = true;

            // Append the closed sub-label after the exam name, once.
            if (col.Header is string header && !header.Contains(closedLabel))
                col.Header = $"{header}{Environment.NewLine}{closedLabel}";
        }
    }

    // Display template – shows the mark string from the cell VM.
    // A thin left strip turns red when the cell value is invalid.
    private DataTemplate CreateMarkDisplayTemplate(int examIndex)
    {
        // The ContentPresenter narrows the DataContext from the row to ExamMarks[examIndex], so
        // the inner template's IsInvalid, DisplayMark and ValidationError bindings resolve against
        // that cell's view model.
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.SetBinding(ContentPresenter.ContentProperty,
            new System.Windows.Data.Binding($"ExamMarks[{examIndex}]"));
        presenterFactory.SetValue(ContentPresenter.ContentTemplateProperty, BuildMarkDisplayInner());

        // DataType is the row view model, because the grid hands each cell its row as DataContext.
        return new DataTemplate(typeof(MarkEntryRowViewModel)) { VisualTree = presenterFactory };
    }

    /// <summary>
    /// Both children share the one Grid cell. The 3-pixel strip hugs the left edge and the mark
    /// text sits centred over the rest.
    /// </summary>
    private DataTemplate BuildMarkDisplayInner()
    {
        var gridFactory = new FrameworkElementFactory(typeof(Grid));
        gridFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        gridFactory.SetValue(VerticalAlignmentProperty,   VerticalAlignment.Stretch);

        // Left red accent strip – transparent when the value is valid
        var stripFactory = new FrameworkElementFactory(typeof(Border));
        stripFactory.SetValue(WidthProperty,             3.0);
        stripFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        stripFactory.SetValue(VerticalAlignmentProperty,   VerticalAlignment.Stretch);
        stripFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2, 0, 0, 2));
        // The strip is coloured only while the cell view model reports IsInvalid and is
        // transparent otherwise; text colour at 165 follows the same flag.
        stripFactory.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("IsInvalid")
            {
                Converter = new Converters.BoolToColorBrushConverter("#F44336", "Transparent")
            });

        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding("DisplayMark"));
        textFactory.SetValue(TextBlock.FontSizeProperty,   13.0);
        textFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        textFactory.SetValue(HorizontalAlignmentProperty,  HorizontalAlignment.Center);
        textFactory.SetValue(VerticalAlignmentProperty,    VerticalAlignment.Center);
        textFactory.SetBinding(TextBlock.ForegroundProperty,
            new System.Windows.Data.Binding("IsInvalid")
            {
                Converter = new Converters.BoolToColorBrushConverter("#F44336", "#616161")
            });
        // The tooltip shows the cell's ValidationError text.
        textFactory.SetBinding(ToolTipProperty,
            new System.Windows.Data.Binding("ValidationError"));

        // Children are appended in this order, so the text is drawn above the strip.
        gridFactory.AppendChild(stripFactory);
        gridFactory.AppendChild(textFactory);

        return new DataTemplate { VisualTree = gridFactory };
    }

    // Edit template – TextBox in the cell.
    // Off-scale entries get a red border + tooltip on every keystroke.
    private DataTemplate CreateMarkEditTemplate(int examIndex)
    {
        var textBoxFactory = new FrameworkElementFactory(typeof(TextBox));
        textBoxFactory.SetValue(HorizontalAlignmentProperty,
            HorizontalAlignment.Stretch);
        textBoxFactory.SetValue(VerticalAlignmentProperty,
            VerticalAlignment.Stretch);
        textBoxFactory.SetValue(Control.VerticalContentAlignmentProperty,
            VerticalAlignment.Center);
        textBoxFactory.SetValue(Control.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Center);
        textBoxFactory.SetValue(Control.FontSizeProperty, 13d);
        textBoxFactory.SetValue(Control.FontWeightProperty,
            FontWeights.SemiBold);
        textBoxFactory.SetValue(Control.BorderThicknessProperty,
            new Thickness(0));
        textBoxFactory.SetValue(Control.BackgroundProperty,
            System.Windows.Media.Brushes.Transparent);

        // With LostFocus, the typed text reaches the cell view model's Mark only when the box
        // loses focus, not on every keystroke. Meanwhile ApplyTextToCell only paints the box. A
        // null Mark shows as an empty box.
        textBoxFactory.SetBinding(TextBox.TextProperty, 
            new System.Windows.Data.Binding($"ExamMarks[{examIndex}].Mark")
            {
                Mode                 = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger  = System.Windows.Data.UpdateSourceTrigger.LostFocus,
                TargetNullValue      = string.Empty,
                FallbackValue        = string.Empty
            });

        // Pre-fill: if the user typed a key to start editing, that key is
        // inserted as the initial text with the caret after it; otherwise
        // select-all so further typing replaces the current mark.
        textBoxFactory.AddHandler(FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                var box = (TextBox)s;
                // Focus goes to the new TextBox so the following keystrokes land in it rather than
                // in the grid.
                box.Focus();

                // Set by MarksGrid_PreviewTextInput. If the user typed "7" on a cell that was not
                // yet editing, the box starts as "7" with the caret after it. Clearing the field
                // makes the next edit session select-all instead.
                if (!string.IsNullOrEmpty(_pendingInput))
                {
                    box.Text       = _pendingInput;
                    box.CaretIndex = box.Text.Length;
                    _pendingInput  = string.Empty;
                    ApplyTextToCell(box, examIndex);
                    return;
                }

                // Select-all means the first keystroke replaces the existing mark.
                box.SelectAll();
            }));

        // Validate on every keystroke
        textBoxFactory.AddHandler(TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((s, _) => ApplyTextToCell((TextBox)s, examIndex)));

        return new DataTemplate { VisualTree = textBoxFactory };
    }

    /// <summary>
    /// Validates the typed mark against the exam total and shows a red border
    /// and tooltip when it is out of range or not numeric.
    /// </summary>
    private void ApplyTextToCell(TextBox box, int examIndex)
    {
        // Inside a template column the edit box inherits the row view model as DataContext, so the
        // exam cell is picked by index below.
        if (((FrameworkElement)box).DataContext is not MarkEntryRowViewModel rowVM)
            return;

        // If a row holds fewer marks than there are exam columns, the box is left as it is.
        if (rowVM.ExamMarks.Count <= examIndex)
            return;

        MarkEntryExamCellViewModel cellVM = rowVM.ExamMarks[examIndex];

        // Clear border if the field is now empty
        if (string.IsNullOrWhiteSpace(box.Text))
        {
            // Allow empty value
            box.ClearValue(Control.BorderThicknessProperty);
            // Clearing the local values restores the template's zero border and transparent brush.
            box.ClearValue(Control.BorderBrushProperty);
            ((FrameworkElement)box).ToolTip = null;
            return;
        }

        // NumberStyles.Any with the invariant culture reads "." as the decimal point and "," as a
        // group separator, so "1,000" parses as 1000. Surrounding spaces are also accepted.
        if (double.TryParse(box.Text, System.Globalization.NumberStyles.Any, 
            System.Globalization.CultureInfo.InvariantCulture, out double value))
        {
            // The range is inclusive. With a total of 50, both 0 and 50 are accepted, while 50.5
            // and -1 get the red border and the range tooltip.
            bool invalid = value < 0 || value > cellVM.ExamTotal;

            // Update Red border indicator
            box.BorderThickness = invalid
                ? new Thickness(1)
                : new Thickness(0);
            box.BorderBrush = invalid
                ? System.Windows.Media.Brushes.Red
                : System.Windows.Media.Brushes.Transparent;
            ((FrameworkElement)box).ToolTip = invalid
                ? $"Value must be between 0 and {cellVM.ExamTotal:0.##}"
                : null;
        }
        else
        {
            // Text that does not parse, such as "abc", is always flagged. This styling lives only
            // on the editing box; the display cell's red strip comes from the view model's
            // IsInvalid.
            box.BorderThickness = new Thickness(1);
            box.BorderBrush     = System.Windows.Media.Brushes.Red;
            ((FrameworkElement)box).ToolTip = "Enter a numeric value.";
        }
    }

    /// <summary>
    /// Builds the read-only grade badge. These bindings use the row view model directly, with no
    /// ExamMarks index.
    /// </summary>
    private DataTemplate CreateAverageGradeTemplate()
    {
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty,  new CornerRadius(4));
        borderFactory.SetValue(Border.PaddingProperty,       new Thickness(8, 3, 8, 3));
        borderFactory.SetValue(HorizontalAlignmentProperty,  HorizontalAlignment.Center);
        borderFactory.SetValue(VerticalAlignmentProperty,    VerticalAlignment.Center);
        // AverageGradeColor is a string turned into the badge background by the converter.
        // AverageGradeForeground colours both lines of text the same way.
        borderFactory.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("AverageGradeColor")
            {
                Converter = new Converters.StringToBrushConverter()
            });

        var stackFactory = new FrameworkElementFactory(typeof(StackPanel));
        stackFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);

        var gradeTextFactory = new FrameworkElementFactory(typeof(TextBlock));
        gradeTextFactory.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding("AverageGrade"));
        gradeTextFactory.SetValue(TextBlock.FontSizeProperty,   12.0);
        gradeTextFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        gradeTextFactory.SetValue(HorizontalAlignmentProperty,  HorizontalAlignment.Center);
        gradeTextFactory.SetBinding(TextBlock.ForegroundProperty,
            new System.Windows.Data.Binding("AverageGradeForeground")
            {
                Converter = new Converters.StringToBrushConverter()
            });

        // The smaller 9-point line under the grade shows AverageDisplay.
        var displayTextFactory = new FrameworkElementFactory(typeof(TextBlock));
        displayTextFactory.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding("AverageDisplay"));
        displayTextFactory.SetValue(TextBlock.FontSizeProperty,  9.0);
        displayTextFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        displayTextFactory.SetBinding(TextBlock.ForegroundProperty,
            new System.Windows.Data.Binding("AverageGradeForeground")
            {
                Converter = new Converters.StringToBrushConverter()
            });

        stackFactory.AppendChild(gradeTextFactory);
        stackFactory.AppendChild(displayTextFactory);
        borderFactory.AppendChild(stackFactory);

        return new DataTemplate { VisualTree = borderFactory };
    }

    // ------------------------------------------------------------------ //
    //  Selection → enter edit + focus TextBox
    // ------------------------------------------------------------------ //

    private void MarksGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no exams, StaticColCount would point at the grade column, so there is no mark cell
        // to jump to.
        if (MarksGrid.SelectedItem == null || _vm.SelectedExams.Count == 0)
            return;

        // -1 stands for no current cell and falls into the jump branch below. Clicking a name
        // column (0 to 3) moves to column 4; clicking an exam cell keeps that column.
        int colIndex = MarksGrid.CurrentCell.Column is not null
            ? MarksGrid.Columns.IndexOf(MarksGrid.CurrentCell.Column)
            : -1;

        // Only jump to the first mark cell when the current cell is not a mark cell
        if (colIndex < StaticColCount || colIndex >= GradeColIndex)
            ActivateMarkCell(MarksGrid.SelectedItem, StaticColCount);
    }

    /// <summary>
    /// Runs on every current-cell move, including those made by CommitAndMove and ActivateMarkCell.
    /// </summary>
    private void MarksGrid_CurrentCellChanged(object sender, EventArgs e)
    {
        if (MarksGrid.CurrentCell.Column is null) return;
        // BeginEdit is deferred to Input priority so it runs after the grid has finished moving
        // the current cell. It is wrapped as Func<bool> because BeginEdit returns bool.
        int colIndex = MarksGrid.Columns.IndexOf(MarksGrid.CurrentCell.Column);
        // Cells inside the exam range → start editing
        if (colIndex >= StaticColCount && colIndex < GradeColIndex)
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Func<bool>(() => MarksGrid.BeginEdit()));
    }

    /// <summary>
    /// Typing a printable character while focus is NOT yet inside a TextBox
    /// (i.e. the user hasn't entered edit mode yet) → capture the key,
    /// enter edit mode, and pass the character forward so it is not lost.
    /// </summary>
    private void MarksGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Already in edit mode – let the TextBox handle it
        if (Keyboard.FocusedElement is TextBox) return;
        // Outside the exam columns, typed characters go on to the grid untouched.
        if (MarksGrid.CurrentCell.Column is null) return;

        int colIndex = MarksGrid.Columns.IndexOf(MarksGrid.CurrentCell.Column);
        if (colIndex < StaticColCount || colIndex >= GradeColIndex) return;

        // The character is saved before BeginEdit. BeginEdit creates the editing template, whose
        // Loaded handler puts the character into the box and clears the field.
        _pendingInput = e.Text;
        if (!MarksGrid.BeginEdit())
            _pendingInput = string.Empty;
        // Handled stops the grid from also processing the character, so it is only entered once,
        // through _pendingInput.
        e.Handled = true;
    }

    /// <summary>
    /// Navigate to Exam-mark cell at colIndex
    /// </summary>
    private void ActivateMarkCell(object? item, int colIndex)
    {
        // Deferred to Input priority so it runs after the current selection change has been
        // processed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            DataGridColumn col = MarksGrid.Columns[colIndex];
            MarksGrid.CurrentCell = new DataGridCellInfo(item, col);
            // Scrolling brings the target row and column into view before BeginEdit.
            MarksGrid.ScrollIntoView(item, col);
            MarksGrid.BeginEdit();
        });
    }


    // ------------------------------------------------------------------ //
    //  Keyboard navigation (Enter / Tab / Escape)
    // ------------------------------------------------------------------ //

    private void MarksGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        DataGrid grid = (DataGrid)sender;
        if (grid.CurrentCell.Column == null) return;

        // Index checks use MarksGrid's own column list. firstExam to lastExam is the same range as
        // StaticColCount up to GradeColIndex.
        int colIndex  = MarksGrid.Columns.IndexOf(grid.CurrentCell.Column);
        int firstExam = StaticColCount;
        int lastExam  = GradeColIndex - 1;
        bool isMarkCell = colIndex >= firstExam && colIndex <= lastExam;

        switch (e.Key)
        {
            // Enter is handled in every column. Since CommitAndMove clamps to the exam range,
            // Enter on a name column moves down one row and into the first exam column.
            case Key.Enter:
                e.Handled = true;
                CommitAndMove(grid, rowDelta: 1, colDelta: 0);
                break;

            // Arrows and Tab are only taken over in mark cells; elsewhere the grid handles them as
            // usual. In a mark cell, Left and Right are handled here, so the caret does not move
            // within the text.
            case Key.Down when isMarkCell:
                e.Handled = true;
                CommitAndMove(grid, rowDelta: 1, colDelta: 0);
                break;

            case Key.Up when isMarkCell:
                e.Handled = true;
                CommitAndMove(grid, rowDelta: -1, colDelta: 0);
                break;

            case Key.Right when isMarkCell:
                e.Handled = true;
                CommitAndMove(grid, rowDelta: 0, colDelta: 1);
                break;

            case Key.Left when isMarkCell:
                e.Handled = true;
                CommitAndMove(grid, rowDelta: 0, colDelta: -1);
                break;

            case Key.Tab when isMarkCell:
                e.Handled = true;
                // Shift+Tab gives -1, moving backwards through the exam columns.
                int direction = (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1;
                CommitAndMove(grid, rowDelta: 0, colDelta: direction);
                break;

            case Key.Escape:
                // Cancelling the cell edit discards the box text. Because the binding updates only
                // on LostFocus, the cell view model's Mark is left as it was.
                grid.CancelEdit(DataGridEditingUnit.Cell);
                e.Handled = true;
                break;
        }
    }

    private void CommitAndMove(DataGrid grid, int rowDelta, int colDelta)
    {
        // Commit current edit so the mark is saved immediately on move
        grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);

        // rowCount here is the index of the last row, not the number of rows.
        int currentRow = grid.Items.IndexOf(grid.CurrentItem);
        int currentCol = MarksGrid.Columns.IndexOf(grid.CurrentCell.Column);
        int rowCount   = grid.Items.Count - 1;
        int firstExam  = StaticColCount;                // index of first mark column
        int lastExam   = GradeColIndex - 1;             // index of last mark column

        // With no exam columns there is no mark cell to move to.
        if (lastExam < firstExam) return;

        // Advance by row / column deltas
        int newRow = currentRow + rowDelta;
        int newCol = currentCol + colDelta;

        // Horizontal move wrapping: step past both ends of the exam range
        if (colDelta != 0)
        {
            // With exams in columns 4 to 6, Tab from row 2 column 6 goes to row 3 column 4. On the
            // last row it stays on that row and goes to column 4.
            if (newCol > lastExam)
            {
                // Right / Tab past last exam → wrap to first exam on next row
                newCol = firstExam;
                newRow = Math.Min(currentRow + 1, rowCount);
            }
            else if (newCol < firstExam)
            {
                // Left / Shift+Tab past first exam → wrap to last exam on prev row
                newCol = lastExam;
                // Shift+Tab from row 3 column 4 goes to row 2 column 6. On row 0 it stays on row 0
                // and goes to column 6.
                newRow = Math.Max(currentRow - 1, 0);
            }
        }

        // Clamp to valid bounds
        newRow = Math.Clamp(newRow, 0, rowCount);
        // Clamping the column is what pulls a move that started outside the exam range, such as
        // Enter on a name column, into the first or last exam column.
        newCol = Math.Clamp(newCol, firstExam, lastExam);

        // At a grid edge nothing changes, for example Up on row 0 or Down on the last row, so
        // nothing is reselected.
        if (newRow == currentRow && newCol == currentCol) return;

        // The row is selected before the current cell is set. SelectionChanged then still sees the
        // old column: a mark column is left alone, while a static column makes it activate the
        // first exam column, which is where the clamp sends it. Setting CurrentCell then raises
        // CurrentCellChanged, which starts editing.
        grid.SelectedIndex = newRow;
        DataGridColumn nextCol = MarksGrid.Columns[newCol];
        grid.CurrentCell   = new DataGridCellInfo(grid.Items[newRow], nextCol);
        grid.ScrollIntoView(grid.Items[newRow], nextCol);
    }
}
