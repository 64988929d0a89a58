using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleDex.ViewModels;

namespace SolleDex.Views;

/// <summary>
/// Live grade monitoring view. The two-row band header is built in code:
/// descriptive labels ("Asesmen Formatif") above and short TP-index anchors
/// ("F1"…"Fn", "S1"…"Sn") below. The dynamic band cells are generated from
/// FormatifCount / SumatifCount on every refresh.
/// </summary>
public partial class OperatorNilaiLiveView : UserControl
{
    /// <summary>
    /// Gives each assessment one equal star column labelled with the prefix and a 1-based index, so
    /// count 3 with "F" yields F1, F2, F3. A count of 0 yields an empty grid. Only right and bottom
    /// borders are drawn, so neighbouring cells share a single divider line.
    /// </summary>
    internal static Grid BuildSubBand(int count, string prefix, Brush bg, Brush fg)
    {
        var sub = new Grid();
        for (int i = 0; i < count; i++)
        {
            sub.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var border = new Border
            {
                Background = bg,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                BorderThickness = new Thickness(0, 0, 1, 1),
                Child = new TextBlock
                {
                    Text = prefix + (i + 1), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = fg,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                }
            };
            Grid.SetColumn(border, i);
            sub.Children.Add(border);
        }
        return sub;
    }

    public OperatorNilaiLiveView()
    {
        InitializeComponent();

        // Each new data context gets its own PropertyChanged handler and an immediate rebuild, so
        // the header matches the counts before any change is raised.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged npc)
                npc.PropertyChanged += (_, pc) =>
                {
                    if (pc.PropertyName is "FormatifCount" or "SumatifCount" or "ShowScores")
                        BuildBand();
                };
            BuildBand();
        };

        Loaded += async (_, _) =>
        {
            // Teachers are loaded only when the view model should show them and holds none, so a
            // repeated Loaded does not fetch them again.
            if (DataContext is OperatorNilaiLiveViewModel vm && vm.ShowTeachers && !vm.HasTeachers)
                await vm.LoadTeachersAsync();
        };
    }

    private void OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Shared column styling is applied first, and then the Nama column gets a fuller header
        // text.
        GridColumns.Style(e, "Nama");
        if (e.PropertyName == "Nama")
            e.Column.Header = "Nama Siswa";
    }

    private void BuildBand()
    {
        // Returns without building when no matching view model is bound or the host element is not
        // yet available.
        if (DataContext is not OperatorNilaiLiveViewModel vm || BandHost is null) return;

        // Band widths are multiples of GridColumns.ValueWidth, the width of one score column, e.g.
        // 5 formative assessments give 320.
        var g = new Grid();
        // Rows of 36 and 32 make up the header height. The name column is fixed at 240, and STS
        // and SAS each take one score width.
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GridColumns.ValueWidth * vm.FormatifCount) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GridColumns.ValueWidth * vm.SumatifCount) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GridColumns.ValueWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GridColumns.ValueWidth) });

        // Name, STS and SAS cells span both rows, while the formative and summative labels fill
        // only the top row above their anchor sub-bands.
        Cell("Nama Siswa", 0, 0, 2, 1, ScoreHeaderColors.NamaBg, ScoreHeaderColors.NamaFg, left: true);
        Cell($"Asesmen Formatif (TP 1 – {vm.FormatifCount})", 0, 1, 1, 1,
            ScoreHeaderColors.FormatifBandBg, ScoreHeaderColors.FormatifBandFg);
        Cell($"Asesmen Sumatif (1 – {vm.SumatifCount})", 0, 2, 1, 1,
            ScoreHeaderColors.SumatifBandBg, ScoreHeaderColors.SumatifBandFg);
        Cell("STS", 0, 3, 2, 1, ScoreHeaderColors.StsBandBg, ScoreHeaderColors.StsBandFg);
        Cell("SAS", 0, 4, 2, 1, ScoreHeaderColors.SasBandBg, ScoreHeaderColors.SasBandFg);

        // Anchor row — short TP/S prefixes that align with the score columns below.
        var formatifSub = BuildSubBand(vm.FormatifCount, "F", ScoreHeaderColors.FormatifBg, ScoreHeaderColors.FormatifFg);
        Grid.SetRow(formatifSub, 1); Grid.SetColumn(formatifSub, 1);
        g.Children.Add(formatifSub);

        var sumatifSub = BuildSubBand(vm.SumatifCount, "S", ScoreHeaderColors.SumatifBg, ScoreHeaderColors.SumatifFg);
        Grid.SetRow(sumatifSub, 1); Grid.SetColumn(sumatifSub, 2);
        g.Children.Add(sumatifSub);

        // The whole header grid is replaced on each rebuild rather than updated in place.
        BandHost.Child = g;

        // Adds one bordered bold label to g at the given row, column and spans. With left set, the
        // text aligns left with a 12 margin instead of being centred.
        void Cell(string text, int row, int col, int rowSpan, int colSpan,
            Brush bg, Brush fg, bool left = false)
        {
            var border = new Border
            {
                Background = bg,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                BorderThickness = new Thickness(0, 0, 1, 1),
                Child = new TextBlock
                {
                    Text = text, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = fg,
                    Margin = new Thickness(left ? 12 : 0, 0, 0, 0),
                    HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            };
            Grid.SetRow(border, row); Grid.SetColumn(border, col);
            Grid.SetRowSpan(border, rowSpan); Grid.SetColumnSpan(border, colSpan);
            g.Children.Add(border);
        }
    }
}
