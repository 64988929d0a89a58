/*
 * User control whose constructor just loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class UsersManagementView : UserControl
{
    public UsersManagementView()
    {
        InitializeComponent();
    }
}
