/*
 * Initializes the login reset approval view from its XAML markup, with no added logic.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class PersetujuanResetLoginView : UserControl
{
    public PersetujuanResetLoginView()
    {
        InitializeComponent();
    }
}
