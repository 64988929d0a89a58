/*
 * Hosts a modal form whose labelled controls are added to a scrolling field panel, with a save
 * button that runs the supplied async callback. A null result closes the dialog with a true
 * result; any other text, or an exception's message, is shown above the button. During a save the
 * inputs are disabled and closing is cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleDex.Views.Dialogs;

public sealed class EditorDialog : Window
{
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
    private readonly Button _save = new Button { Content = "Simpan", MinWidth = 100, Margin = new Thickness(0, 16, 0, 0) };
    public StackPanel Fields { get; }
    /// <summary>
    /// Read by the Closing handler to block closing while a save is running.
    /// </summary>
    private bool _saving;

    public EditorDialog(string title, Func<Task<string?>> save)
    {
        Fields = new StackPanel { Margin = new(24) };
        Title = title; Width = 650; Height = 650; MinWidth = 420; MinHeight = 350;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Owner = Application.Current.MainWindow;
        var panel = new DockPanel();
        var actions = new StackPanel { Margin = new(24) };
        actions.Children.Add(_error); actions.Children.Add(_save); DockPanel.SetDock(actions, Dock.Bottom); panel.Children.Add(actions);
        panel.Children.Add(new ScrollViewer { Content = Fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); Content = panel;
        Closing += (_, e) => { if (_saving) e.Cancel = true; };
        _save.Click += async (_, _) => {
            _saving = true; _save.IsEnabled = false; Fields.IsEnabled = false;
            using var feedback = SaveFeedback.Show(_save, "Menyimpan…");
            // _saving is cleared before DialogResult is set, because setting it closes the window
            // and the Closing handler would otherwise cancel that close.
            try { var result = await save(); if (result is null) { _saving = false; DialogResult = true; } else _error.Text = result; } catch (Exception ex) { _error.Text = "Gagal menyimpan: " + ex.Message; } finally { _saving = false; _save.IsEnabled = true; Fields.IsEnabled = true; }
        };
    }
    public T Add<T>(string label, T control) where T : FrameworkElement { Fields.Children.Add(new TextBlock { Text = label, Margin = new(0,12,0,6) }); Fields.Children.Add(control); return control; }
}
