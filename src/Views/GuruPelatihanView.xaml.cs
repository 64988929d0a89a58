/*
 * Code-behind for the teacher training view; it only loads its XAML.
 */
using SolleDex.ViewModels;
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class GuruPelatihanView : UserControl
{
    public GuruPelatihanView()
    {
        InitializeComponent();
    }
}
