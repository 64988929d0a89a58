/*
 * Polls the attendance view model every five seconds while the view is loaded and visible.
 */
using System.Windows;
using System.Windows.Controls;
using SolleDex.ViewModels;
namespace SolleDex.Views;
public partial class TeacherAttendanceView : UserControl
{
    private readonly System.Windows.Threading.DispatcherTimer _timer = new(){Interval=TimeSpan.FromSeconds(5)};
    public TeacherAttendanceView(){InitializeComponent();
        // A tick does nothing while the view is hidden or has another DataContext. The timer only
        // stops on Unloaded.
        _timer.Tick+=async(_,_)=>{if(IsVisible&&DataContext is TeacherAttendanceViewModel vm)await vm.PollRefreshAsync();};
        Loaded+=(_,_)=>_timer.Start();Unloaded+=(_,_)=>_timer.Stop();}
}
