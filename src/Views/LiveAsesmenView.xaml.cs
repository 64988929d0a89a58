/*
 * Loads the live assessment view and disposes its DataContext on unload when it is IDisposable.
 */
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class LiveAsesmenView : UserControl
{
    public LiveAsesmenView()
    {
        InitializeComponent();
        Unloaded += (_, _) => (DataContext as IDisposable)?.Dispose();
    }
}
