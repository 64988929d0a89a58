/*
 * Shows a PDF held as a byte array one rendered page at a time, with toolbar buttons to step
 * through pages, save the original bytes and print. On load it reads the page count on a worker
 * thread and then shows the first page through PageAsync. Render turns one page into a frozen WPF
 * bitmap that PageAsync and PrintAsync build off the UI thread. The _busy and _count fields gate
 * navigation and printing, and UpdateButtons refreshes the buttons after every change to them.
 * When the preview fails, PreviewFailureMessage supplies the status text, and saving still works
 * because it needs only the bytes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Microsoft.Win32;

namespace SolleDex.Views.Dialogs;

public sealed class NativePdfWindow : Window
{
    /// <summary>
    /// Original PDF bytes, used both for rendering and, unchanged, for saving.
    /// </summary>
    private readonly byte[] _pdf;
    private readonly string _fileName;
    private readonly Image _image = new() { Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
    private readonly TextBlock _status = new() { Margin = new Thickness(16, 6, 16, 12), TextWrapping = TextWrapping.Wrap };
    private readonly WrapPanel _toolbar = new() { Margin = new Thickness(12, 8, 12, 0) };
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Button _print;
    /// <summary>
    /// Zero-based index of the page on screen; PageAsync keeps it within 0 to _count - 1.
    /// </summary>
    private int _index;
    /// <summary>
    /// Stays 0 until the page count loads and is reset to 0 on failure, which disables navigation
    /// and printing.
    /// </summary>
    private int _count;
    /// <summary>
    /// Set while a page render or a print job runs, so that a second one cannot start on top of it.
    /// </summary>
    private bool _busy;

    public NativePdfWindow(byte[] pdf, string name)
    {
        _pdf = pdf;
        // Any extension is swapped for ".pdf", e.g. "Rapor A.tmp" becomes "Rapor A.pdf"; this is
        // the default save name and the print job name.
        _fileName = Path.GetFileNameWithoutExtension(name) + ".pdf";
        Title = name;
        Width = 1060;
        Height = 800;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = Application.Current?.MainWindow;

        var panel = new DockPanel();
        DockPanel.SetDock(_toolbar, Dock.Top);
        _previous = NativeUi.Button("Sebelumnya", () => PageAsync(-1));
        _next = NativeUi.Button("Berikutnya", () => PageAsync(1));
        _print = NativeUi.Button("Cetak", PrintAsync);
        _toolbar.Children.Add(_previous);
        _toolbar.Children.Add(_next);
        _toolbar.Children.Add(NativeUi.Button("Simpan PDF", SaveAsync));
        _toolbar.Children.Add(_print);
        panel.Children.Add(_toolbar);

        DockPanel.SetDock(_status, Dock.Top);
        panel.Children.Add(_status);
        // _count is still 0 here, so the previous, next and print buttons start disabled.
        UpdateButtons();

        panel.Children.Add(new ScrollViewer
        {
            Content = _image,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = panel;

        Loaded += async (_, _) =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                _status.Text = "Menyiapkan pratinjau PDF…";
                // The count is read off the UI thread; the await resumes on the UI thread, so the
                // following status and page updates touch controls safely.
                _count = await Task.Run(() => PDFtoImage.Conversion.GetPageCount(_pdf));
                // A document with no pages is thrown into the catch below, so it gets the same
                // failure message as a broken file.
                if (_count < 1) throw new InvalidDataException("PDF tidak memiliki halaman.");
                // With _index at 0, a delta of 0 shows the first page.
                await PageAsync(0);
                Serilog.Log.Information("Render pratinjau PDF lokal: {Pages} halaman, {Ms}ms", _count, sw.ElapsedMilliseconds);
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning(exception, "Komponen pratinjau PDF tidak dapat dimuat ({Ms}ms)", sw.ElapsedMilliseconds);
                // Keeps navigation and printing disabled after a failed load.
                _count = 0;
                _status.Text = PreviewFailureMessage(exception);
                UpdateButtons();
            }
        };
        // Keeps the page image 60 px narrower than the window but never below 300 px, e.g. 1060
        // gives 1000 and 320 gives 300.
        SizeChanged += (_, _) => _image.Width = Math.Max(300, ActualWidth - 60);
    }

    /// <summary>
    /// Renders the zero-based page at 150 DPI through PDFtoImage, encodes it to PNG and decodes it
    /// into a BitmapImage. OnLoad caching reads the whole stream during EndInit, so the stream can
    /// be disposed on return, and Freeze lets a bitmap built inside Task.Run be used on the UI
    /// thread.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapSource Render(byte[] pdf, int page)
    {
        using var bitmap = PDFtoImage.Conversion.ToImage(pdf, page, options: new PDFtoImage.RenderOptions(Dpi: 150));
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A delta of -1 or +1 steps one page and 0 reloads the current page; clamping makes steps past
    /// either end re-render the edge page, e.g. index 0 with -1 stays 0.
    /// </summary>
    private async Task PageAsync(int delta)
    {
        if (_busy || _count == 0) return;
        _busy = true;
        UpdateButtons();
        try
        {
            _index = Math.Clamp(_index + delta, 0, _count - 1);
            _status.Text = "Memuat halaman…";
            // Copies the index so the worker lambda renders the page chosen here, whatever _index
            // is later.
            var page = _index;
            _image.Source = await Task.Run(() => Render(_pdf, page));
            // Shows the page number counting from one.
            _status.Text = $"Halaman {_index + 1} / {_count}";
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "Halaman PDF tidak dapat ditampilkan");
            _status.Text = PreviewFailureMessage(exception);
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    /// <summary>
    /// Missing or unloadable assemblies and native libraries get the message about an incomplete
    /// viewer component; every other error gets the generic retry message.
    /// </summary>
    internal static string PreviewFailureMessage(Exception error) => error is FileNotFoundException
        or FileLoadException or DllNotFoundException or BadImageFormatException
        ? "Komponen penampil PDF belum lengkap. Perbarui aplikasi melalui installer terbaru. PDF tetap dapat disimpan dengan tombol Simpan PDF."
        : "Pratinjau PDF belum dapat dimuat. Coba buka kembali rapor, atau gunakan Simpan PDF untuk menyimpan berkasnya.";

    private void UpdateButtons()
    {
        // Previous is enabled only past the first page, next only before the last; both need a
        // loaded count and no work in progress.
        _previous.IsEnabled = !_busy && _count > 0 && _index > 0;
        _next.IsEnabled = !_busy && _count > 0 && _index < _count - 1;
        _print.IsEnabled = !_busy && _count > 0;
    }

    /// <summary>
    /// Writes the original bytes, not the rendered images, so saving works even when the preview
    /// failed and is not blocked by _busy. Cancelling does nothing, and write errors appear in the
    /// status line.
    /// </summary>
    private async Task SaveAsync()
    {
        var dialog = new SaveFileDialog
        {
            FileName = _fileName,
            Filter = "PDF|*.pdf",
            AddExtension = true,
            DefaultExt = ".pdf"
        };
        try
        {
            if (dialog.ShowDialog(this) == true)
            {
                await File.WriteAllBytesAsync(dialog.FileName, _pdf);
                _status.Text = "PDF tersimpan.";
            }
        }
        catch (Exception exception) { _status.Text = "PDF belum tersimpan: " + exception.Message; }
    }

    /// <summary>
    /// Renders every page again and puts each one, scaled uniformly, into a fixed page the size of
    /// the printable area. A cancelled dialog returns before _busy is set; after that, _busy stays
    /// set for the whole loop so paging stays blocked.
    /// </summary>
    private async Task PrintAsync()
    {
        if (_busy || _count == 0) return;
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;
        _busy = true;
        UpdateButtons();
        try
        {
            var document = new System.Windows.Documents.FixedDocument();
            for (var page = 0; page < _count; page++)
            {
                _status.Text = $"Menyiapkan cetak {page + 1} / {_count}…";
                var index = page;
                var image = await Task.Run(() => Render(_pdf, index));
                var fixedPage = new System.Windows.Documents.FixedPage
                {
                    Width = dialog.PrintableAreaWidth,
                    Height = dialog.PrintableAreaHeight
                };
                fixedPage.Children.Add(new Image
                {
                    Source = image,
                    Width = fixedPage.Width,
                    Height = fixedPage.Height,
                    Stretch = Stretch.Uniform
                });
                var content = new System.Windows.Documents.PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
                document.Pages.Add(content);
            }
            // The file name serves as the print job's description.
            dialog.PrintDocument(document.DocumentPaginator, _fileName);
            _status.Text = "Dikirim ke printer.";
        }
        catch (Exception exception) { _status.Text = "Cetak belum berhasil: " + exception.Message; }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }
}
