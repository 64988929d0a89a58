/*
 * Code-behind for the teacher directory view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class KepalaGuruDirectoryView : UserControl
{
    public KepalaGuruDirectoryView()
    {
        InitializeComponent();
    }
}
