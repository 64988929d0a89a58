/*
 * Code-behind for the export view. Besides loading the XAML, it marks bring-into-view requests
 * from its children as handled.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolleDex.Views;

public partial class ExportRekapView : UserControl
{
    public ExportRekapView() => InitializeComponent();

    /// <summary>
    /// Marking the request handled stops it from bubbling to an outer ScrollViewer, so focusing a
    /// control inside does not scroll the page.
    /// </summary>
    private void SuppressBringIntoView(object sender, System.Windows.RequestBringIntoViewEventArgs e)
        => e.Handled = true;
}
