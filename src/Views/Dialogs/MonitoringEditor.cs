/*
 * Lets a user enter one student's weekly monitoring for a class and month: a value per day for
 * each indicator, plus notes. Indicators and the month's records are loaded once; picking a
 * student or week refills the inputs from the matching record. Saving turns the inputs into
 * entries and a record, and returns true only when the save succeeded and closed the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using SolleDex.Models;
using SolleDex.Services;

namespace SolleDex.Views.Dialogs;

public static class MonitoringEditor
{
    public static async Task<bool> ShowAsync(SupabaseService service, ClassRoom room, List<Profile> students, MonitoringType type, int month, int year)
    {
        var indicators = await service.GetMonitoringIndicatorsAsync(type);
        if (indicators.Count == 0) throw new InvalidOperationException("Indikator monitoring belum tersedia.");
        var records = await service.GetMonitoringRecordsAsync(room.Id, 0, month, year);
        var student = new ComboBox { ItemsSource = students, DisplayMemberPath = nameof(Profile.FullName), SelectedIndex = 0 };
        var week = new ComboBox { ItemsSource = Enumerable.Range(1, 5), SelectedIndex = 0 };
        string[] dayNames = ["Senin","Selasa","Rabu","Kamis","Jumat","Sabtu","Ahad"];
        // Keyed by indicator Id, so Ids must be distinct or ToDictionary throws; each value holds
        // one combo per day in dayNames order. Index 0 means no value, index 1 stores 0 and index
        // 2 stores 1.
        var inputs = indicators.ToDictionary(x => x.Id, _ => dayNames.Select(_ => new ComboBox { ItemsSource = new[] { "Belum diisi", "0", "1" }, SelectedIndex = 0, MinWidth = 65 }).ToArray());
        var notes = new TextBox { AcceptsReturn = true, MinHeight = 70 };
        var dialog = new EditorDialog($"Monitoring {type} ? {room.Name} ({month}/{year})", async () => {
            // An empty student list leaves no selection, so saving just reports this message.
            if (student.SelectedItem is not Profile selected || week.SelectedItem is not int number) return "Pilih siswa dan minggu.";
            var entries = inputs.Select(pair => {
                var values = pair.Value.Select(x => x.SelectedIndex > 0 ? x.SelectedIndex - 1 : (int?)null).ToArray();
                return new MonitoringEntry { IndicatorId = pair.Key, Senin = values[0], Selasa = values[1], Rabu = values[2], Kamis = values[3], Jumat = values[4], Sabtu = values[5], Ahad = values[6] };
            }).ToList();
            var record = new MonitoringRecord { StudentId = selected.Id, ClassRoomId = room.Id, AcademicYearId = room.AcademicYearId, Type = type, WeekNumber = number, Month = month, Year = year, Notes = notes.Text.Trim() };
            var existing = records.FirstOrDefault(x => x.StudentId == selected.Id && x.WeekNumber == number && x.Type == type);
            // Guid.Empty marks a new record when no loaded one matches this student, week and
            // type.
            record.Id = existing?.Id ?? Guid.Empty;
            return await service.SaveMonitoringWeekAsync(record, entries, existing?.Entries, existing?.Notes) ? null : service.LastError ?? "Gagal menyimpan monitoring.";
        }) { Width = 800 };
        dialog.Add("Siswa", student); dialog.Add("Minggu", week);
        foreach (var indicator in indicators) { var row = new StackPanel { Orientation = Orientation.Horizontal }; for (var i = 0; i < dayNames.Length; i++) { var cell = new StackPanel { Margin = new(0, 0, 8, 0) }; cell.Children.Add(new TextBlock { Text = dayNames[i] }); cell.Children.Add(inputs[indicator.Id][i]); row.Children.Add(cell); } dialog.Add(indicator.Name, row); }
        dialog.Add("Catatan", notes);
        void Update() {
            var record = records.FirstOrDefault(x => x.StudentId == (student.SelectedItem as Profile)?.Id && x.WeekNumber == (int?)week.SelectedItem && x.Type == type);
            notes.Text = record?.Notes ?? "";
            // Reverse of the save mapping: a stored 1 selects index 2, while a missing entry or
            // value selects index 0.
            foreach (var pair in inputs) { var entry = record?.Entries.FirstOrDefault(x => x.IndicatorId == pair.Key); var values = new[] { entry?.Senin, entry?.Selasa, entry?.Rabu, entry?.Kamis, entry?.Jumat, entry?.Sabtu, entry?.Ahad }; for (var i = 0; i < values.Length; i++) pair.Value[i].SelectedIndex = values[i].HasValue ? values[i]!.Value + 1 : 0; }
        }
        // The initial call fills the form for the first student and week 1 before the dialog
        // opens.
        student.SelectionChanged += (_,_) => Update(); week.SelectionChanged += (_,_) => Update(); Update();
        return dialog.ShowDialog() == true;
    }
}
