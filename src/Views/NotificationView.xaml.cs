/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace SolleDex.Views;
public partial class NotificationView : UserControl
{
    public NotificationView() { InitializeComponent(); }
}
