/*
 * Binds the picker to its view model and, on RequestClose, closes with the view model's Confirmed
 * value as dialog result.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class EkskulPickerDialog : Window
{
    public EkskulPickerDialog(EkskulPickerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += () => { DialogResult = viewModel.Confirmed; Close(); };
    }
}
