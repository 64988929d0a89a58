/*
 * Binds the window to its view model, closes with its Confirmed value on RequestClose, and starts
 * InitializeAsync after the content first renders.
 */
using System.Threading;
using System.Windows;
using SolleDex.ViewModels;

namespace SolleDex.Views.Dialogs;

public partial class ClassSubjectDialog : Window
{
    private int _loadStarted;

    public ClassSubjectDialog(ClassSubjectDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += () => { DialogResult = viewModel.Confirmed; Close(); };
        ContentRendered += async (_, _) =>
        {
            // Exchanging the flag to 1 lets only the first render event start initialization.
            if (Interlocked.Exchange(ref _loadStarted, 1) == 1) return;
            await viewModel.InitializeAsync();
        };
    }
}
