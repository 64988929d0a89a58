/*
 * Code-behind for the principal report view; it only calls InitializeComponent.
 */
using SolleDex.ViewModels;
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class KepalaRaporView : UserControl
{
    public KepalaRaporView()
    {
        InitializeComponent();
    }
}
