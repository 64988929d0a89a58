/*
 * Builds one report card page as a WPF element tree from a RaporPageSnapshot. The page has a
 * header with logo and titles, a two-by-two identity grid, the subject tables from
 * RaporTableBuilder, a homeroom note box, and signature blocks with optional QR images.
 * BuildContent lays this out at a fixed width and lets the height grow. BuildPaper places that
 * content on an A4-sized white sheet, where a down-only Viewbox shrinks content that is too tall
 * instead of cutting it off. Every call creates new elements, so each page and each preview, print
 * or PDF run gets its own tree. Only the frozen logo bitmap is shared.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolleDex.Views;

/// <summary>
/// Kertas A4 untuk pratinjau, cetak, dan PDF. Semua ukuran menggunakan pixel pada 96 DPI.
/// </summary>
public static class RaporSheetBuilder
{
    /// <summary>
    /// A4 is 210 × 297 mm; at 96 pixels per inch that is 210 / 25.4 × 96 ≈ 793.7 by 297 / 25.4 × 96
    /// ≈ 1122.5.
    /// </summary>
    public const double A4Width = 793.7;
    public const double A4Height = 1122.5;

    /// <summary>
    /// Loaded once, when the class is first used, and shared by every header image.
    /// </summary>
    private static readonly BitmapImage LogoSource = LoadLogo();

    public static FrameworkElement BuildPaper(RaporPageSnapshot page, double width, double height)
    {
        // 72 is the left plus right padding of 36 each, with 240 as a floor. For A4 the content is
        // 721.7 wide, and the Viewbox has 1122.5 − 56 = 1066.5 of height before it scales
        // anything.
        var content = BuildContent(page, Math.Max(240, width - 72));
        return new Border
        {
            Width = width,
            Height = height,
            Background = Brushes.White,
            Padding = new Thickness(36, 28, 36, 28),
            SnapsToDevicePixels = true,
            ClipToBounds = true,
            Child = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                Child = content
            }
        };
    }

    public static FrameworkElement BuildContent(RaporPageSnapshot page, double contentWidth)
    {
        // The fixed width makes text wrap and tables lay out at page width; the StackPanel's
        // height follows its content.
        var content = new StackPanel { Width = contentWidth };
        content.Children.Add(Header(page.RaporTitle));

        // Two equal star columns: name and NIS/NISN on the left, class and school year on the
        // right.
        var identity = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        identity.ColumnDefinitions.Add(new ColumnDefinition());
        identity.ColumnDefinitions.Add(new ColumnDefinition());
        identity.RowDefinitions.Add(new RowDefinition());
        identity.RowDefinitions.Add(new RowDefinition());
        Put(identity, Label($"Nama Peserta Didik : {page.StudentName}"), 0, 0);
        Put(identity, Label($"Kelas : {page.ClassName}"), 0, 1);
        Put(identity, Label($"NIS / NISN : {page.StudentNisn}"), 1, 0);
        Put(identity, Label($"Tahun Ajaran : {page.YearSemester}"), 1, 1);
        content.Children.Add(identity);

        content.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 0, 0, 10)
        });
        // A new table element is built for each call from the snapshot's copied tables, because a
        // WPF element can belong to only one parent tree.
        content.Children.Add(RaporTableBuilder.Build(page.Umum, page.Mulok));

        content.Children.Add(new TextBlock
        {
            Text = "Saran Wali Kelas",
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            Margin = new Thickness(0, 16, 0, 4)
        });
        content.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            MinHeight = 44,
            Child = new TextBlock
            {
                Text = page.HomeroomNote,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            }
        });

        // The parent block sits in column 0 by default and the homeroom teacher in column 1; the
        // principal's block follows below, centered on its own row.
        var signatures = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        signatures.ColumnDefinitions.Add(new ColumnDefinition());
        signatures.ColumnDefinitions.Add(new ColumnDefinition());
        signatures.Children.Add(ParentSign());
        var wali = WaliSign(page);
        Grid.SetColumn(wali, 1);
        signatures.Children.Add(wali);
        content.Children.Add(signatures);
        content.Children.Add(KepsekSign(page));
        return content;
    }

    private static BitmapImage LoadLogo()
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/Assets/logo.png", UriKind.Absolute);
        // OnLoad reads the whole image during EndInit, and Freeze makes it read-only, so one
        // instance can be shared across pages and threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static Grid Header(string raporTitle)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // The two side columns are the same width, so the title column stays centered on the page;
        // the right column stays empty to balance the logo.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });

        grid.Children.Add(new Image
        {
            Source = LogoSource,
            Width = 72,
            Height = 72,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Center("SDIT SOLVOVEL DOMPU", 14, FontWeights.SemiBold));
        text.Children.Add(Center("LAPORAN HASIL BELAJAR EVALUASI TRIWULAN", 16, FontWeights.Bold, new Thickness(0, 4, 0, 0)));
        text.Children.Add(Center(raporTitle, 12, FontWeights.SemiBold, new Thickness(0, 2, 0, 0)));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// With no margin given, the text block gets a zero margin.
    /// </summary>
    private static TextBlock Center(string text, double size, FontWeight weight, Thickness? margin = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = margin ?? new Thickness(0)
    };

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        FontSize = 12,
        Margin = new Thickness(0, 0, 0, 4),
        TextWrapping = TextWrapping.Wrap
    };

    private static void Put(Grid grid, UIElement child, int row, int column)
    {
        Grid.SetRow(child, row);
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>
    /// The 70-pixel top margin on the line leaves blank space for a handwritten signature.
    /// </summary>
    private static StackPanel ParentSign() => new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(20, 0, 0, 0),
        Children =
        {
            new TextBlock { Text = "Orang Tua / Wali,", FontSize = 12 },
            new Border
            {
                Height = 1,
                Width = 140,
                Background = Brushes.Black,
                Margin = new Thickness(0, 70, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            }
        }
    };

    private static StackPanel WaliSign(RaporPageSnapshot page) => new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 0, 20, 0),
        Children =
        {
            Center(page.PlaceDate, 12, FontWeights.Normal),
            Center($"Wali Kelas {page.ClassName}", 12, FontWeights.Normal),
            Qr(page.WaliQr),
            new TextBlock
            {
                Text = "Ditandatangani digital",
                FontSize = 8,
                Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                HorizontalAlignment = HorizontalAlignment.Center
            },
            new TextBlock
            {
                Text = page.WaliName,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                TextDecorations = TextDecorations.Underline,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        }
    };

    private static StackPanel KepsekSign(RaporPageSnapshot page) => new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 16, 0, 0),
        Children =
        {
            Center("Mengetahui,", 12, FontWeights.Normal),
            Center("Kepala Sekolah", 12, FontWeights.Normal),
            Qr(page.KepsekQr),
            new TextBlock
            {
                Text = page.KepsekName,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                TextDecorations = TextDecorations.Underline,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        }
    };

    /// <summary>
    /// With no QR image, an empty 90 × 90 border takes its place, so the signature blocks keep the
    /// same height and position either way.
    /// </summary>
    private static FrameworkElement Qr(ImageSource? source) => source is null
        ? new Border { Width = 90, Height = 90, Margin = new Thickness(0, 4, 0, 0) }
        : new Image { Source = source, Width = 90, Height = 90, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
}
