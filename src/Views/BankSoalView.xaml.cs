using System.Windows.Controls;

namespace SolleDex.Views;

public partial class BankSoalView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the page works through bindings to BankSoalViewModel.
    /// </summary>
    public BankSoalView()
    {
        InitializeComponent();
    }
}
