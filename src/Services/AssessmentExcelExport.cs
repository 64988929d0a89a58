using ClosedXML.Excel;
using SolleDex.Models;
namespace SolleDex.Services;

/// <summary>
/// Builds two sheets: per-question statistics and a per-attempt score summary, newest attempt
/// first.
/// </summary>
public static class AssessmentExcelExport
{
    public static XLWorkbook Build(IReadOnlyList<QuestionStatRow> stats, IReadOnlyList<AssessmentAttempt> attempts)
    {
        var workbook = new XLWorkbook();
        var items = workbook.Worksheets.Add("Statistik Per Soal");
        string[] headers = { "No", "Soal", "Tipe Soal", "Benar", "Salah", "Belum Dinilai", "Tidak Dijawab", "Sebagian Benar", "Total Siswa Submit", "% Benar" };
        for (var column = 0; column < headers.Length; column++) items.Cell(1, column + 1).Value = headers[column];
        items.Row(1).Style.Font.Bold = true;
        var row = 2;
        foreach (var item in stats)
        {
            items.Cell(row, 1).Value = item.No;
            items.Cell(row, 2).Value = item.QuestionText;
            items.Cell(row, 3).Value = item.QuestionType;
            items.Cell(row, 4).Value = item.Correct;
            items.Cell(row, 5).Value = item.Incorrect;
            items.Cell(row, 6).Value = item.PendingManual;
            items.Cell(row, 7).Value = item.Unanswered;
            items.Cell(row, 8).Value = item.Partial;
            items.Cell(row, 9).Value = item.TotalSubmitted;
            // Stored as a fraction and shown by the "0%" format; a question with no submissions
            // shows 0% instead of dividing by zero.
            items.Cell(row, 10).Value = item.TotalSubmitted > 0 ? (double)item.Correct / item.TotalSubmitted : 0;
            items.Cell(row, 10).Style.NumberFormat.Format = "0%";
            row++;
        }
        items.Columns().AdjustToContents();
        // Fixed after AdjustToContents so long question text wraps instead of stretching the
        // column.
        items.Column(2).Width = 70;
        items.Column(2).Style.Alignment.WrapText = true;
        items.SheetView.FreezeRows(1);
        // Math.Max keeps the filter range at least the header row when stats is empty (row stays
        // 2, so row - 1 is 1).
        items.Range(1, 1, Math.Max(1, row - 1), headers.Length).SetAutoFilter();

        var students = workbook.Worksheets.Add("Rekap Nilai Siswa");
        students.Cell(1, 1).Value = "No";
        students.Cell(1, 2).Value = "Nama Siswa";
        students.Cell(1, 3).Value = "Status";
        students.Cell(1, 4).Value = "Nilai akhir (0–100)";
        students.Cell(1, 5).Value = "Poin diperoleh";
        students.Cell(1, 6).Value = "Total bobot poin";
        students.Row(1).Style.Font.Bold = true;
        row = 2;
        var number = 1;
        foreach (var attempt in attempts.OrderByDescending(a => a.StartedAt))
        {
            students.Cell(row, 1).Value = number++;
            students.Cell(row, 2).Value = attempt.Student?.FullName ?? attempt.StudentName;
            // Any status other than "submitted" is labelled as still in progress.
            students.Cell(row, 3).Value = attempt.Status == "submitted" ? "Selesai" : "Sedang ujian";
            if (attempt.IsSubmitted)
            {
                // Final score only for submitted attempts, scaled to 0–100 and rounded half away
                // from zero: 7.5 of 10 points gives 75, 0.125 of 0.2 gives 62.5 → 63. Zero total
                // weight gives 0.
                students.Cell(row, 4).Value = attempt.TotalScore > 0 ? Math.Round(attempt.Score / attempt.TotalScore * 100, MidpointRounding.AwayFromZero) : 0;
            }
            students.Cell(row, 5).Value = attempt.Score;
            students.Cell(row, 6).Value = attempt.TotalScore;
            row++;
        }
        students.Columns().AdjustToContents();
        return workbook;
    }
}
