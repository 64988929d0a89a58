/*
 * Modal question window bound to a view model; when the view model raises RequestClose, it closes
 * with a true result.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class QuestionDialog : Window
{
    public QuestionDialog()
    {
        InitializeComponent();
    }

    public QuestionDialog(QuestionDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += () => { DialogResult = true; Close(); };
    }
}
