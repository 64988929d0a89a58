using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolleDex.Views;

public partial class ClassesManagementView : UserControl
{
    public ClassesManagementView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The guardian-name grid of the class-detail page shares its copy, paste and clear rules with
    /// the other guardian grids, so keyboard and menu both go through GuardianNameGridClipboard.
    /// The cast holds because this handler is wired to a DataGrid.
    /// </summary>
    private void GuardianGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        => GuardianNameGridClipboard.HandlePreviewKeyDown((DataGrid)sender, e);

    private void GuardianGrid_CopyClick(object sender, RoutedEventArgs e)
        => GuardianNameGridClipboard.Copy(GuardianGrid);

    private void GuardianGrid_PasteClick(object sender, RoutedEventArgs e)
        => GuardianNameGridClipboard.Paste(GuardianGrid);

    private void GuardianGrid_ClearClick(object sender, RoutedEventArgs e)
        => GuardianNameGridClipboard.ClearSelected(GuardianGrid);
}
