using System.Windows;
using System.Windows.Controls;

namespace SolleDex.Views
{
    public partial class RoleCollectionView : System.Windows.Controls.UserControl
    {
        public RoleCollectionView()
        {
            // The view has no content of its own.
            InitializeComponent();
        }
    }
}
