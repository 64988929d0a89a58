/*
 * Binds the window to its view model and, on RequestClose, closes with the view model's Saved
 * value as the dialog result.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class AssignStudentClassDialog : Window
{
    public AssignStudentClassDialog(AssignStudentClassViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += () => { DialogResult = viewModel.Saved; Close(); };
    }
}
