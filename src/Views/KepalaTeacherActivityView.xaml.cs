/*
 * Code-behind for the teacher activity view; it only calls InitializeComponent.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class KepalaTeacherActivityView : UserControl
{
    public KepalaTeacherActivityView()
    {
        InitializeComponent();
    }
}
