/*
 * Code-behind that only loads the view's XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using SolleDex.ViewModels;

namespace SolleDex.Views;

public partial class ExtracurricularsView : UserControl
{
    public ExtracurricularsView() => InitializeComponent();
}
