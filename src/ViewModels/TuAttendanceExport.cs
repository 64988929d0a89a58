using ClosedXML.Excel;
using SolleDex.Services;

namespace SolleDex.ViewModels;

/// <summary>
/// Writes the teacher attendance workbooks: the month's recap with each teacher's daily record,
/// and a single sheet of rows with a legend below them.
/// </summary>
public static class TuAttendanceExport
{
    public static async Task SaveAsync(SupabaseService service, DateOnly month, string path)
    {
        var recap = new List<string[]>
        {
            new[] { "Rekap absensi guru", month.ToString("yyyy-MM") },
            new[] { "Nomor mesin", "Nama", "Hadir", "Izin", "Sakit", "Alpha", "Terlambat", "Poin" }
        };
        var details = new List<string[]> { new[] { "Nama", "Tanggal", "Masuk", "Pulang", "Status", "Pengurangan", "Catatan" } };
        // Teachers follow the order of their attendance machine numbers, as the pages list them.
        foreach (var teacher in (await service.GetTeacherMonthAsync(month))
                     .OrderBy(t => TeacherWeekdaySchedule.MachineOrder(t.MachineNumber)).ThenBy(t => t.FullName))
        {
            recap.Add(new[]
            {
                teacher.MachineNumber, teacher.FullName, teacher.Present.ToString(), teacher.Leave.ToString(),
                teacher.Sick.ToString(), teacher.Absent.ToString(), teacher.Late.ToString(), teacher.Points.ToString()
            });
            foreach (var day in (await service.GetTeacherDaysAsync(month, teacher.TeacherId)).OrderBy(d => d.Date, StringComparer.Ordinal))
                details.Add(new[] { teacher.FullName, day.Date, day.CheckInText, day.CheckOutText, day.Status, day.Deduction.ToString(), day.Note ?? "" });
        }

        using var workbook = new XLWorkbook();
        Fill(workbook.Worksheets.Add("Rekap"), recap, 1);
        Fill(workbook.Worksheets.Add("Rincian harian"), details, 1);
        workbook.SaveAs(path);
    }

    /// <summary>The legend starts two rows below the last data row.</summary>
    public static void WriteWorkbook(string path, List<string[]> rows, string[][] legend)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Evaluasi");
        Fill(sheet, rows, 1);
        Fill(sheet, legend, rows.Count + 2);
        workbook.SaveAs(path);
    }

    private static void Fill(IXLWorksheet sheet, IEnumerable<string[]> rows, int firstRow)
    {
        var row = firstRow;
        foreach (var cells in rows)
        {
            for (var column = 0; column < cells.Length; column++) sheet.Cell(row, column + 1).Value = cells[column];
            row++;
        }
        sheet.Columns().AdjustToContents();
    }
}
