/*
 * Draws a two-card progress summary of score slots. One card shows the school-wide percentage, a
 * bar and counts of teachers by state. The other compares the top eight teachers as clickable
 * bars. Render rebuilds the whole visual tree and assigns it to Content on construction, whenever
 * Rows, Filled, Expected or ThroughLabel changes, and when the width crosses 900 pixels. Wide
 * layouts put the cards side by side and narrow ones stack them. Clicking a teacher row passes
 * that row object to SelectTeacherCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;


namespace SolleDex.Views
{
    public sealed class ScoreProgressDashboard : UserControl
    {
        /// <summary>
        /// Layout mode used by the last Render. It starts false, so the first render is stacked,
        /// and only the SizeChanged handler flips it.
        /// </summary>
        private bool _wide;
        /// <summary>
        /// Every property except SelectTeacherCommand re-renders on change. Render reads Rows only
        /// when it runs, so adding items to the same collection instance does not redraw, while
        /// assigning a new collection does.
        /// </summary>
        public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(nameof(Rows), typeof(IEnumerable<ViewModels.OperatorTeacherPick>), typeof(ScoreProgressDashboard), new PropertyMetadata(null, Changed));
        public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(nameof(Filled), typeof(int), typeof(ScoreProgressDashboard), new PropertyMetadata(0, Changed));
        public static readonly DependencyProperty ExpectedProperty = DependencyProperty.Register(nameof(Expected), typeof(int), typeof(ScoreProgressDashboard), new PropertyMetadata(0, Changed));
        public static readonly DependencyProperty ThroughLabelProperty = DependencyProperty.Register(nameof(ThroughLabel), typeof(string), typeof(ScoreProgressDashboard), new PropertyMetadata("", Changed));
        /// <summary>
        /// No change callback is needed because the click handler reads the command at click time.
        /// </summary>
        public static readonly DependencyProperty SelectTeacherCommandProperty = DependencyProperty.Register(nameof(SelectTeacherCommand), typeof(System.Windows.Input.ICommand), typeof(ScoreProgressDashboard));
        public ScoreProgressDashboard()
        {
            // Rebuilds only when the width crosses the threshold, e.g. going from 850 to 920, not
            // on every resize.
            SizeChanged += (_, _) =>
            {
                var wide = ActualWidth >= 900;
                if (wide != _wide)
                {
                    _wide = wide;
                    Render();
                }
            };
            Render();
        }
        public IEnumerable<ViewModels.OperatorTeacherPick> Rows
        {
            get => (IEnumerable<ViewModels.OperatorTeacherPick>)GetValue(RowsProperty);
            set => SetValue(RowsProperty, value);
        }
        public int Filled
        {
            get => (int)GetValue(FilledProperty);
            set => SetValue(FilledProperty, value);
        }
        public int Expected
        {
            get => (int)GetValue(ExpectedProperty);
            set => SetValue(ExpectedProperty, value);
        }
        public string ThroughLabel
        {
            get => (string)GetValue(ThroughLabelProperty);
            set => SetValue(ThroughLabelProperty, value);
        }
        public System.Windows.Input.ICommand? SelectTeacherCommand
        {
            get => (System.Windows.Input.ICommand?)GetValue(SelectTeacherCommandProperty);
            set => SetValue(SelectTeacherCommandProperty, value);
        }
        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((ScoreProgressDashboard)d).Render();
        private void Render()
        {
            // Copies Rows once so the counting and ordering passes below all read the same array.
            // Null Rows becomes empty.
            var teachers = Rows?.ToArray() ?? Array.Empty<ViewModels.OperatorTeacherPick>();
            // Returns 0 when nothing is expected, which avoids dividing by zero. For example,
            // Filled 45 of Expected 60 gives 75, and 70 of 60 gives 116.7, clamped to 100.
            var exact = Expected <= 0 ? 0d : Math.Clamp(Filled * 100d / Expected, 0, 100);
            var root = new Grid();
            // Wide uses two star columns in a 0.9 to 1.4 ratio. Narrow uses one column with two
            // auto rows.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_wide ? .9 : 1, GridUnitType.Star) });
            if (_wide) root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            else { root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            var left = new StackPanel();
            left.Children.Add(Text("Capaian seluruh sekolah", 18, "#173E31", true));
            left.Children.Add(Text("Sampai " + ThroughLabel, 12, "#617366"));
            // The 0.# format shows at most one decimal, so 66.666 displays as 66.7% and 75 as 75%.
            left.Children.Add(Text($"{exact:0.#}%", 48, "#065F46", true));
            left.Children.Add(Text($"{Filled:N0} dari {Expected:N0} slot nilai terisi", 14, "#486353"));
            left.Children.Add(Bar(exact, "#0A8060", 14));
            // Floored at zero, so an overfilled total such as 70 of 60 shows 0 instead of -10.
            left.Children.Add(Text($"{Math.Max(0, Expected - Filled):N0} slot belum diisi", 12, "#617366"));
            var states = new Grid { Margin = new Thickness(0, 22, 0, 0) };
            for (var i = 0; i < 3; i++) states.ColumnDefinitions.Add(new ColumnDefinition());
            // Counts only teachers with Expected > 0. A teacher is done when Filled reaches
            // Expected, in progress when partly filled, and not started when Filled is 0.
            var readings = new[] {
                ("Selesai", teachers.Count(r => r.Expected > 0 && r.Filled >= r.Expected), "#087452"),
                ("Sedang diisi", teachers.Count(r => r.Expected > 0 && r.Filled > 0 && r.Filled < r.Expected), "#805B1A"),
                ("Belum mulai", teachers.Count(r => r.Expected > 0 && r.Filled == 0), "#5D6D64")
            };
            for (var i = 0; i < readings.Length; i++)
            {
                var stack = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
                stack.Children.Add(Text(readings[i].Item2.ToString(), 26, readings[i].Item3, true));
                stack.Children.Add(Text(readings[i].Item1, 12, "#536B5C"));
                Grid.SetColumn(stack, i); states.Children.Add(stack);
            }
            left.Children.Add(states);
            // Teachers without expected slots are left out of the three counts and the chart and
            // are reported here instead.
            var noSlot = teachers.Count(r => r.Expected <= 0);
            if (noSlot > 0) left.Children.Add(Text($"{noSlot} guru belum memiliki slot penilaian.", 12, "#617366"));
            var leftCard = Surface(left);
            // The gap sits to the right when the cards are side by side and below when they are
            // stacked.
            leftCard.Margin = new Thickness(0, 0, _wide ? 16 : 0, _wide ? 0 : 16);
            root.Children.Add(leftCard);
            var right = new StackPanel();
            right.Children.Add(Text("Perbandingan progres guru", 18, "#173E31", true));
            right.Children.Add(Text("8 guru dengan progres tertinggi · pilih untuk melihat detail", 12, "#617366"));
            // Chart rows are teachers with slots, highest ExactPercent first, with ties ordered by
            // name. The list is capped at eight to match the caption above.
            var top = teachers.Where(r => r.Expected > 0).OrderByDescending(r => r.ExactPercent).ThenBy(r => r.FullName).Take(8).ToArray();
            if (top.Length == 0) right.Children.Add(Text("Grafik tampil setelah slot penilaian tersedia.", 14, "#617366"));
            foreach (var teacher in top)
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_wide ? 170 : 190) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
                var name = Text(teacher.FullName, 13, "#254C3A"); name.TextWrapping = TextWrapping.NoWrap; name.TextTrimming = TextTrimming.CharacterEllipsis; name.Margin = new Thickness(0, 0, 12, 0); name.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(name);
                var bar = Bar(teacher.ExactPercent, "#188D6A", 12); Grid.SetColumn(bar, 1); row.Children.Add(bar);
                var value = Text(teacher.PercentLabel, 13, "#065F46", true); value.HorizontalAlignment = HorizontalAlignment.Right; value.VerticalAlignment = VerticalAlignment.Center; value.Margin = new Thickness(8, 0, 0, 0); Grid.SetColumn(value, 2); row.Children.Add(value);
                // A borderless transparent button gives the row click handling, a hand cursor and
                // a tooltip with the raw slot counts.
                var button = new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0, 11, 0, 11), ToolTip = $"{teacher.FullName}: {teacher.Filled:N0}/{teacher.Expected:N0} slot · {teacher.ProgressStatus}", Cursor = System.Windows.Input.Cursors.Hand };
                AutomationProperties.SetName(button, $"{teacher.FullName}, {teacher.PercentLabel}, {teacher.ProgressStatus}");
                // The lambda captures this iteration's teacher. Nothing happens when the command
                // is null or CanExecute rejects that teacher.
                button.Click += (_, _) => { if (SelectTeacherCommand?.CanExecute(teacher) == true) SelectTeacherCommand.Execute(teacher); };
                right.Children.Add(button);
            }
            // The left and right margins repeat the row's name and value column widths, so the 0%,
            // 50% and 100% labels span exactly the bar column.
            var marks = new Grid { Margin = new Thickness(_wide ? 170 : 190, 7, 55, 0) };
            foreach (var alignment in new[] { HorizontalAlignment.Left, HorizontalAlignment.Center, HorizontalAlignment.Right })
            {
                var mark = Text(alignment == HorizontalAlignment.Left ? "0%" : alignment == HorizontalAlignment.Center ? "50%" : "100%", 11, "#617366");
                mark.HorizontalAlignment = alignment;
                marks.Children.Add(mark);
            }
            right.Children.Add(marks);
            var rightCard = Surface(right);
            if (_wide) Grid.SetColumn(rightCard, 1); else Grid.SetRow(rightCard, 1);
            root.Children.Add(rightCard);
            Content = root;
        }
        private static Border Surface(UIElement child) => new()
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = Paint("#DCE5DB"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22),
            Child = child
        };
        /// <summary>
        /// Wraps by default with an 8-pixel bottom gap. Chart rows override the wrapping, margin
        /// and alignment afterwards.
        /// </summary>
        private static TextBlock Text(string value, int size, string color, bool bold = false) => new()
        {
            Text = value,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = size,
            Foreground = Paint(color),
            FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        /// <summary>
        /// Parses a hex colour string and returns a new brush on each call.
        /// </summary>
        private static System.Windows.Media.Brush Paint(string color) => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        /// <summary>
        /// A grey track holds two star columns weighted percent and 100 minus percent, with the
        /// fill in the first. For example, 30 gives 30* and 70*, filling 30% of the width. A zero
        /// or full value pins the empty column to zero pixels.
        /// </summary>
        private static Border Bar(double percent, string color, int height)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = percent <= 0 ? new GridLength(0) : new GridLength(percent, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = percent >= 100 ? new GridLength(0) : new GridLength(100 - percent, GridUnitType.Star) });
            grid.Children.Add(new Border { Background = Paint(color) });
            return new Border { Background = Paint("#EDEFE7"), CornerRadius = new CornerRadius(4), ClipToBounds = true, Height = height, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 5, 0, 8), Child = grid };
        }
    }
}
