using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SolleDex.ViewModels;

namespace SolleDex.Views
{
    internal static class NilaiMatrixPresentation
    {
        /// <summary>
        /// Shared palette. Line draws cell dividers and input borders, Ink is the default text
        /// colour, Header fills header cells, and Max and Min tint the highest-result and
        /// needs-guidance columns.
        /// </summary>
        private static readonly Brush Line = Brush("#DDD5C1"), Ink = Brush("#145467"), Header = Brush("#F3EFE2"), Max = Brush("#F1F8F2"), Min = Brush("#FCF7ED");
        /// <summary>
        /// Column widths in device-independent units. Configure gives these widths to the data
        /// columns and HeaderGrid builds its header from the same values, so changing one here
        /// moves both together.
        /// </summary>
        private const double NoWidth = 44, NameWidth = 230, ScoreWidth = 64, ExamWidth = 80, SummaryScoreWidth = 64, DescriptionWidth = 350;

        /// <summary>
        /// Parses a hex colour string into a brush with BrushConverter. Each call returns a new
        /// brush.
        /// </summary>
        private static Brush Brush(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;
        /// <summary>
        /// Matches the two exam columns and any name of F or S followed by one or more digits. For
        /// example "F3" and "S12" are scores, while "F", "Fx" and "NoS1" are not.
        /// </summary>
        internal static bool IsScore(string name) => name is "STS" or "SAS" || System.Text.RegularExpressions.Regex.IsMatch(name, @"^[FS]\d+$");
        /// <summary>
        /// Called once for each generated column. It sets e.Column or cancels the column based only
        /// on the property name.
        /// </summary>
        internal static void Configure(DataGridAutoGeneratingColumnEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The NISN gets no column of its own because the Nama cell template shows it as a
                // second line.
                case "Nisn":
                    e.Cancel = true;
                    break;
                case "Nama":
                    var content = new FrameworkElementFactory(typeof(StackPanel));
                    content.SetValue(FrameworkElement.MarginProperty, new Thickness(8,6,8,6));
                    content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    var name = new FrameworkElementFactory(typeof(TextBlock));
                    name.SetBinding(TextBlock.TextProperty, new Binding("[Nama]"));
                    name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                    name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                    content.AppendChild(name);
                    var nisn = new FrameworkElementFactory(typeof(TextBlock));
                    // StringFormat adds the "NISN: " label inside the binding, so the row value
                    // stays the plain number.
                    nisn.SetBinding(TextBlock.TextProperty, new Binding("[Nisn]") { StringFormat = "NISN: {0}" });
                    nisn.SetValue(TextBlock.FontSizeProperty, 10.0);
                    nisn.SetValue(TextBlock.ForegroundProperty, Brush("#477382"));
                    content.AppendChild(nisn);
                    // A template column has no default sort or clipboard value. SortMemberPath
                    // lets the header sort by name, and ClipboardContentBinding makes a copy give
                    // the name alone, without the NISN line.
                    e.Column = new DataGridTemplateColumn
                    {
                        Header = "Nama Siswa", Width = NameWidth, IsReadOnly = true,
                        SortMemberPath = e.PropertyName, ClipboardContentBinding = new Binding("[Nama]"),
                        CellTemplate = new DataTemplate { VisualTree = content }
                    };
                    break;
                // This guard only runs after the Nisn and Nama cases fail. "No" and the summary
                // names fail IsScore, so they fall through to default.
                case var score when IsScore(score):
                    var input = new FrameworkElementFactory(typeof(TextBox));
                    // STS and SAS get the exam variant of the input style, which has a different
                    // border colour and a wider column (80 instead of 64).
                    input.SetValue(FrameworkElement.StyleProperty, ScoreInputStyle(score is "STS" or "SAS"));
                    // Two-way binding with the PropertyChanged trigger writes each keystroke back
                    // to the row's indexer. TargetNullValue turns a null score into empty text,
                    // which makes the template show its "-" placeholder.
                    input.SetBinding(TextBox.TextProperty, new Binding("[" + e.PropertyName + "]") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, TargetNullValue = "" });
                    // Gives each text box its column name, such as "F2", as its automation name,
                    // so assistive tools can tell the score cells apart.
                    input.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, e.PropertyName);
                    e.Column = new DataGridTemplateColumn
                    {
                        Header = e.PropertyName,
                        Width = score is "STS" or "SAS" ? ExamWidth : ScoreWidth,
                        SortMemberPath = e.PropertyName,
                        ClipboardContentBinding = new Binding("[" + e.PropertyName + "]"),
                        CellTemplate = new DataTemplate { VisualTree = input }
                    };
                    break;
                default:
                    // Only the four MAX/MIN summary properties are highlighted, and only the two
                    // description properties get wide, left-aligned text.
                    var highlight = e.PropertyName is "MaxTpScore" or "MinTpScore" or "DescMax" or "DescMin";
                    var isDescription = e.PropertyName is "DescMax" or "DescMin";
                    var cellTextStyle = new Style(typeof(TextBlock));
                    cellTextStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                    cellTextStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                    cellTextStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8)));
                    cellTextStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, isDescription ? TextAlignment.Left : TextAlignment.Center));
                    // Only MinTpScore gets the brown text. DescMin, MaxTpScore and DescMax keep
                    // Ink.
                    if (highlight) cellTextStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, e.PropertyName == "MinTpScore" ? Brush("#A04B10") : Ink));
                    var column = new DataGridTextColumn
                    {
                        Binding = new Binding("[" + e.PropertyName + "]"),
                        Header = e.PropertyName,
                        IsReadOnly = true,
                        SortMemberPath = e.PropertyName,
                        Width = e.PropertyName == "No" ? NoWidth : isDescription ? DescriptionWidth : SummaryScoreWidth,
                        ElementStyle = cellTextStyle
                    };
                    if (highlight)
                    {
                        var tintStyle = new Style(typeof(DataGridCell));
                        // MAX columns get the green tint and MIN columns the cream tint. The zero
                        // border thickness removes the cell's own border inside the tinted area.
                        tintStyle.Setters.Add(new Setter(Control.BackgroundProperty, e.PropertyName is "MaxTpScore" or "DescMax" ? Max : Min));
                        tintStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                        column.CellStyle = tintStyle;
                    }
                    e.Column = column;
                    break;
            }
        }

        /// <summary>
        /// Builds a text box style with a replaced control template: a rounded border around the
        /// text host, a centred "-" shown when the text is empty, and a darker border while the box
        /// has keyboard focus.
        /// </summary>
        private static Style ScoreInputStyle(bool exam)
        {
            var style = new Style(typeof(TextBox));
            style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 32d));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 7, 4, 7)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4)));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 12d));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, exam ? Brush("#83B4AA") : Line));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            // The Border is named so the focus trigger can change its brush. Its background,
            // border brush and thickness are template-bound, so the style's setters reach it.
            var border = new FrameworkElementFactory(typeof(Border), "InputBorder");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            var field = new FrameworkElementFactory(typeof(Grid));
            // A TextBox template must contain an element named PART_ContentHost to host the
            // editable text. Without it, typing would show nothing.
            var host = new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer), "PART_ContentHost");
            host.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            field.AppendChild(host);
            // The placeholder sits in the same grid cell, on top of the text host. It is not
            // hit-test visible, so clicks still reach the text, and it stays collapsed until the
            // empty-text trigger shows it.
            var placeholder = new FrameworkElementFactory(typeof(TextBlock), "Placeholder");
            placeholder.SetValue(TextBlock.TextProperty, "-");
            placeholder.SetValue(UIElement.IsHitTestVisibleProperty, false);
            placeholder.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            placeholder.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            placeholder.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            field.AppendChild(placeholder);
            border.AppendChild(field);
            var template = new ControlTemplate(typeof(TextBox)) { VisualTree = border };
            // The trigger compares Text with an empty string, so the dash shows both for cleared
            // input and for null scores shown through TargetNullValue.
            var empty = new Trigger { Property = TextBox.TextProperty, Value = "" };
            empty.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Placeholder"));
            template.Triggers.Add(empty);
            var focused = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focused.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#21705C"), "InputBorder"));
            template.Triggers.Add(focused);
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Builds a header grid of ten columns. The formative and summative columns are as wide as
        /// their score counts, and two rows let group titles span the sub-columns below them.
        /// </summary>
        internal static Grid HeaderGrid(NilaiStsViewModel vm)
        {
            // Column order: No, name, all F scores, all S scores, STS, SAS, MAX score, MAX text,
            // MIN score, MIN text. For example, with 3 formative and 2 summative scores the total
            // is 44+230+192+128+80+80+64+350+64+350 = 1582.
            var widths = new[] { NoWidth, NameWidth, ScoreWidth * vm.FormatifCount, ScoreWidth * vm.SumatifCount, ExamWidth, ExamWidth, SummaryScoreWidth, DescriptionWidth, SummaryScoreWidth, DescriptionWidth };
            // The grid's width is fixed to the sum of the widths and it is left-aligned, so it
            // does not stretch past the data columns.
            var grid = new Grid { Width = widths.Sum(), HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            // The first row grows with wrapped titles but is at least 42 tall. The second row
            // holds the sub-headers at a fixed 40.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 42 });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            // Cells with no sub-header span both rows. These are No, name and, below, STS and SAS.
            Cell("No", 0,0,2,1,null,null,false); Cell("Nama Siswa", 0,1,2,1,null,null,true);
            if (vm.FormatifCount > 0) Cell(vm.FormatifCount == 1 ? "Formatif\n(TP 1)" : $"Asesmen Formatif\n(TP 1 – {vm.FormatifCount})", 0,2,1,1,null,null,false);
            Cell(vm.SumatifCount == 1 ? "Sumatif\n(1 – 1)" : $"Asesmen Sumatif (1 – {vm.SumatifCount})", 0,3,1,1,null,null,false);
            Cell("STS", 0,4,2,1,null,null,false); Cell("SAS", 0,5,2,1,null,null,false);
            // Each group title spans two columns: the score column and its description. The MIN
            // group also gets brown text.
            Cell("Capaian Tertinggi (MAX)", 0,6,1,2,Brush("#DCEBD7")); Cell("Perlu Bimbingan (MIN)", 0,8,1,2,Brush("#F3E6C8"),Brush("#A04B10"));
            Cell("TP /\nSkor", 1,6,1,1,null,null,false); Cell("Deskripsi Capaian", 1,7,1,1,null,null,true); Cell("TP /\nSkor", 1,8,1,1,null,null,false); Cell("Deskripsi Bimbingan", 1,9,1,1,null,null,true);
            // Only the formative sub-header depends on the if. The summative sub-header is always
            // added, even when its column width is 0.
            if(vm.FormatifCount>0) Subheader(vm.FormatifCount,"F",2); Subheader(vm.SumatifCount,"S",3);
            return grid;
            // Local helper that adds one bordered title cell to the outer grid, placed at the
            // given row, column and spans.
            void Cell(string title,int row,int col,int rowSpan=1,int colSpan=1,Brush? bg=null,Brush? fg=null,bool left=false)
            {
                // Borders are drawn only on the right and bottom, so cells next to each other
                // share one divider instead of doubling it.
                var border = new Border { Background = bg ?? Header, BorderBrush = Line, BorderThickness = new Thickness(0,0,1,1), Padding=new Thickness(8,4,8,4), Child=new TextBlock{Text=title,FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=fg??Ink,TextAlignment=left?TextAlignment.Left:TextAlignment.Center,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center}};
                Grid.SetRow(border,row);Grid.SetColumn(border,col);Grid.SetRowSpan(border,rowSpan);Grid.SetColumnSpan(border,colSpan);grid.Children.Add(border);
            }
            // Local helper that fills one second-row cell with its own grid of 64-wide columns
            // labelled prefix plus index. With count 3 and prefix "F" the labels are F1, F2, F3.
            void Subheader(int count,string prefix,int column)
            {
                var inner = new Grid();
                for(int i=0;i<count;i++)
                {
                    // Each inner column uses ScoreWidth, so the labels sit over the score columns
                    // with the same widths.
                    inner.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(ScoreWidth) });
                    var text = new TextBlock { Text=$"{prefix}{i+1}", Foreground=Ink, FontSize=12, VerticalAlignment=VerticalAlignment.Center, HorizontalAlignment=HorizontalAlignment.Center };
                    Grid.SetColumn(text,i);inner.Children.Add(text);
                }
                var border = new Border { Background=Header,BorderBrush=Line,BorderThickness=new Thickness(0,0,1,1), Child=inner };
                Grid.SetRow(border,1);Grid.SetColumn(border,column);grid.Children.Add(border);
            }
        }
    }
}
