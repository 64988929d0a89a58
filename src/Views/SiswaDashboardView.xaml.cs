/*
 * Code-behind that only loads the view's XAML markup.
 */
namespace SolleDex.Views;

public partial class SiswaDashboardView
{
    public SiswaDashboardView()
    {
        InitializeComponent();
    }
}
