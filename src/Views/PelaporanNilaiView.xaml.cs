/*
 * Code-behind for the grade-entry view that handles layout and keyboard work the bindings cannot
 * do. On every scroll change of the workspace it resizes the subject picker and sets how many
 * subject cards fit per row. The objective grid copies and pastes blocks of descriptions through
 * ObjectiveClipboard and the view model. The score matrix (MatrixGrid) has its own paste, delete
 * and arrow navigation, all limited to columns that NilaiMatrixPresentation marks as scores. The
 * header band above it is rebuilt whenever columns are generated or the formatif or sumatif counts
 * change.
 */
using SolleDex.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class NilaiStsView : UserControl
{
    /// <summary>
    /// Defaults to 1 column; the setter is private, so only WorkspaceScrollChanged recomputes it.
    /// </summary>
    public static readonly DependencyProperty SubjectCardColumnsProperty = DependencyProperty.Register(nameof(SubjectCardColumns), typeof(int), typeof(NilaiStsView), new PropertyMetadata(1));
    public int SubjectCardColumns { get => (int)GetValue(SubjectCardColumnsProperty); private set => SetValue(SubjectCardColumnsProperty, value); }

    private void WorkspaceScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Ignores scroll events that bubbled up from nested scroll viewers.
        if (sender != e.OriginalSource || SubjectPicker is null) return;
        var width = Math.Max(0, WorkspaceScroll.ViewportWidth - SubjectPicker.Margin.Left - SubjectPicker.Margin.Right);
        // Writes the width only when it differs by more than half a pixel or is still unset (NaN),
        // so repeated scroll events do not reassign the same value.
        if (Math.Abs(SubjectPicker.Width - width) > .5 || double.IsNaN(SubjectPicker.Width)) SubjectPicker.Width = width;
        // Roughly 300 pixels per card: a width of 950 gives 3 columns, 1250 gives 4 (capped), and
        // anything under 300 gives 1.
        SubjectCardColumns = Math.Clamp((int)(width / 300), 1, 4);
    }

    /// <summary>
    /// Focus goes back to the grid so that later Ctrl shortcuts reach ObjectiveGridKeyDown.
    /// </summary>
    private void SelectAllObjectives(object sender, RoutedEventArgs e) { ObjectiveGrid.SelectAllCells(); ObjectiveGrid.Focus(); }

    private void CopyObjectives(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NilaiStsViewModel vm || vm.IsBusy || ObjectiveGrid.SelectedCells.Count == 0) return;
        try
        {
            // Row indices come from the grid's Items and are then applied to
            // vm.LearningObjectives, so both must list objectives in the same order.
            var rows = ObjectiveGrid.SelectedCells.Select(c => ObjectiveGrid.Items.IndexOf(c.Item)).Where(i => i >= 0).ToArray();
            if (rows.Length == 0) return;
            // The whole span from the top row to the bottom row is copied, including unselected
            // rows in between: cells on rows 2 and 5 copy four descriptions.
            var first = rows.Min(); var last = rows.Max();
            Clipboard.SetText(Services.ObjectiveClipboard.Copy(vm.LearningObjectives.Skip(first).Take(last - first + 1).Select(x => x.Description)));
            vm.StatusMessage = "Blok TP disalin.";
        }
        catch { vm.StatusMessage = "Clipboard belum tersedia. Coba salin kembali."; }
    }

    private void PasteObjectives(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NilaiStsViewModel vm || vm.IsBusy) return;
        // Any failure in this block, such as a busy clipboard, only sets the status message.
        try
        {
            var text = Clipboard.GetText(); if (text.Length == 0) return;
            // The text is parsed before anything is committed. If Parse throws
            // InvalidOperationException, its message becomes the status message and nothing is
            // pasted.
            Services.ObjectiveClipboard.Parse(text);
            var selected = ObjectiveGrid.SelectedCells.Select(c => ObjectiveGrid.Items.IndexOf(c.Item)).Where(i => i >= 0).ToArray();
            // Pasting starts at the topmost selected row. Without a selection it starts at the
            // current item, or at row 0 when there is none (IndexOf -1 is clamped).
            var row = selected.Length > 0 ? selected.Min() : Math.Max(0, ObjectiveGrid.Items.IndexOf(ObjectiveGrid.CurrentItem));
            // Open cell and row edits must commit before the view model rewrites the list; if
            // either commit fails, the paste is abandoned.
            if (!ObjectiveGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !ObjectiveGrid.CommitEdit(DataGridEditingUnit.Row, true)) return;
            vm.PasteLearningObjectives(row, text);
        }
        catch (Exception ex) { vm.StatusMessage = ex is InvalidOperationException ? ex.Message : "Clipboard belum tersedia. Coba tempel kembali."; }
    }

    private void ObjectiveGridKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
        var editor = Ancestor<TextBox>(e.OriginalSource as System.Windows.DependencyObject);
        if (e.Key == System.Windows.Input.Key.C)
        {
            // Ctrl+C with text selected in an editor, and at most one cell selected, is left to
            // the TextBox to copy that text.
            if (editor is not null && editor.SelectionLength > 0 && ObjectiveGrid.SelectedCells.Count <= 1) return;
            CopyObjectives(sender, e); e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.V)
        {
            // If reading the clipboard fails, control falls through to PasteObjectives, which
            // reports the error.
            try
            {
                var clipboard = System.Windows.Clipboard.GetText();
                // Single-line text with no tab and no leading quote pastes into the editor as
                // plain text. Anything else, such as "a\nb", becomes a multi-row block paste.
                if (editor is not null && !clipboard.Contains('\n') && !clipboard.Contains('\r') && !clipboard.Contains('\t') && !clipboard.StartsWith('"')) return;
            }
            catch { }
            PasteObjectives(sender, e); e.Handled = true;
        }
    }

    private async void OnSaveScores(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NilaiStsViewModel vm || vm.IsBusy) return;
        // Pending edits are committed first; a failed commit cancels the save.
        if (!MatrixGrid.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !MatrixGrid.CommitEdit(DataGridEditingUnit.Row, true)) return;
        // Ends the edit on each DataRowView so its values are in the DataTable before saving.
        foreach (var row in MatrixGrid.Items.OfType<System.Data.DataRowView>()) row.EndEdit();
        // The feedback is disposed only when the method ends, after the awaited save.
        using var feedback = SaveFeedback.Show((Button)sender, "Menyimpan…");
        await vm.SaveCommand.ExecuteAsync(null);
    }

    public NilaiStsView()
    {
        InitializeComponent();
        // PreviewKeyDown runs before the cell editors see the key, so the shortcuts below take
        // priority.
        MatrixGrid.PreviewKeyDown += MatrixGrid_PreviewKeyDown;
        DataContextChanged += (_, e) =>
        {
            // Each new view model is watched so that a change to the formatif or sumatif count
            // rebuilds the band.
            if (e.NewValue is INotifyPropertyChanged n) n.PropertyChanged += (_, x) =>
            { if (x.PropertyName is "FormatifCount" or "SumatifCount") BuildBand(); };
            BuildBand();
        };
    }

    private void MatrixGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The mask test also lets Ctrl+Shift+C through to the DataGrid's own copy.
        if (e.Key == System.Windows.Input.Key.C && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control) return;

        if (e.Key == System.Windows.Input.Key.V && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
        {
            // Ctrl+V always uses the block paste, even inside a cell editor.
            PasteClipboardData();
            e.Handled = true;
            return;
        }
        // Delete inside a score editor removes characters as usual unless several cells are selected.
        if (e.Key == System.Windows.Input.Key.Delete && (Ancestor<TextBox>(e.OriginalSource as System.Windows.DependencyObject) is null || MatrixGrid.SelectedCells.Count > 1))
        {
            DeleteSelectedCells();
            e.Handled = true;
            return;
        }
        if (e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right or System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
        {
            // Arrows with any modifier keep their default behaviour; only an
            // unmodified arrow moves between score cells.
            if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None) return;
            MoveScoreFocus(e);
        }
    }

    /// <summary>
    /// Moves focus one cell within the editable score columns and opens the editor in the target
    /// cell.
    /// </summary>
    private void MoveScoreFocus(System.Windows.Input.KeyEventArgs e)
    {
        var source = e.OriginalSource as System.Windows.DependencyObject;
        var cell = Ancestor<DataGridCell>(source);
        // Only keys from inside a score column are taken; other cells keep the default arrow
        // behaviour.
        if (cell?.Column is not { } column || !NilaiMatrixPresentation.IsScore(column.SortMemberPath)) return;
        e.Handled = true; // arrows navigate scores, never display labels/readonly columns.
        // Navigation follows on-screen order (DisplayIndex) and skips read-only columns.
        var scoreColumns = MatrixGrid.Columns.Where(c => !c.IsReadOnly && NilaiMatrixPresentation.IsScore(c.SortMemberPath)).OrderBy(c => c.DisplayIndex).ToList();
        var currentRow = MatrixGrid.Items.IndexOf(cell.DataContext);
        var currentColumn = scoreColumns.IndexOf(column);
        var nextRow = currentRow + (e.Key == System.Windows.Input.Key.Down ? 1 : e.Key == System.Windows.Input.Key.Up ? -1 : 0);
        var nextColumn = currentColumn + (e.Key == System.Windows.Input.Key.Right ? 1 : e.Key == System.Windows.Input.Key.Left ? -1 : 0);
        // At the grid edge the key is still handled, so focus stays where it is.
        if (nextRow < 0 || nextRow >= MatrixGrid.Items.Count || nextColumn < 0 || nextColumn >= scoreColumns.Count) return;
        var editor = Ancestor<TextBox>(source);
        // Pushes the typed text to the row and ends its edit before moving, so the value is not
        // lost.
        editor?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (cell.DataContext is System.Data.DataRowView rowData) rowData.EndEdit();
        var item = MatrixGrid.Items[nextRow];
        var targetColumn = scoreColumns[nextColumn];
        MatrixGrid.CurrentCell = new DataGridCellInfo(item, targetColumn);
        MatrixGrid.SelectedCells.Clear();
        MatrixGrid.SelectedCells.Add(MatrixGrid.CurrentCell);
        MatrixGrid.ScrollIntoView(item, targetColumn);
        // Forces layout after scrolling so that the target cell's content exists for
        // GetCellContent.
        MatrixGrid.UpdateLayout();

        void FocusEditor()
        {
            // If the target cell shows no TextBox, nothing is focused.
            if (Child<TextBox>(targetColumn.GetCellContent(item)) is not { } created) return;
            created.Focus();
            created.SelectAll();
            created.BringIntoView();
        }
        FocusEditor();
        // Tries again at Input priority in case the editor is created only after the current-cell
        // change is processed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, FocusEditor);
    }

    private static T? Ancestor<T>(System.Windows.DependencyObject? element) where T : System.Windows.DependencyObject
    { while (element is not null) { if (element is T found) return found; element = System.Windows.Media.VisualTreeHelper.GetParent(element); } return null; }

    private static T? Child<T>(System.Windows.DependencyObject? element) where T : System.Windows.DependencyObject
    {
        // Depth-first search that returns the first match in child order.
        if (element is null) return null;
        if (element is T found) return found;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element); i++)
            if (Child<T>(System.Windows.Media.VisualTreeHelper.GetChild(element, i)) is { } descendant) return descendant;
        return null;
    }

    private void DeleteSelectedCells()
    {
        if (MatrixGrid.SelectedCells.Count == 0) return;
        foreach (var cellInfo in MatrixGrid.SelectedCells)
        {
            if (cellInfo.Item is not System.Data.DataRowView row) continue;
            string columnName = cellInfo.Column.SortMemberPath;
            // Only score cells are cleared, to DBNull; other selected cells are left unchanged.
            if (NilaiMatrixPresentation.IsScore(columnName)) row[columnName] = DBNull.Value;
        }
        MatrixGrid.Items.Refresh();
    }

    private void MenuItem_Paste_Click(object sender, RoutedEventArgs e) => PasteClipboardData();
    private void MenuItem_Delete_Click(object sender, RoutedEventArgs e) => DeleteSelectedCells();

    private void PasteClipboardData()
    {
        if (!Clipboard.ContainsText()) return;
        // Handles all three line-ending styles. A trailing newline leaves an empty last entry.
        string[] clipboardLines = Clipboard.GetText().Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        int startRowIdx = -1;
        int startColIdx = -1;

        if (MatrixGrid.SelectedCells.Count > 0)
        {
            // Uses MaxValue as a sentinel while finding the smallest row and smallest column.
            // These may come from different cells and together form the top-left corner.
            startRowIdx = int.MaxValue;
            startColIdx = int.MaxValue;
            foreach (var cellInfo in MatrixGrid.SelectedCells)
            {
                int r = MatrixGrid.Items.IndexOf(cellInfo.Item);
                // Column positions come from Columns order, not DisplayIndex.
                int c = MatrixGrid.Columns.IndexOf(cellInfo.Column);
                if (r >= 0 && r < startRowIdx) startRowIdx = r;
                if (c >= 0 && c < startColIdx) startColIdx = c;
            }
        }

        // Falls back to the current cell when nothing is selected or no selected cell resolves.
        if (startRowIdx < 0 || startColIdx < 0 || startRowIdx == int.MaxValue || startColIdx == int.MaxValue)
        {
            startRowIdx = MatrixGrid.Items.IndexOf(MatrixGrid.CurrentItem);
            startColIdx = MatrixGrid.Columns.IndexOf(MatrixGrid.CurrentColumn);
        }

        if (startRowIdx < 0 || startColIdx < 0) return;
        for (int i = 0; i < clipboardLines.Length; i++)
        {
            // Only a blank final line is skipped: "5\t6\r\n" pastes one row. A blank line in the
            // middle still uses a row and clears its first score cell.
            if (string.IsNullOrWhiteSpace(clipboardLines[i]) && i == clipboardLines.Length - 1) continue;
            var parts = clipboardLines[i].Split('\t');
            int currentRow = startRowIdx + i;
            // Rows and columns beyond the grid are dropped.
            if (currentRow >= MatrixGrid.Items.Count) break;
            if (MatrixGrid.Items[currentRow] is System.Data.DataRowView row)
            {
                for (int j = 0; j < parts.Length; j++)
                {
                    int currentCol = startColIdx + j;
                    if (currentCol >= MatrixGrid.Columns.Count) break;
                    string columnName = MatrixGrid.Columns[currentCol].SortMemberPath;
                    // Fields that land on non-score columns are skipped, but they still use up a
                    // column position.
                    if (NilaiMatrixPresentation.IsScore(columnName))
                    {
                        // Text that does not parse, including an empty field, clears the score:
                        // "80\tx" starting on a score column sets 80 and then clears the next
                        // score cell.
                        if (decimal.TryParse(parts[j]?.Trim(), out decimal val)) row[columnName] = val;
                        else row[columnName] = DBNull.Value;
                    }
                }
            }
        }
        MatrixGrid.Items.Refresh();
    }

    private void OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) =>
        NilaiMatrixPresentation.Configure(e);

    /// <summary>
    /// Rebuilt once columns exist, since the band's layout depends on them.
    /// </summary>
    private void OnAutoGeneratedColumns(object sender, System.EventArgs e) => BuildBand();

    private void BuildBand()
    {
        if (DataContext is not NilaiStsViewModel vm) return;
        // A new header grid is built from the view model each time, replacing the previous one.
        var grid = NilaiMatrixPresentation.HeaderGrid(vm);
        BandHost.Child = grid;
        // Match the score grid to the header band's width, leaving room for the vertical scroll bar.
        MatrixGrid.Width = grid.Width + SystemParameters.VerticalScrollBarWidth;
        // NaN lets rows size to their content.
        MatrixGrid.RowHeight = double.NaN;
        // With the width fixed to the band, the horizontal scroll bar is turned off.
        MatrixGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }
}
