/*
 * Code-behind for the class report card screen: it redraws the grade table whenever the view model
 * swaps either of its two tables, and it drives printing and PDF/Excel export. Table rebuilds go
 * through QueueRebuild, so a burst of change notifications becomes one Rebuild on the dispatcher.
 * Each output handler first awaits RefreshForOutputAsync, then Collect turns the view model into
 * RaporPageSnapshot pages. For all students, Collect selects each student in turn and afterwards
 * restores the earlier selection. The pages then go to the print preview, or are saved to a chosen
 * path and archived through the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolleDex.Models;
using SolleDex.ViewModels;
using SolleDex.Views.Dialogs;

namespace SolleDex.Views;

public partial class RaporKelasView : UserControl
{
    /// <summary>
    /// True while a Rebuild is waiting on the dispatcher; QueueRebuild checks it so that several
    /// notifications in a row schedule only one pass.
    /// </summary>
    private bool _rebuildQueued;

    public RaporKelasView()
    {
        InitializeComponent();
        // Each new DataContext that raises PropertyChanged gets a handler that reacts only to the
        // two table properties; the direct QueueRebuild call below covers the state the new
        // context already has.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is INotifyPropertyChanged inpc)
            {
                inpc.PropertyChanged += (o, args) =>
                {
                    if (args.PropertyName is "UmumTable" or "MulokTable")
                    {
                        QueueRebuild();
                    }
                };
            }
            QueueRebuild();
        };
    }

    private void QueueRebuild()
    {
        if (_rebuildQueued)
        {
            return;
        }
        _rebuildQueued = true;
        // Background priority runs after layout, render and data binding work, so the rebuild sees
        // settled values. The flag is cleared before Rebuild, so a change raised during Rebuild
        // can queue a fresh pass.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            _rebuildQueued = false;
            Rebuild();
        }));
    }

    private void Rebuild()
    {
        if (DataContext is not RaporKelasViewModel vm)
        {
            return;
        }
        // The host is emptied only when both tables are null; otherwise the builder gets each
        // view's underlying DataTable, and one of them may be null.
        RaporTableHost.Content = (vm.UmumTable is null && vm.MulokTable is null)
            ? null
            : RaporTableBuilder.Build(vm.UmumTable?.Table, vm.MulokTable?.Table);
    }

    private async void OnPrintAll(object sender, RoutedEventArgs e)
    {
        // A false result from the refresh stops the action with nothing shown; the view model
        // decides what the user is told.
        if (DataContext is not RaporKelasViewModel vm || !await vm.RefreshForOutputAsync())
        {
            return;
        }
        var snapshots = Collect(allStudents: true);
        if (snapshots is null)
        {
            return;
        }
        RaporPrintPreviewWindow.Show(snapshots, Window.GetWindow(this));
    }

    private async void OnPrint(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RaporKelasViewModel vm || !await vm.RefreshForOutputAsync())
        {
            return;
        }
        var snapshots = Collect(allStudents: false);
        if (snapshots is null)
        {
            return;
        }
        RaporPrintPreviewWindow.Show(snapshots, Window.GetWindow(this));
    }

    private void OnExcel(object sender, RoutedEventArgs e) => SaveFile(allStudents: false, pdf: false);

    private void OnExcelAll(object sender, RoutedEventArgs e) => SaveFile(allStudents: true, pdf: false);

    private void OnPdf(object sender, RoutedEventArgs e) => SaveFile(allStudents: false, pdf: true);

    private void OnPdfAll(object sender, RoutedEventArgs e) => SaveFile(allStudents: true, pdf: true);

    /// <summary>
    /// Shared by the four Excel/PDF handlers: refresh, collect pages, ask for a path, write the
    /// file, then archive it.
    /// </summary>
    private async void SaveFile(bool allStudents, bool pdf)
    {
        if (DataContext is not RaporKelasViewModel vm || !await vm.RefreshForOutputAsync())
        {
            return;
        }
        var snapshots = Collect(allStudents);
        if (snapshots is null)
        {
            return;
        }

        string ext = pdf ? "pdf" : "xlsx";
        string label = pdf ? "PDF" : "Excel";
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = allStudents ? $"Simpan {label} rapor seluruh siswa" : $"Simpan {label} rapor siswa",
            FileName = FileName(snapshots, allStudents, ext),
            Filter = pdf ? "PDF (*.pdf)|*.pdf" : "Excel (*.xlsx)|*.xlsx",
            DefaultExt = ext
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            if (pdf)
            {
                RaporFileExport.SavePdf(snapshots, dialog.FileName);
            }
            else
            {
                RaporFileExport.SaveExcel(snapshots, dialog.FileName);
            }
            // DataContext is read again after the awaits instead of reusing vm. The archive call
            // is inside the try, so an archive failure shows the same warning even though the
            // local file was already written.
            if (DataContext is RaporKelasViewModel current)
            {
                current.StatusMessage = $"{label} rapor tersimpan lokal; mengarsipkan ke Cloudeka…";
                await current.ArchiveFileAsync(dialog.FileName, allStudents);
                current.StatusMessage = $"{label} rapor tersimpan lokal dan di Cloudeka: {System.IO.Path.GetFileName(dialog.FileName)}";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Berkas rapor belum dapat disimpan. {ex.Message}", $"Unduh {label}", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Satu halaman per siswa. Snapshot ini adalah data murni, jadi dokumen pratinjau bisa dibuat berkali-kali.
    /// </summary>
    private List<RaporPageSnapshot>? Collect(bool allStudents)
    {
        if (DataContext is not RaporKelasViewModel vm)
        {
            return null;
        }
        if (allStudents)
        {
            if (vm.AllStudents.Count == 0)
            {
                MessageBox.Show("Pilih kelas yang memiliki siswa terlebih dahulu.", "Rapor", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            var original = vm.SelectedStudent;
            var result = new List<RaporPageSnapshot>();
            // ToList makes the loop run over a fixed copy, so the collection can change during
            // SelectStudent without breaking the enumeration. Each snapshot is taken right after
            // its selection, while the view model shows that student.
            foreach (var student in vm.AllStudents.ToList())
            {
                vm.SelectStudent(student);
                result.Add(RaporPageSnapshot.From(vm));
            }
            // If no student was selected before, the last student in the list stays selected.
            if (original is not null)
            {
                vm.SelectStudent(original);
            }
            return result;
        }
        if (vm.SelectedStudent is null)
        {
            MessageBox.Show("Pilih siswa terlebih dahulu.", "Rapor", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        return [RaporPageSnapshot.From(vm)];
    }

    private static string FileName(IReadOnlyList<RaporPageSnapshot> pages, bool allStudents, string ext)
    {
        // Collect never returns an empty list, so pages[0] exists. Example: class "5/A" becomes
        // "5_A" because '/' is an invalid file name character.
        string name = allStudents ? pages[0].ClassName : pages[0].StudentName;
        foreach (char invalid in System.IO.Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Rapor";
        }
        // Any title without "SAS", including the default "(RAPOR STS)", gives "STS"; e.g. a title
        // with "SAS" and class "5/A" gives "Rapor_SAS_5_A.xlsx".
        string type = pages[0].RaporTitle.Contains("SAS") ? "SAS" : "STS";
        return $"Rapor_{type}_{name}.{ext}";
    }
}

/// <summary>
/// Data pratinjau diambil sekali dan dibekukan. Membuat dokumen per siswa tidak bergantung pada pemilihan aktif,
/// koneksi, maupun model yang sedang dipakai layar utama.
/// </summary>
public sealed class RaporPageSnapshot
{
    /// <summary>
    /// From assigns every property, so these defaults only apply to instances created some other
    /// way.
    /// </summary>
    public string StudentName { get; init; } = "-";
    public string StudentNisn { get; init; } = "-";
    public string ClassName { get; init; } = "-";
    public string YearSemester { get; init; } = "-";
    public string RaporTitle { get; init; } = "(RAPOR STS)";
    public string HomeroomNote { get; init; } = "-";
    public string PlaceDate { get; init; } = string.Empty;
    public string WaliName { get; init; } = "-";
    public string KepsekName { get; init; } = "-";
    public System.Windows.Media.ImageSource? WaliQr { get; init; }
    public System.Windows.Media.ImageSource? KepsekQr { get; init; }
    public System.Data.DataTable? Umum { get; init; }
    public System.Data.DataTable? Mulok { get; init; }

    public static RaporPageSnapshot From(RaporKelasViewModel vm)
    {
        return new RaporPageSnapshot
        {
            StudentName = vm.StudentName,
            StudentNisn = vm.StudentNisn,
            ClassName = vm.ClassName,
            YearSemester = vm.YearSemester,
            RaporTitle = vm.RaporTitle,
            HomeroomNote = vm.HomeroomNote,
            PlaceDate = vm.PlaceDate,
            WaliName = vm.WaliName,
            KepsekName = vm.KepsekName,
            WaliQr = vm.WaliQr,
            KepsekQr = vm.KepsekQr,
            Umum = Copy(vm.UmumTable),
            Mulok = Copy(vm.MulokTable)
        };
    }

    /// <summary>
    /// DataTable.Copy duplicates schema and rows from the view's Table, not the view itself, so the
    /// view's RowFilter and Sort are not carried into the snapshot.
    /// </summary>
    private static System.Data.DataTable? Copy(System.Data.DataView? view) => view?.Table?.Copy();
}
