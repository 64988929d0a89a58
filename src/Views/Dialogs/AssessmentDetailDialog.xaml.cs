/*
 * Window bound to a view model whose RequestClose flag sets the dialog result and closes it.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class AssessmentDetailDialog : Window
{
    public AssessmentDetailDialog()
    {
        InitializeComponent();
    }

    public AssessmentDetailDialog(AssessmentDetailViewModel viewModel) : this()
    {
        DataContext = viewModel;

        viewModel.RequestClose += (navigate) =>
        {
            // The flag passed by the view model becomes the ShowDialog return value.
            DialogResult = navigate;
            Close();
        };
    }
}
