/*
 * Builds a read-only WPF table of report-card subjects from a JSON array, or a short message when
 * no subjects are found. Each JSON object becomes a SubjectRow whose four text values bind to four
 * columns. A resize handler spreads any extra width across the columns. A wheel handler passes
 * vertical scrolling to the enclosing ScrollViewer.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

namespace SolleDex.Views;

internal static class NativeAcademicSubjectsTable
{
    public static FrameworkElement Build(JArray subjects)
    {
        // Items that are not JSON objects are skipped. A true "local" flag adds a second line
        // under the subject name.
        var rows = subjects.OfType<JObject>().Select(subject => new SubjectRow(
            (string?)subject["name"] + (((bool?)subject["local"]).GetValueOrDefault() ? "\nMuatan lokal" : ""),
            Display(subject["finalScore"]), Display(subject["strength"]), Display(subject["guidance"]))).ToList();
        // The placeholder text is returned when no row survives, including when the array holds no
        // objects.
        if (rows.Count == 0) return NativeUi.Text("Belum ada mata pelajaran pada rapor ini.", 14);
        // RowHeight NaN lets each row grow to fit its wrapped text, with 72 as the floor.
        var table = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserReorderColumns = false, EnableRowVirtualization = false, EnableColumnVirtualization = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow, MinRowHeight = 72, RowHeight = double.NaN, ItemsSource = rows, Margin = new Thickness(0,4,0,16)
        };
        AutomationProperties.SetName(table, "Mata pelajaran Raport Akademik");
        ScrollViewer.SetHorizontalScrollBarVisibility(table, ScrollBarVisibility.Auto);
        // Vertical scrolling is turned off here, so wheel input is routed to an outer scroller
        // below.
        ScrollViewer.SetVerticalScrollBarVisibility(table, ScrollBarVisibility.Disabled);
        table.Columns.Add(Column("Mata Pelajaran", "Subject", 190, 1));
        table.Columns.Add(Column("Nilai Akhir", "Score", 90, 0, true));
        table.Columns.Add(Column("Kompetensi yang Dicapai", "Strength", 260, 2));
        table.Columns.Add(Column("Kompetensi yang Perlu Ditingkatkan", "Guidance", 260, 2));
        table.SizeChanged += (_, _) =>
        {
            // Width beyond 802 is split into five shares: one for the subject column and two for
            // each competency column. The score column stays fixed. For example, an ActualWidth of
            // 1302 gives extra 100, so the widths become 290, 460 and 460. These pixel widths
            // replace the star widths.
            var extra = Math.Max(0, table.ActualWidth - 802) / 5;
            table.Columns[0].Width = new DataGridLength(190 + extra);
            table.Columns[2].Width = new DataGridLength(260 + extra * 2);
            table.Columns[3].Width = new DataGridLength(260 + extra * 2);
        };
        table.PreviewMouseWheel += (_, e) =>
        {
            // Wheel input with a modifier key held is left to normal handling.
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            var parent = VisualTreeHelper.GetParent(table);
            while (parent is not null)
            {
                // Scrolling the nearest ancestor viewer by the wheel delta makes the page scroll
                // while the pointer is over the table.
                if (parent is ScrollViewer viewer) { viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta); e.Handled = true; break; }
                parent = VisualTreeHelper.GetParent(parent);
            }
        };
        return table;
    }
    /// <summary>
    /// Missing tokens, JSON nulls and blank text all show as a dash.
    /// </summary>
    private static string Display(JToken? value) => value is null or JValue { Type: JTokenType.Null } || string.IsNullOrWhiteSpace(value.ToString()) ? "—" : value.ToString();
    private static DataGridTextColumn Column(string title, string property, double minimum, double stars, bool centered = false)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(12, 10, 12, 10)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, centered ? TextAlignment.Center : TextAlignment.Left));
        var header = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 6, 4, 6) };
        // A stars value of 0 gives a fixed width equal to minimum. Otherwise the column takes a
        // star share but never shrinks below minimum.
        return new DataGridTextColumn { Header = header, SortMemberPath = property, Binding = new Binding(property), IsReadOnly = true, MinWidth = minimum, Width = stars == 0 ? new DataGridLength(minimum) : new DataGridLength(stars, DataGridLengthUnitType.Star), ElementStyle = style };
    }
    private sealed record SubjectRow(string Subject, string Score, string Strength, string Guidance);
}
