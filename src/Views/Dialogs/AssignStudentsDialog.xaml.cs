/*
 * Binds the window to its view model, marks it loading before the first render, and starts
 * InitializeAsync once the content has rendered. RequestClose closes with Saved as the result.
 */
using System.Threading;
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class AssignStudentsDialog : Window
{
    private int _loadStarted;

    public AssignStudentsDialog(AssignStudentsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.IsLoading = true;
        viewModel.RequestClose += () => { DialogResult = viewModel.Saved; Close(); };
        ContentRendered += async (_, _) =>
        {
            // Only the first ContentRendered event starts the load; any later one returns at once.
            if (Interlocked.Exchange(ref _loadStarted, 1) == 1) return;
            await viewModel.InitializeAsync();
        };
    }
}
