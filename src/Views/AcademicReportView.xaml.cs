using System.Windows;
using System.Windows.Controls;
using SolleDex.ViewModels;

namespace SolleDex.Views;

public partial class AcademicReportView : UserControl
{
    public AcademicReportView()
    {
        InitializeComponent();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A new report workspace is built each time the data context becomes a report view model;
        // other values leave the old one.
        if (e.NewValue is AcademicReportViewModel vm)
        {
            NativeHost.Content = new NativeReportWorkspace(vm, null);
        }
    }
}
