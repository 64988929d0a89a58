/*
 * A user control that draws a duty calendar panel from a TeacherAttendanceViewModel in its
 * DataContext. It has two modes: "rolling" shows only the heading, message, roll button and period
 * picker; any other Mode also shows the attendance table. Render clears everything and rebuilds it
 * from the model each time a watched model property changes. The buttons hand their work to the
 * model and re-render when it finishes.
 */
using SolleDex.Services;
using SolleDex.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleDex.Views;

public sealed class DutyTaskTablesView : UserControl
{
    public string Mode { get; set; } = "";
    private readonly StackPanel _root = new() { MinWidth = 300 };
    private TeacherAttendanceViewModel? _model;
    private readonly List<Border> _cards = [];
    private static readonly System.Globalization.CultureInfo Indonesian = System.Globalization.CultureInfo.GetCultureInfo("id-ID");
    /// <summary>
    /// The view subscribes on DataContextChanged and Loaded, and unsubscribes on Unloaded. A view
    /// that is loaded again therefore re-attaches, and an unloaded view gets no more model
    /// callbacks.
    /// </summary>
    public DutyTaskTablesView() { Content = _root; DataContextChanged += (_, _) => Bind(); Loaded += (_, _) => Bind(); Unloaded += (_, _) => { if (_model is not null) _model.PropertyChanged -= Changed; _model = null; }; SizeChanged += (_, _) => ResizeCards(); }
    /// <summary>
    /// The old subscription is always removed first, so repeated calls never stack handlers. A
    /// DataContext of any other type leaves _model null, and the view then renders only the heading
    /// and a loading message.
    /// </summary>
    private void Bind() { if (_model is not null) _model.PropertyChanged -= Changed; _model = DataContext as TeacherAttendanceViewModel; if (_model is not null) _model.PropertyChanged += Changed; Render(); }
    /// <summary>
    /// Only changes to these calendar properties cause a rebuild. Other changes on the model are
    /// ignored.
    /// </summary>
    private void Changed(object? _, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName is "TaskCalendarLimits" or "TaskCalendarMembers" or "TaskCalendarMessage" or "TaskCalendarPeriods" or "TaskCalendarPeriodId") Render(); }
    private static TextBlock Text(string value, double size = 13, bool bold = false) => new() { Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(29, 58, 43)), Margin = new Thickness(0, 0, 0, 5) };
    private static Brush ColorBrush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    private void Render()
    {
        _root.Children.Clear(); _cards.Clear(); _root.Children.Add(Text(Mode == "rolling" ? "Rolling bulan berikutnya" : "Jadwal piket guru", 18, true));
        _root.Children.Add(Text(_model?.TaskCalendarMessage ?? "Memuat kalender piket…"));
        // The button is shown only to users where IsTu is true, and not for the "preview" period.
        // It is enabled only when the period id parses as a Guid and the calendar has members.
        if (Mode == "rolling" && (_model?.IsTu ?? false) && _model.TaskCalendarPeriodId != "preview")
        {
            var roll = new Button { Content = "Rolling jadwal", Style = TryFindResource("ButtonPrimary") as Style, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 12), IsEnabled = Guid.TryParse(_model.TaskCalendarPeriodId, out _) && _model.TaskCalendarMembers.Count > 0 };
            // The finally block re-renders even if the call throws, which rebuilds the button in
            // its enabled state.
            roll.Click += async (_, _) => { roll.IsEnabled = false; try { await _model!.OpenManualDutyRollAsync(); } finally { Render(); } };
            _root.Children.Add(roll);
        }
        if (Mode != "rolling" && (_model?.IsTu ?? false) && _model.TaskCalendarPeriodId != "preview")
        {
            var dates = new Button { Content = "Atur tanggal piket", Style = TryFindResource("ButtonOutline") as Style, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12), IsEnabled = Guid.TryParse(_model.TaskCalendarPeriodId, out _) && _model.TaskCalendarMembers.Count > 0 };
            dates.Click += async (_, _) => { dates.IsEnabled = false; try { await _model!.OpenDutySecondDatesAsync(); } finally { Render(); } }; _root.Children.Add(dates);
        }
        if (_model?.TaskCalendarPeriods.Count > 0)
        {
            var picker = new ComboBox
            {
                ItemsSource = _model.TaskCalendarPeriods,
                DisplayMemberPath = "Label", SelectedValuePath = "Id", SelectedValue = _model.TaskCalendarPeriodId,
                Margin = new Thickness(0, 8, 0, 8), MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Left
            };
            picker.SelectionChanged += async (_, _) =>
            {
                // The check skips the current id, so a Render that rebuilds the picker with the
                // active period selected does not start another load.
                if (picker.SelectedValue is string id && id != _model.TaskCalendarPeriodId)
                    await _model.SelectDutyTaskPeriodAsync(id);
            };
            _root.Children.Add(picker);
        }
        if (Mode == "rolling")
        {
            _root.Children.Add(Text("Buat jadwal bulan berikutnya. Tekan Rolling jadwal untuk membuka pratinjau sebelum menyimpan."));
            return;
        }
        var members = _model?.TaskCalendarMembers ?? Array.Empty<DutyTaskMember>();
        if (members.Count == 0) return;
        // The table gets a callback that reloads the current period through the model. Editing is
        // allowed only for IsTu users outside the preview period.
        _root.Children.Add(new DutyAttendanceTableView { Service = _model?.DutyService, CalendarId = _model?.TaskCalendarPeriodId, CanEdit = (_model?.IsTu ?? false) && _model.TaskCalendarPeriodId != "preview", Refresh = async () => { var id = _model?.TaskCalendarPeriodId; if (id is not null) await _model!.SelectDutyTaskPeriodAsync(id); }, Members = members, Limits = _model?.TaskCalendarLimits });
    }
    private void ResizeCards()
    {
        var width = ActualWidth; if (width < 1) return;
        // From 1000 pixels up, cards split into two columns, for example a width of 1224 gives
        // floor(1200 / 2) = 600. Below that a card fills the width minus 12, but never less than
        // 240: a width of 800 gives 788, and 200 gives 240.
        var cardWidth = width >= 1000 ? Math.Floor((width - 24) / 2) : Math.Max(240, width - 12);
        foreach (var card in _cards) card.Width = cardWidth;
    }
}
