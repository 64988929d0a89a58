using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace SolleDex.Views;

/// <summary>
/// One class's weekly timetable, with days across and lesson times down, that can be saved as a
/// picture or printed. It shows only the lessons it was given and reads nothing from the server.
/// </summary>
public sealed class ClassSchedulePreviewWindow : Window
{
    private static readonly string[] DayOrder = ["senin", "selasa", "rabu", "kamis", "jumat", "sabtu", "minggu"];
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(205, 214, 208));
    private static readonly Brush HeaderFill = new SolidColorBrush(Color.FromRgb(236, 243, 238));
    private readonly string _classLabel;
    private readonly string _yearName;
    private readonly ClassScheduleLesson[] _lessons;
    private readonly TextBlock _status = new() { Margin = new Thickness(16, 0, 16, 8), TextWrapping = TextWrapping.Wrap };

    public ClassSchedulePreviewWindow(string classLabel, string yearName, ClassScheduleLesson[] lessons)
    {
        _classLabel = classLabel;
        _yearName = yearName;
        _lessons = lessons;
        Title = "Pratinjau jadwal · " + classLabel;
        Width = 1100;
        Height = 760;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new DockPanel();
        var toolbar = new WrapPanel { Margin = new Thickness(12, 8, 12, 0) };
        toolbar.Children.Add(NativeUi.Button("Simpan gambar", SaveImageAsync, true));
        toolbar.Children.Add(NativeUi.Button("Cetak", () => { Print(); return Task.CompletedTask; }));
        toolbar.Children.Add(NativeUi.Button("Tutup", () => { Close(); return Task.CompletedTask; }));
        DockPanel.SetDock(toolbar, Dock.Top);
        panel.Children.Add(toolbar);
        DockPanel.SetDock(_status, Dock.Top);
        panel.Children.Add(_status);
        var sheet = BuildSheet();
        sheet.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.Margin = new Thickness(16);
        panel.Children.Add(new ScrollViewer
        {
            Content = sheet,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(244, 246, 245))
        });
        Content = panel;
        _status.Text = $"{lessons.Length} jadwal. Simpan sebagai gambar PNG atau cetak langsung.";
    }

    /// <summary>
    /// Builds a fresh sheet on every call, because a picture or a print needs an element outside
    /// the window's tree; rendering the one on screen would carry its scroll offset and margin.
    /// </summary>
    private FrameworkElement BuildSheet()
    {
        // Days run Monday to Sunday. A stored day outside that list still gets its own column at
        // the end, so no lesson is left out.
        var days = DayOrder.Where(day => _lessons.Any(l => l.Day == day))
            .Concat(_lessons.Select(l => l.Day).Distinct().Where(day => !DayOrder.Contains(day)))
            .ToList();
        // Times are "HH:mm", so ordinal order is clock order.
        var slots = _lessons.Select(l => (l.Start, l.End)).Distinct()
            .OrderBy(s => s.Start, StringComparer.Ordinal).ThenBy(s => s.End, StringComparer.Ordinal)
            .ToList();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        foreach (var _ in days)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell(grid, 0, 0, "Jam", true);
        for (var i = 0; i < days.Count; i++)
        {
            Cell(grid, 0, i + 1, _lessons.First(l => l.Day == days[i]).DayLabel, true);
        }
        for (var row = 0; row < slots.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var (start, end) = slots[row];
            Cell(grid, row + 1, 0, start + "–" + end, true);
            for (var column = 0; column < days.Count; column++)
            {
                // Two lessons stored for the same day and time are both shown, one under the
                // other, rather than one hiding the other.
                var text = string.Join("\n\n", _lessons
                    .Where(l => l.Day == days[column] && l.Start == start && l.End == end)
                    .Select(l => l.Subject + "\n" + l.Teacher));
                Cell(grid, row + 1, column + 1, text, false);
            }
        }

        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = "Jadwal Pelajaran", FontSize = 22, FontWeight = FontWeights.Bold });
        content.Children.Add(new TextBlock { Text = _classLabel, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
        if (_yearName.Length > 0)
        {
            content.Children.Add(new TextBlock { Text = "Tahun ajaran " + _yearName, FontSize = 14, Margin = new Thickness(0, 2, 0, 0) });
        }
        grid.Margin = new Thickness(0, 16, 0, 0);
        content.Children.Add(grid);
        return new Border { Background = Brushes.White, Padding = new Thickness(28), Child = content };
    }

    /// <summary>
    /// Left and top lines are drawn only on the first column and row, so neighbouring cells share
    /// one line instead of doubling it.
    /// </summary>
    private static void Cell(Grid grid, int row, int column, string text, bool header)
    {
        var border = new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(column == 0 ? 1 : 0, row == 0 ? 1 : 0, 1, 1),
            Background = header ? HeaderFill : Brushes.White,
            Padding = new Thickness(10, 8, 10, 8),
            MinHeight = header ? 0 : 56,
            Child = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
    }

    /// <summary>
    /// An element that never enters a window has no layout until it is measured and arranged by
    /// hand; without this it renders or prints blank.
    /// </summary>
    private static void Layout(FrameworkElement element, Size size)
    {
        element.Measure(size);
        element.Arrange(new Rect(element.DesiredSize));
        element.UpdateLayout();
    }

    private async Task SaveImageAsync()
    {
        var name = string.Concat(_classLabel.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
        var dialog = new SaveFileDialog
        {
            FileName = $"Jadwal {name}.png",
            Filter = "Gambar PNG|*.png",
            DefaultExt = ".png",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var sheet = BuildSheet();
            Layout(sheet, new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Twice screen resolution (192 DPI) keeps the picture sharp when it is printed or
            // zoomed.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(sheet.ActualWidth * 2), (int)Math.Ceiling(sheet.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
            bitmap.Render(sheet);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            await File.WriteAllBytesAsync(dialog.FileName, stream.ToArray());
            _status.Text = "Gambar jadwal tersimpan.";
        }
        catch (Exception ex) { _status.Text = "Gambar belum tersimpan: " + ex.Message; }
    }

    private void Print()
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        try
        {
            var page = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            // A wide week is shrunk to the printable area and never enlarged, so one class always
            // prints on one page.
            var fit = new Viewbox { Child = BuildSheet(), Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Width = page.Width, Height = page.Height };
            Layout(fit, page);
            dialog.PrintVisual(fit, Title);
            _status.Text = "Jadwal dikirim ke printer.";
        }
        catch (Exception ex) { _status.Text = "Cetak belum berhasil: " + ex.Message; }
    }
}
