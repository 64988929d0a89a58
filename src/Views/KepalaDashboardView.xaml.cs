/*
 * Code-behind for the principal dashboard; it only calls InitializeComponent.
 */
using SolleDex.ViewModels;
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class KepalaDashboardView : UserControl
{
    public KepalaDashboardView()
    {
        InitializeComponent();
    }
}
