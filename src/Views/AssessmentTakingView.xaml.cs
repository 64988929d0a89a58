/*
 * Code-behind that only loads the page's XAML layout and adds no logic.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class AssessmentTakingView : UserControl
{
    public AssessmentTakingView()
    {
        InitializeComponent();
    }
}
