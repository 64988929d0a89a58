/*
 * Code-behind for the calendar view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class KalenderView : UserControl
{
    public KalenderView() => InitializeComponent();
}
