using System.Windows;
using System.Windows.Controls;
using SolleDex.ViewModels;

namespace SolleDex.Views;

public partial class AcademicYearsView : UserControl
{
    public AcademicYearsView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Initialization runs on every Loaded, so it repeats whenever the view is shown again.
            if (DataContext is AcademicYearsViewModel vm)
            {
                await vm.InitializeAsync();
            }
        };
    }
}
