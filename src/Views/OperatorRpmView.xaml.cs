/*
 * Initializes the operator Rpm view from its XAML markup, with no added logic.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class OperatorRpmView : UserControl
{
    public OperatorRpmView()
    {
        InitializeComponent();
    }
}
