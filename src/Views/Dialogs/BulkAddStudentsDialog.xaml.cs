/*
 * Binds the window to its view model. It refuses to close while IsSaving is true and, on
 * RequestClose, returns whether any students were created.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class BulkAddStudentsDialog : Window
{
    public BulkAddStudentsDialog(BulkAddStudentsViewModel viewModel)
    {
        InitializeComponent()
;
        DataContext = viewModel;
        Closing += (_, args) =>
        {
            // Cancelling here stops a close, even from the title bar, while a save is running.
            if (viewModel.IsSaving) args.Cancel = true;
        };
        viewModel.RequestClose += () =>
        {
            DialogResult = viewModel.HasCreatedStudents;
            Close();
        };
    }
}
