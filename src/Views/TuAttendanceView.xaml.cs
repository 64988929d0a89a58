/*
 * Code-behind for the TU attendance table that shows or hides employee columns according to the
 * view model. It polls the teacher recap every five seconds while the view is loaded and visible.
 * On request it scrolls the recap details panel into view.
 */
namespace SolleDex.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using SolleDex.ViewModels;

public partial class TuAttendanceView : UserControl
{
    private readonly DispatcherTimer _recapTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public TuAttendanceView()
    {
        this.InitializeComponent();
        this.DataContextChanged += (_, _) => this.UpdateEmployeeColumns();
        // Also applied once at construction, in case a DataContext is already set.
        this.UpdateEmployeeColumns();
        this._recapTimer.Tick += async (_, _) =>
        {
            if (this.IsVisible && this.DataContext is TuAttendanceViewModel viewModel)
            {
                await viewModel.PollTeacherRecapAsync();
            }
        };
        this.Loaded += (_, _) => this._recapTimer.Start();
        this.Unloaded += (_, _) => this._recapTimer.Stop();
    }

    /// <summary>
    /// Queued at Background priority so the scroll runs after pending layout work.
    /// </summary>
    private void ShowRecapDetails(object sender, RoutedEventArgs e) =>
        this.Dispatcher.BeginInvoke(() => this.RecapDetailsPanel.BringIntoView(), System.Windows.Threading.DispatcherPriority.Background);

    private void UpdateEmployeeColumns()
    {
        if (this.DataContext is not TuAttendanceViewModel viewModel)
        {
            return;
        }

        foreach (var column in this.AttendanceTable.Columns)
        {
            // Matches on the header text, so the column is found only while its header stays
            // exactly this string.
            if ((string)column.Header == "Catat manual")
            {
                column.Visibility = viewModel.IsGuru ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // When IsGuru is set, columns 2 to 7 all show; otherwise only column 3 shows, plus column
        // 2 when ShowStudentMachines is set. This requires the table to have at least eight
        // columns.
        for (var column = 2; column < 8; column++)
        {
            this.AttendanceTable.Columns[column].Visibility =
                viewModel.IsGuru || column == 3 || (column == 2 && viewModel.ShowStudentMachines)
                    ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
