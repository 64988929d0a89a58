/*
 * Code-behind that only loads the XAML teacher information layout.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class TeacherInformationView : UserControl
{
    public TeacherInformationView() { InitializeComponent(); }
}
