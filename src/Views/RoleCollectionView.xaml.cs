/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolleDex.Views
{
    public partial class RoleCollectionView : System.Windows.Controls.UserControl
    {
        public RoleCollectionView()
        {
            InitializeComponent();
        }
    }
}
