/*
 * Code-behind for the teacher dashboard; it only calls InitializeComponent.
 */
using SolleDex.ViewModels;
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class GuruDashboardView : UserControl
{
    public GuruDashboardView()
    {
        InitializeComponent();
    }
}
