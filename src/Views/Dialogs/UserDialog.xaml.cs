using System.Windows;
using System.Windows.Controls;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class UserDialog : Window
{
    public UserDialog(UserDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The view model asks to close after a successful save and on Cancel. Only the save asks
        // while IsSaving is still true, so the caller reloads its list only when something was
        // saved.
        viewModel.RequestClose += () => DialogResult = viewModel.IsSaving;
        // Closing is refused while a save runs, so the save's own close request still finds the
        // dialog open; Cancel is disabled for the same time in the XAML.
        Closing += (_, e) => { if (viewModel.IsSaving && DialogResult != true) e.Cancel = true; };
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied into the form model here.
    /// </summary>
    private void Password_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserDialogViewModel vm) vm.User.Password = ((PasswordBox)sender).Password;
    }
}
