/*
 * Hosts the students management screen and, each time it loads with a StudentsManagementViewModel
 * as DataContext, awaits that view model's InitializeAsync.
 */
using System.Windows;
using System.Windows.Controls;
using SolleDex.ViewModels;

namespace SolleDex.Views;

public partial class StudentsManagementView : UserControl
{
    public StudentsManagementView()
    {
        InitializeComponent();
        Loaded += async (s, e) =>
        {
            if (DataContext is StudentsManagementViewModel vm)
                await vm.InitializeAsync();
        };
    }
}
