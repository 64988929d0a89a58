using System.Windows.Controls;

namespace SolleDex.Views;

public partial class AssessmentAccessControl : UserControl
{
    /// <summary>
    /// This view has no code-behind logic beyond loading its markup.
    /// </summary>
    public AssessmentAccessControl()
    {
        InitializeComponent();
    }
}
