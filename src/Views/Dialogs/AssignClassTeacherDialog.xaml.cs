/*
 * Binds the window to its view model and, on RequestClose, closes with the view model's Confirmed
 * value as the dialog result.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class AssignClassTeacherDialog : Window
{
    public AssignClassTeacherDialog(AssignClassTeacherViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += () => { DialogResult = viewModel.Confirmed; Close(); };
    }
}
