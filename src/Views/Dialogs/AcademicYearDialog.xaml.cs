/*
 * Window bound to a view model that closes it by raising RequestClose.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class AcademicYearDialog : Window
{
    public AcademicYearDialog()
    {
        InitializeComponent();
    }

    public AcademicYearDialog(AcademicYearDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;

        viewModel.RequestClose += () =>
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog.
            DialogResult = true;
            Close();
        };
    }
}
