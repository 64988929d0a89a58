/*
 * The parameterless constructor only loads the XAML. The other one binds the view model and closes
 * with a true result whenever RequestClose fires.
 */
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class CalendarEventDialog : Window
{
    public CalendarEventDialog()
    {
        InitializeComponent();
    }

    public CalendarEventDialog(CalendarEventDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += () =>
        {
            DialogResult = true;
            Close();
        };
    }
}
