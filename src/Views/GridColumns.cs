using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SolleDex.ViewModels;

namespace SolleDex.Views;

/// <summary>
/// Gaya tabel mirip lembar kerja: warna header per kolom, perataan dan lebar kolom.
/// </summary>
public static class GridColumns
{
    public const double ValueWidth = 64;   // kolom angka/predikat

    public static void Style(DataGridAutoGeneratingColumnEventArgs e, string firstColumn, bool readOnlyAll = false)
    {
        // Non-text columns keep their default look and editability.
        if (e.Column is not DataGridTextColumn col) return;

        var isFirst = e.PropertyName == firstColumn;
        var align = isFirst ? TextAlignment.Left : TextAlignment.Center;

        col.ElementStyle = Make(typeof(TextBlock), align, isFirst);
        col.EditingElementStyle = Make(typeof(TextBox), align, isFirst);

        col.HeaderStyle = HeaderStyle(e.PropertyName);
        // Value columns stay editable unless readOnlyAll is set.
        col.IsReadOnly = isFirst || readOnlyAll;
        col.Width = isFirst ? 240 : ValueWidth;
    }

    // Header berwarna sesuai kolom.
    private static Style HeaderStyle(string name)
    {
        // The colour pair comes from ScoreHeaderColors by column name. The "Nama" checks below
        // look at that literal name, not at the firstColumn passed to Style.
        var (bg, fg) = ScoreHeaderColors.For(name);

        var style = new Style(typeof(DataGridColumnHeader));
        style.Setters.Add(new Setter(Control.BackgroundProperty, bg));
        style.Setters.Add(new Setter(Control.ForegroundProperty, fg));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(name == "Nama" ? 12 : 4, 8, 4, 8)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, name == "Nama" ? HorizontalAlignment.Left : HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(229, 231, 235))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        return style;
    }

    private static Style Make(Type type, TextAlignment align, bool first)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(first ? 10 : 4, 0, 4, 0)));
        // TextBlock and TextBox each have their own TextAlignment property, so the setter must
        // target the one that matches the styled type.
        style.Setters.Add(new Setter(type == typeof(TextBlock) ? TextBlock.TextAlignmentProperty : TextBox.TextAlignmentProperty, align));
        if (type == typeof(TextBox))
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        // Only the label column's display text is trimmed with an ellipsis.
        if (first && type == typeof(TextBlock))
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));

        return style;
    }
}
