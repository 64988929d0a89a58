/*
 * Previews report pages one student at a time and prints either the current page or all of them.
 * Show is the entry point: it skips an empty list and opens the window modally. ShowPage rebuilds
 * the on-screen sheet from _index, and OnPrev and OnNext move that index within bounds. PrintPages
 * lays each snapshot out at the chosen printer's printable size and sends the whole set as one
 * fixed document.
 */
using SolleDex.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace SolleDex.Views.Dialogs;

public partial class RaporPrintPreviewWindow : Window
{
    private readonly IReadOnlyList<RaporPageSnapshot> _pages;
    private int _index;

    private RaporPrintPreviewWindow(IReadOnlyList<RaporPageSnapshot> pages)
    {
        InitializeComponent();
        _pages = pages;
        Loaded += (_, _) => ShowPage();
    }

    public static void Show(IReadOnlyList<RaporPageSnapshot> pages, Window? owner)
    {
        // An empty list opens no window, which guarantees that _pages[_index] in ShowPage always
        // exists.
        if (pages.Count == 0)
        {
            return;
        }
        // Falls back to the application's main window when no owner is given.
        new RaporPrintPreviewWindow(pages) { Owner = owner ?? Application.Current?.MainWindow }.ShowDialog();
    }

    private void ShowPage()
    {
        var snapshot = _pages[_index];
        Heading.Text = "Pratinjau Rapor — " + snapshot.StudentName;
        Title = Heading.Text;
        // A single page shows only the name; with several it shows position and name, e.g. the
        // second of three gives "2 / 3  ·  name".
        PageLabel.Text = _pages.Count == 1
            ? snapshot.StudentName
            : $"{_index + 1} / {_pages.Count}  ·  {snapshot.StudentName}";

        // The pager and the print-this-page button appear only when there is more than one page.
        var multi = _pages.Count > 1;
        PagerBar.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        PrintPageButton.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        PrevButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _pages.Count - 1;
        PrintButton.Content = multi ? $"Cetak Semua ({_pages.Count})" : "Cetak";

        PaperHost.Padding = new Thickness(36, 28, 36, 28);
        PaperHost.ClipToBounds = true;
        // With DownOnly, the Viewbox shrinks the sheet to fit the host but never enlarges it
        // beyond its built size.
        PaperHost.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Child = RaporSheetBuilder.BuildContent(snapshot, 721.7)
        };
    }

    private void OnPrev(object sender, RoutedEventArgs e)
    {
        if (_index > 0)
        {
            _index--;
            ShowPage();
        }
    }

    private void OnNext(object sender, RoutedEventArgs e)
    {
        if (_index < _pages.Count - 1)
        {
            _index++;
            ShowPage();
        }
    }

    /// <summary>
    /// Wraps the current snapshot in a one-element list so single and batch printing share one
    /// path.
    /// </summary>
    private void OnPrintPage(object sender, RoutedEventArgs e) => PrintPages(new[] { _pages[_index] });

    private void OnPrintAll(object sender, RoutedEventArgs e) => PrintPages(_pages);

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void PrintPages(IReadOnlyList<RaporPageSnapshot> pages)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var pageWidth = dialog.PrintableAreaWidth;
        var pageHeight = dialog.PrintableAreaHeight;

        var document = new System.Windows.Documents.FixedDocument();
        // Sets the paginator's page size to the printable area.
        document.DocumentPaginator.PageSize = new System.Windows.Size(pageWidth, pageHeight);

        foreach (var snapshot in pages)
        {
            var sheet = RaporSheetBuilder.BuildPaper(snapshot, pageWidth, pageHeight);
            // The sheet is never shown on screen, so it is measured, arranged and laid out here to
            // have its final size before printing.
            sheet.Measure(new System.Windows.Size(pageWidth, pageHeight));
            sheet.Arrange(new System.Windows.Rect(0, 0, pageWidth, pageHeight));
            sheet.UpdateLayout();

            var page = new System.Windows.Documents.FixedPage
            {
                Width = pageWidth,
                Height = pageHeight,
                Background = System.Windows.Media.Brushes.White
            };
            System.Windows.Documents.FixedPage.SetLeft(sheet, 0);
            System.Windows.Documents.FixedPage.SetTop(sheet, 0);
            page.Children.Add(sheet);

            var content = new System.Windows.Documents.PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            document.Pages.Add(content);
        }

        // Names the print job after the student, or uses a class-wide name for several pages.
        var documentName = pages.Count == 1 ? "Rapor " + pages[0].StudentName : "Rapor kelas";
        dialog.PrintDocument(document.DocumentPaginator, documentName);
    }
}
