/*
 * Loads its XAML layout and marks bring-into-view requests as handled, so enclosing scrolling does
 * not jump.
 */
namespace SolleDex.Views;

using System.Windows;
using System.Windows.Controls;

public partial class TeacherMonitoringView : UserControl
{
    public TeacherMonitoringView() { InitializeComponent(); }
    private void SuppressBringIntoView(object sender, RequestBringIntoViewEventArgs e) => e.Handled = true;
}
