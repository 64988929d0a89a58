/*
 * Asks the view model to refresh every five seconds while the view is visible. The timer runs from
 * Loaded until Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SolleDex.ViewModels;

namespace SolleDex.Views;

public partial class MyDutyView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public MyDutyView()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) =>
        {
            if (IsVisible && DataContext is MyDutyViewModel vm)
                await vm.PollRefreshAsync();
        };
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }
}
