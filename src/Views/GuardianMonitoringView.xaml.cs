/*
 * Hosts a guardian monitoring view and adds spreadsheet-style clipboard handling for a DataGrid of
 * ClassStudentRow items. Display indices 1 to 4 map to full name, NISN, NIS and guardian name; any
 * other index reads as empty and ignores writes. HandlePreviewKeyDown sends Ctrl+C, Ctrl+V and
 * Delete to Copy, Paste and ClearSelected. It leaves a single cell that is being edited in a
 * TextBox to the text box itself.
 */
using SolleDex.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolleDex.Views;

public partial class GuardianMonitoringView : UserControl
{
    public GuardianMonitoringView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// NIS/NISN/wali boleh disalin atau disunting.
/// </summary>
// Copy/paste SERAGAM.
internal static class GuardianNameGridClipboard
{
    // NIS/NISN/wali boleh disalin atau disunting. Nama tetap menjadi identitas,
    // nama hanya diganti bila nilai yang ditempel tidak kosong.
    static string GetValue(ClassStudentRow row, int displayIndex) => displayIndex switch {
        1 => row.FullName,
        2 => row.Nisn,
        3 => row.Nis,
        4 => row.GuardianName,
        _ => "",
    };

    /// <summary>
    /// Writes to unmapped indices are ignored, and a blank value never replaces the full name.
    /// </summary>
    static void SetValue(ClassStudentRow row, int displayIndex, string value)
    {
        switch (displayIndex) {
            case 1 when !string.IsNullOrWhiteSpace(value): row.FullName = value; break;
            case 2: row.Nisn = value; break;
            case 3: row.Nis = value; break;
            case 4: row.GuardianName = value; break;
        }
    }

    public static void HandlePreviewKeyDown(DataGrid grid, KeyEventArgs e)
    {
        // Other keys pass through unless Control is held; Delete is handled with or without it.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 && e.Key != Key.Delete) return;
        // Finds the TextBox the key came from, which means a cell is in edit mode.
        var textBox = Ancestor<TextBox>(e.OriginalSource as System.Windows.DependencyObject);

        if (e.Key == Key.C) {
            // When a single edited cell has selected text, the text box copies its own selection.
            if (textBox is not null && textBox.SelectionLength > 0 && grid.SelectedCells.Count <= 1) return;
            Copy(grid);
            e.Handled = true;
        }
        else if (e.Key == Key.V) {
            string clipboard;
            try { clipboard = Clipboard.GetText(); } catch { return; }
            // A single-line paste into a single edited cell goes to the text box. Multi-line text
            // or a multi-cell selection is pasted across the grid.
            if (textBox is not null && !clipboard.Contains('\n') && !clipboard.Contains('\r') && grid.SelectedCells.Count <= 1) return;
            Paste(grid);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete) {
            if (textBox is not null && grid.SelectedCells.Count <= 1) return;
            ClearSelected(grid);
            e.Handled = true;
        }
    }

    public static void Copy(DataGrid grid)
    {
        if (grid.SelectedCells.Count == 0) return;
        // The selected rows and columns form a block: selecting (row 2, col 1) and (row 5, col 3)
        // copies two lines, each holding columns 1 and 3 separated by a tab.
        var rowIndices = grid.SelectedCells.Select(c => grid.Items.IndexOf(c.Item)).Where(i => i >= 0)
            .Distinct().OrderBy(i => i).ToArray();
        var columnIndices = grid.SelectedCells.Select(c => c.Column.DisplayIndex).Distinct().OrderBy(i => i).ToArray();
        if (rowIndices.Length == 0 || columnIndices.Length == 0) return;

        var lines = rowIndices.Select(ri => {
            var row = grid.Items[ri] as ClassStudentRow;
            return string.Join("\t", columnIndices.Select(ci => row is null ? "" : GetValue(row, ci)));
        });
        // Clipboard failures are caught and ignored, so a busy clipboard does not throw out of
        // Copy.
        try { Clipboard.SetText(string.Join("\r\n", lines)); } catch { }
    }

    public static void Paste(DataGrid grid)
    {
        string text;
        try { text = Clipboard.GetText(); } catch { return; }
        if (string.IsNullOrEmpty(text)) return;
        var lines = text.Split(["\r\n", "\r", "\n"], System.StringSplitOptions.None);

        var columnIndices = grid.SelectedCells.Select(c => c.Column.DisplayIndex).Distinct().OrderBy(i => i).ToArray();
        // The paste anchor is the smallest selected display index and row. With no selection it
        // falls back to column 1 and the current item's row, and the paste stops if that row is
        // -1.
        var firstColumn = columnIndices.Length > 0 ? columnIndices.Min() : 1;
        var firstSelectedRow = grid.SelectedCells.Select(c => grid.Items.IndexOf(c.Item))
            .Where(i => i >= 0).DefaultIfEmpty(grid.Items.IndexOf(grid.CurrentItem)).Min();
        if (firstSelectedRow < 0) return;

        for (var r = 0; r < lines.Length; r++) {
            // Text ending in a newline yields an empty last line, which is skipped.
            if (r == lines.Length - 1 && lines[r].Length == 0) continue;
            var rowIndex = firstSelectedRow + r;
            if (rowIndex >= grid.Items.Count) break;
            if (grid.Items[rowIndex] is not ClassStudentRow row) continue;
            var cells = lines[r].Split('\t');
            for (var c = 0; c < cells.Length; c++) {
                var value = cells[c].Trim();
                if (value.Length > 200) value = value[..200];
                // Example: with the anchor at row 3, column 2, the clipboard text "a\tb\r\nc" sets
                // NISN a and NIS b on row 3, then NISN c on row 4. Cells past column 4 are
                // dropped.
                SetValue(row, firstColumn + c, value);
            }
        }
    }

    /// <summary>
    /// Empties NISN, NIS and guardian name for each selected cell; the full-name column is skipped.
    /// </summary>
    public static void ClearSelected(DataGrid grid)
    {
        foreach (var cell in grid.SelectedCells)
            if (cell.Item is ClassStudentRow row && cell.Column.DisplayIndex != 1)
                SetValue(row, cell.Column.DisplayIndex, "");
    }

    /// <summary>
    /// Walks up the visual tree from element, including element itself, and returns the first T
    /// found, or null.
    /// </summary>
    static T? Ancestor<T>(System.Windows.DependencyObject? element) where T : System.Windows.DependencyObject
    {
        while (element is not null) {
            if (element is T match) return match;
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }

        return null;
    }
}
