/*
 * Code-behind for the principal RPM view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class KepalaRpmView : UserControl
{
    public KepalaRpmView() => InitializeComponent();
}
