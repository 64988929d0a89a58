/*
 * Code-behind for the teacher RPM view; it only calls InitializeComponent.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class GuruRpmView : UserControl
{
    public GuruRpmView() => InitializeComponent();
}
