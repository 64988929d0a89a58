/*
 * The parameterless constructor only loads the XAML. The other one binds the view model and closes
 * with true whenever it raises RequestClose.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class ClassDialog : Window
{
    public ClassDialog()
    {
        InitializeComponent();
    }

    public ClassDialog(ClassDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += () =>
        {
            DialogResult = true;
            Close();
        };
    }
}
