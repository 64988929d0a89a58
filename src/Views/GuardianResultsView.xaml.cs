/*
 * Code-behind for the guardian results view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class GuardianResultsView : UserControl
{
    public GuardianResultsView() => InitializeComponent();
}
