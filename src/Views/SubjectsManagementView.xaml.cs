/*
 * Hosts the subjects management screen; its code-behind only loads the XAML.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class SubjectsManagementView : UserControl
{
    public SubjectsManagementView()
    {
        InitializeComponent();
    }
}
