/*
 * Initializes the placeholder page view from its XAML markup, with no added logic.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class PlaceholderPageView : UserControl
{
    public PlaceholderPageView()
    {
        InitializeComponent();
    }
}
