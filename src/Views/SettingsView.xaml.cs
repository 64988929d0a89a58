/*
 * Keeps the three password boxes and the SettingsViewModel password properties in step in both
 * directions, because PasswordBox.Password is not a dependency property and cannot be data-bound.
 * Each box's PasswordChanged handler copies its text into the model, and the model's
 * PropertyChanged copies values back into the box.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // Moves the subscription along with the DataContext, so a replaced model stops pushing
        // values into this view.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ViewModels.SettingsViewModel old) old.PropertyChanged -= ModelChanged;
            if (e.NewValue is ViewModels.SettingsViewModel current) current.PropertyChanged += ModelChanged;
        };
    }

    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ViewModels.SettingsViewModel model) return;
        // Writes back only when the values differ. Assigning Password raises PasswordChanged,
        // which sets the model again, so this check stops the round trip.
        if (e.PropertyName == nameof(ViewModels.SettingsViewModel.CurrentPassword) && CurrentPasswordBox.Password != model.CurrentPassword) CurrentPasswordBox.Password = model.CurrentPassword;
        if (e.PropertyName == nameof(ViewModels.SettingsViewModel.NewPassword) && NewPasswordBox.Password != model.NewPassword) NewPasswordBox.Password = model.NewPassword;
        if (e.PropertyName == nameof(ViewModels.SettingsViewModel.ConfirmPassword) && ConfirmPasswordBox.Password != model.ConfirmPassword) ConfirmPasswordBox.Password = model.ConfirmPassword;
    }

    private void CurrentPasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ViewModels.SettingsViewModel model) model.CurrentPassword = CurrentPasswordBox.Password;
    }

    private void NewPasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ViewModels.SettingsViewModel model) model.NewPassword = NewPasswordBox.Password;
    }

    private void ConfirmPasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ViewModels.SettingsViewModel model) model.ConfirmPassword = ConfirmPasswordBox.Password;
    }
}
