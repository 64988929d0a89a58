using System.Windows.Controls;
namespace SolleDex.Views;
public partial class OperatorDashboardView : UserControl { public OperatorDashboardView() { InitializeComponent(); } }
