/*
 * Renders a report-card table as a WPF Grid from one or two DataTables. The column layout comes
 * from whichever table is given first: it counts the columns named F or S followed by digits and
 * checks whether an SAS column exists. Two header rows with merged cells come first. Then each
 * non-empty table adds a full-width group band and one numbered row per DataRow. Rows are always
 * appended with AddRow before Cell places anything in them, and every cell is a bordered
 * TextBlock.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;
using System.Linq;
using SolleDex.ViewModels;

namespace SolleDex.Views
{
    /// <summary>Membangun tabel rapor: partisi kelompok mapel, dua tingkat kolom FORMATIF/SUMATIF, kolom STS dan SAS.</summary>
    public static class RaporTableBuilder
    {
        /// <summary>
        /// Cell uses this brush for every border; freezing makes the shared static instance
        /// read-only and usable from any thread.
        /// </summary>
        static readonly Brush Line = Frozen(new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27)));
        /// <summary>
        /// Background of the group band rows that head each partition.
        /// </summary>
        static readonly Brush Band = Frozen(new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6)));

        /// <summary>
        /// Returns the same brush after freezing it, so it can be used inline in a static field
        /// initializer.
        /// </summary>
        private static Brush Frozen(Brush b)
        {
            b.Freeze();
            return b;
        }

        /// <param name="umum">DataTable mapel umum (boleh null)</param>
        /// <param name="mulok">DataTable muatan lokal (boleh null)</param>
        public static Grid Build(DataTable? umum, DataTable? mulok)
        {
            var grid = new Grid();
            // The layout is counted from umum when present, else mulok, and both partitions are
            // read using those counts.
            var src = umum ?? mulok;
            // With both tables null the result is a grid with no rows or columns.
            if (src == null) return grid;

            // --- struktur kolom dinamis ---
            int formatifCount = src.Columns.Cast<DataColumn>().Count(c => IsIndexed(c.ColumnName, 'F'));
            // Example: columns F1, F2, F3, S1, S2 give formatifCount 3 and sumatifCount 2. Data
            // cells later read F1 through F{count}, so the indexed names must run from 1 without
            // gaps.
            int sumatifCount = src.Columns.Cast<DataColumn>().Count(c => IsIndexed(c.ColumnName, 'S'));
            // STS is always rendered; SAS only adds a column when the source table has it.
            bool withSas = src.Columns.Contains("SAS");
            // 0 No | 1 Mata Pelajaran | F.. | S.. | STS [| SAS]
            int sasSpan = withSas ? 2 : 1;
            // Used as the group band's column span. For example, 3 formative, 2 summative and SAS
            // give 2 + 3 + 2 + 2 = 9.
            int cols = 2 + formatifCount + sumatifCount + sasSpan;

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });        // No: lebar tetap
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Mapel: fleksibel
            for (int i = 0; i < formatifCount + sumatifCount + sasSpan; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) }); // nilai: lebar tetap

            int row = 0;

            // Baris header 1: [No][Mata Pelajaran][Asesmen Formatif (span formatifCount)][Asesmen Sumatif (span sumatifCount)][STS][SAS]
            AddRow(grid);
            // Both header rows must exist before the cells below set row spans of 2 across them.
            AddRow(grid);
            Cell(grid, "No", 0, 0, 2, 1, bold: true, center: true, bg: ScoreHeaderColors.NamaBg, fg: ScoreHeaderColors.NamaFg);
            Cell(grid, "Mata Pelajaran", 0, 1, 2, 1, bold: true, center: false, bg: ScoreHeaderColors.NamaBg, fg: ScoreHeaderColors.NamaFg);
            if (formatifCount > 0) Cell(grid, "Asesmen Formatif", 0, 2, 1, formatifCount, bold: true, center: true, bg: ScoreHeaderColors.FormatifBandBg, fg: ScoreHeaderColors.FormatifBandFg);
            // The summative band starts right after the formatifCount formative columns, so an empty formative
            // set shifts it to column 2.
            if (sumatifCount > 0) Cell(grid, "Asesmen Sumatif", 0, 2 + formatifCount, 1, sumatifCount, bold: true, center: true, bg: ScoreHeaderColors.SumatifBandBg, fg: ScoreHeaderColors.SumatifBandFg);
            // With 3 formative and 2 summative columns, STS lands in column 7 and SAS in column 8,
            // each spanning both header rows.
            Cell(grid, "STS", 0, 2 + formatifCount + sumatifCount, 2, 1, bold: true, center: true, bg: ScoreHeaderColors.StsBandBg, fg: ScoreHeaderColors.StsBandFg);
            if (withSas)
                Cell(grid, "SAS", 0, 3 + formatifCount + sumatifCount, 2, 1, bold: true, center: true, bg: ScoreHeaderColors.SasBandBg, fg: ScoreHeaderColors.SasBandFg);

            // Baris header 2: nomor kolom FORMATIF/SUMATIF
            for (int i = 1; i <= formatifCount; i++)
                Cell(grid, $"{i}", 1, 1 + i, 1, 1, bold: true, center: true, bg: ScoreHeaderColors.FormatifBg, fg: ScoreHeaderColors.FormatifFg);
            // Column 1 + formatifCount + j puts summative index 1 directly after the last formative column.
            for (int j = 1; j <= sumatifCount; j++)
                Cell(grid, $"{j}", 1, 1 + formatifCount + j, 1, 1, bold: true, center: true, bg: ScoreHeaderColors.SumatifBg, fg: ScoreHeaderColors.SumatifFg);

            // Data starts below the two header rows. AddPartition advances this shared counter, so
            // the second partition follows the first.
            row = 2;

            // Baris kelompok + data
            if (umum != null && umum.Rows.Count > 0)
                AddPartition("Mata Pelajaran Umum", umum);
            // A null or empty table adds neither a band nor rows.
            if (mulok != null && mulok.Rows.Count > 0)
                AddPartition("Muatan Lokal", mulok);

            return grid;

            // Local function that captures row, cols, formatifCount, sumatifCount and withSas, so it must run after the
            // header is built.
            void AddPartition(string title, DataTable t)
            {
                AddRow(grid);
                // The title cell spans every column, including SAS when present.
                Cell(grid, title, row, 0, 1, cols, bold: true, center: false, bg: Band);
                row++;

                // Numbering restarts at 1 for each partition.
                int no = 1;
                foreach (DataRow r in t.Rows)
                {
                    AddRow(grid);
                    Cell(grid, (no++).ToString(), row, 0, 1, 1, bold: false, center: true);
                    Cell(grid, r["Mata Pelajaran"]?.ToString() ?? "-", row, 1, 1, 1, bold: false, center: false);
                    for (int i = 1; i <= formatifCount; i++)
                        Cell(grid, r[$"F{i}"]?.ToString() ?? "0", row, 1 + i, 1, 1, bold: false, center: true);
                    for (int j = 1; j <= sumatifCount; j++)
                        Cell(grid, r[$"S{j}"]?.ToString() ?? "0", row, 1 + formatifCount + j, 1, 1, bold: false, center: true);

                    // STS is read directly, while SAS goes through Column, which returns "0" when
                    // this particular table lacks the column.
                    Cell(grid, r["STS"]?.ToString() ?? "0", row, 2 + formatifCount + sumatifCount, 1, 1, bold: true, center: true);

                    if (withSas)
                        Cell(grid, Column(r, "SAS"), row, 3 + formatifCount + sumatifCount, 1, 1, bold: true, center: true);

                    row++;
                }
            }
        }

        /// <summary>
        /// Examples: "F12" is true, while "F" (too short), "FX" and "SAS" for prefix 'S' are false.
        /// </summary>
        internal static bool IsIndexed(string name, char prefix) =>
            name.Length > 1 && name[0] == prefix && name.Skip(1).All(char.IsDigit);

        private static string Column(DataRow row, string name) =>
            row.Table.Columns.Contains(name) ? row[name]?.ToString() ?? "0" : "0";

        private static void AddRow(Grid g)
        {
            // Auto height lets each row grow to its tallest cell.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        /// <summary>Menempatkan border berisi teks pada sel (r,c), opsional merge rowspan/colspan.</summary>
        private static void Cell(Grid g, string text, int r, int c, int rs = 1, int cs = 1,
                                  bool bold = false, bool center = true, Brush? bg = null, Brush? fg = null)
        {
            var border = new Border
            {
                BorderBrush = Line,
                BorderThickness = new Thickness(0.5),
                Background = bg,
                Padding = new Thickness(5, 3, 5, 3)
            };
            var tb = new TextBlock
            {
                Text = text,
                FontSize = bold ? 12 : 11,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = fg ?? Brushes.Black,
                HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            border.Child = tb;

            Grid.SetRow(border, r);
            Grid.SetColumn(border, c);
            // A span of 1 is the default, so only merged header and band cells change it.
            Grid.SetRowSpan(border, rs);
            Grid.SetColumnSpan(border, cs);
            g.Children.Add(border);
        }
    }
}
