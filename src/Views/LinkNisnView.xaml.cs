/*
 * Code-behind for the NISN linking view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class LinkNisnView : UserControl
{
    public LinkNisnView()
    {
        InitializeComponent();
    }
}
