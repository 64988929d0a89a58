/*
 * Loads its XAML layout and, on every Loaded event, initializes the TeachersManagementViewModel
 * when that is the DataContext.
 */
namespace SolleDex.Views;

using System.Windows;
using System.Windows.Controls;

using SolleDex.ViewModels;

public partial class TeachersManagementView : UserControl
{
    public TeachersManagementView()
    {
        this.InitializeComponent();
        this.Loaded += async (_, _) =>
        {
            if (this.DataContext is TeachersManagementViewModel viewModel)
            {
                await viewModel.InitializeAsync();
            }
        };
    }
}
