/*
 * Code-behind that only loads the XAML TU dashboard layout.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class TuDashboardView : UserControl
{
    public TuDashboardView() => InitializeComponent();
}
