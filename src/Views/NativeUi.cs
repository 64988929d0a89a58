using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace SolleDex.Views;

/// <summary>
/// Builders for the screens and dialogs that are made in code, so they share one set of sizes and
/// spacing without a XAML file of their own.
/// </summary>
public static class NativeUi
{
    /// <summary>
    /// Callers give only a size; from 17 up the text is a page or section title and is set in
    /// semibold.
    /// </summary>
    public static TextBlock Text(string text, double size = 14) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = size >= 17 ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8)
    };

    public static Button Button(string text, Func<Task> onClick, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            MinHeight = 40,
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 4, 8, 8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // A resource reference rather than a looked-up style, so the button follows the workspace
        // reskin when the shell swaps the style under the same key.
        button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "ButtonPrimary" : "ButtonOutline");
        // Every caller runs its action through its own guard (Run, RunAsync or a try block) that
        // shows the error on its status line, so the click only awaits the action.
        button.Click += async (_, _) => await onClick();
        return button;
    }

    /// <summary>
    /// The binding is one-way because the grids only display rows; the path may index a JObject,
    /// such as "[full_name]" or "[class][name]".
    /// </summary>
    public static DataGridColumn Column(string header, string bindingPath, double width) => new DataGridTextColumn
    {
        Header = header,
        Binding = new Binding(bindingPath) { Mode = BindingMode.OneWay },
        Width = new DataGridLength(width)
    };

    /// <summary>
    /// The height is a ceiling, not a fixed size: a short list stays short, and a long one scrolls
    /// inside the grid while the page scrolls around it.
    /// </summary>
    public static DataGrid Grid(IEnumerable<DataGridColumn> columns, double height)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MaxHeight = height,
            Margin = new Thickness(0, 4, 0, 12)
        };
        foreach (var column in columns)
        {
            grid.Columns.Add(column);
        }
        return grid;
    }

    /// <summary>
    /// Adds the caption and the ComboBox to the parent. Items may be null when the caller fills
    /// ItemsSource later.
    /// </summary>
    public static ComboBox Combo(Panel parent, string label, IEnumerable<object>? items)
    {
        parent.Children.Add(Text(label));
        var combo = new ComboBox { ItemsSource = items, MinHeight = 40, MinWidth = 220, Margin = new Thickness(0, 0, 0, 12) };
        AutomationProperties.SetName(combo, label);
        parent.Children.Add(combo);
        return combo;
    }

    /// <summary>
    /// Adds the caption and the TextBox to the parent. A multi-line box accepts Enter and wraps, for
    /// notes and descriptions.
    /// </summary>
    public static TextBox Input(Panel parent, string label, string value = "", bool multi = false)
    {
        parent.Children.Add(Text(label));
        var box = new TextBox
        {
            Text = value,
            MinHeight = multi ? 96 : 40,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 12),
            AcceptsReturn = multi,
            TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center,
            VerticalScrollBarVisibility = multi ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled
        };
        AutomationProperties.SetName(box, label);
        parent.Children.Add(box);
        return box;
    }

    public static StackPanel Panel() => new() { Margin = new Thickness(24) };

    /// <summary>
    /// Scrolls only vertically, so text wraps to the window width; the wide tables inside the report
    /// forms scroll sideways in their own viewers and hand the mouse wheel up to this one.
    /// </summary>
    public static ScrollViewer Body(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };

    /// <summary>
    /// Starts hidden; the owner shows it only while an action runs.
    /// </summary>
    public static ProgressBar Spinner() => new()
    {
        IsIndeterminate = true,
        Height = 4,
        Margin = new Thickness(0, 0, 0, 12),
        Visibility = Visibility.Collapsed
    };

    public static bool Confirm(string message, string title = "Konfirmasi") =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
