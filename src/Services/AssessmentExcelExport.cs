/*
 * Builds a two-sheet ClosedXML workbook from assessment results and returns it to the caller
 * without saving it. The first sheet has one row per question with answer counts and a
 * percent-correct column. The second sheet lists attempts newest first, with a status label and a
 * final score scaled to 0–100. Question rows keep the order of the given list, while attempts are
 * sorted by StartedAt.
 */
using ClosedXML.Excel;
using SolleDex.Models;
namespace SolleDex.Services;

public static class AssessmentExcelExport
{
    public static XLWorkbook Build(IReadOnlyList<QuestionStatRow> stats, IReadOnlyList<AssessmentAttempt> attempts)
    {
        var workbook = new XLWorkbook();
        var questionSheet = workbook.Worksheets.Add("Statistik Per Soal");
        string[] headers = { "No", "Soal", "Tipe Soal", "Benar", "Salah", "Belum Dinilai", "Tidak Dijawab", "Sebagian Benar", "Total Siswa Submit", "% Benar" };
        for (var column = 0; column < headers.Length; column++) questionSheet.Cell(1, column + 1).Value = headers[column];
        questionSheet.Row(1).Style.Font.Bold = true;
        var row = 2;
        foreach (var item in stats)
        {
            questionSheet.Cell(row, 1).Value = item.No;
            questionSheet.Cell(row, 2).Value = item.QuestionText;
            questionSheet.Cell(row, 3).Value = item.QuestionType;
            questionSheet.Cell(row, 4).Value = item.Correct;
            questionSheet.Cell(row, 5).Value = item.Incorrect;
            questionSheet.Cell(row, 6).Value = item.PendingManual;
            questionSheet.Cell(row, 7).Value = item.Unanswered;
            questionSheet.Cell(row, 8).Value = item.Partial;
            questionSheet.Cell(row, 9).Value = item.TotalSubmitted;
            // Stores the fraction Correct / TotalSubmitted, and the "0%" format on the next line
            // displays it as a percentage: 3 correct of 4 submitted is stored as 0.75 and shown as
            // 75%. When nobody has submitted, the value is 0, which avoids a division by zero.
            questionSheet.Cell(row, 10).Value = item.TotalSubmitted > 0 ? (double)item.Correct / item.TotalSubmitted : 0;
            questionSheet.Cell(row, 10).Style.NumberFormat.Format = "0%";
            row++;
        }
        questionSheet.Columns().AdjustToContents();
        // The width is set after AdjustToContents so that long question text wraps inside a fixed
        // 70-wide column instead of stretching the column to the longest question.
        questionSheet.Column(2).Width = 70;
        questionSheet.Column(2).Style.Alignment.WrapText = true;
        questionSheet.SheetView.FreezeRows(1);
        // After the loop, row is one past the last data row. With no stats it is 2, so Math.Max
        // keeps the filter range at the header row only.
        questionSheet.Range(1, 1, Math.Max(1, row - 1), headers.Length).SetAutoFilter();

        var studentSheet = workbook.Worksheets.Add("Rekap Nilai Siswa");
        studentSheet.Cell(1, 1).Value = "No";
        studentSheet.Cell(1, 2).Value = "Nama Siswa";
        studentSheet.Cell(1, 3).Value = "Status";
        studentSheet.Cell(1, 4).Value = "Nilai akhir (0–100)";
        studentSheet.Cell(1, 5).Value = "Poin diperoleh";
        studentSheet.Cell(1, 6).Value = "Total bobot poin";
        studentSheet.Row(1).Style.Font.Bold = true;
        row = 2;
        // The running number follows the sorted display order, not any field of the attempt.
        var number = 1;
        foreach (var attempt in attempts.OrderByDescending(a => a.StartedAt))
        {
            studentSheet.Cell(row, 1).Value = number++;
            studentSheet.Cell(row, 2).Value = attempt.Student?.FullName ?? attempt.StudentName;
            // Any status other than "submitted" is labelled as still in progress.
            studentSheet.Cell(row, 3).Value = attempt.Status == "submitted" ? "Selesai" : "Sedang ujian";
            if (attempt.IsSubmitted)
            {
                // The final score is written only for submitted attempts and is left blank
                // otherwise. It is Score / TotalScore × 100, rounded with midpoints going up: 7.5
                // of 10 gives 75, and 1 of 8 gives 12.5, which becomes 13. A TotalScore of 0 gives
                // 0.
                studentSheet.Cell(row, 4).Value = attempt.TotalScore > 0 ? Math.Round(attempt.Score / attempt.TotalScore * 100, MidpointRounding.AwayFromZero) : 0;
            }
            studentSheet.Cell(row, 5).Value = attempt.Score;
            studentSheet.Cell(row, 6).Value = attempt.TotalScore;
            row++;
        }
        studentSheet.Columns().AdjustToContents();
        return workbook;
    }
}
