using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClosedXML.Excel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace SolleDex.Views;

/// <summary>
/// Saves report snapshots as files: a PDF with one A4 page per student, or a workbook with one
/// sheet per student. Both work from the frozen snapshots only, so the screen's selection and the
/// connection play no part.
/// </summary>
public static class RaporFileExport
{
    /// <summary>
    /// Twice screen resolution (192 DPI), enough for small score digits to print sharply.
    /// </summary>
    private const double Scale = 2;

    /// <summary>
    /// Each page is the same A4 sheet as the print preview, drawn to a picture and placed over the
    /// whole PDF page, so the file matches the printed report, QR codes and logo included.
    /// </summary>
    public static void SavePdf(List<RaporPageSnapshot> pages, string path)
    {
        var pdf = new PdfDocument();
        pdf.Info.Title = pages.Count == 1 ? "Rapor " + pages[0].StudentName : "Rapor " + pages[0].ClassName;
        foreach (var snapshot in pages)
        {
            var png = RenderSheet(snapshot);
            var page = pdf.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            using var gfx = XGraphics.FromPdfPage(page);
            using var image = XImage.FromStream(() => new MemoryStream(png));
            gfx.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
        }
        pdf.Save(path);
    }

    private static byte[] RenderSheet(RaporPageSnapshot snapshot)
    {
        var size = new Size(RaporSheetBuilder.A4Width, RaporSheetBuilder.A4Height);
        var sheet = RaporSheetBuilder.BuildPaper(snapshot, size.Width, size.Height);
        // The sheet never enters a window, so layout is forced by hand; without it the picture
        // comes out blank.
        sheet.Measure(size);
        sheet.Arrange(new Rect(size));
        sheet.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * Scale), (int)Math.Ceiling(size.Height * Scale), 96 * Scale, 96 * Scale, PixelFormats.Pbgra32);
        bitmap.Render(sheet);
        return Png(bitmap);
    }

    private static byte[] Png(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Lays each sheet out like the paper report: heading, identity, the score table with its two
    /// header rows and subject groups, the homeroom note and the signatures with their QR codes.
    /// Scores are written as numbers so they can be summed; "—" stays text.
    /// </summary>
    public static void SaveExcel(List<RaporPageSnapshot> pages, string path)
    {
        using var workbook = new XLWorkbook();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var page in pages)
        {
            var sheet = workbook.Worksheets.Add(SheetName(page.StudentName, names));
            var source = page.Umum ?? page.Mulok;
            var formatif = source?.Columns.Cast<DataColumn>().Count(c => RaporTableBuilder.IsIndexed(c.ColumnName, 'F')) ?? 0;
            var sumatif = source?.Columns.Cast<DataColumn>().Count(c => RaporTableBuilder.IsIndexed(c.ColumnName, 'S')) ?? 0;
            var withSas = source?.Columns.Contains("SAS") ?? false;
            // No, Mata Pelajaran, the formative and summative columns, STS and optionally SAS.
            var columns = 2 + formatif + sumatif + 1 + (withSas ? 1 : 0);

            var row = 1;
            Banner(sheet, row++, columns, "SDIT SOLVOVEL DOMPU", 12);
            Banner(sheet, row++, columns, "LAPORAN HASIL BELAJAR EVALUASI TRIWULAN", 14);
            Banner(sheet, row++, columns, page.RaporTitle, 11);
            row++;
            foreach (var (label, value) in new[] { ("Nama Peserta Didik", page.StudentName), ("NIS / NISN", page.StudentNisn), ("Kelas", page.ClassName), ("Tahun Ajaran", page.YearSemester) })
            {
                sheet.Cell(row, 2).Value = label;
                sheet.Cell(row, 2).Style.Font.Bold = true;
                Merged(sheet, row, 3, row, Math.Max(3, columns), value);
                row++;
            }
            row++;

            if (source is not null)
            {
                var top = row;
                Header(sheet, row, 1, 2, 1, "No");
                Header(sheet, row, 2, 2, 1, "Mata Pelajaran");
                if (formatif > 0) Header(sheet, row, 3, 1, formatif, "Asesmen Formatif");
                if (sumatif > 0) Header(sheet, row, 3 + formatif, 1, sumatif, "Asesmen Sumatif");
                Header(sheet, row, 3 + formatif + sumatif, 2, 1, "STS");
                if (withSas) Header(sheet, row, 4 + formatif + sumatif, 2, 1, "SAS");
                for (var i = 1; i <= formatif; i++) Header(sheet, row + 1, 2 + i, 1, 1, i.ToString(CultureInfo.InvariantCulture));
                for (var i = 1; i <= sumatif; i++) Header(sheet, row + 1, 2 + formatif + i, 1, 1, i.ToString(CultureInfo.InvariantCulture));
                row += 2;
                foreach (var (title, table) in new[] { ("Mata Pelajaran Umum", page.Umum), ("Muatan Lokal", page.Mulok) })
                {
                    if (table is null || table.Rows.Count == 0) continue;
                    var band = Merged(sheet, row, 1, row, columns, title);
                    band.Style.Font.Bold = true;
                    band.Style.Fill.BackgroundColor = XLColor.FromArgb(243, 244, 246);
                    row++;
                    // Numbering restarts in each group, as on the paper report.
                    var number = 1;
                    foreach (DataRow data in table.Rows)
                    {
                        sheet.Cell(row, 1).Value = number++;
                        sheet.Cell(row, 2).Value = data["Mata Pelajaran"]?.ToString() ?? "";
                        var column = 3;
                        for (var i = 1; i <= formatif; i++) Score(sheet.Cell(row, column++), Text(data, $"F{i}"));
                        for (var i = 1; i <= sumatif; i++) Score(sheet.Cell(row, column++), Text(data, $"S{i}"));
                        Score(sheet.Cell(row, column++), Text(data, "STS"));
                        if (withSas) Score(sheet.Cell(row, column), Text(data, "SAS"));
                        row++;
                    }
                }
                var grid = sheet.Range(top, 1, row - 1, columns);
                grid.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                grid.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                sheet.Range(top, 1, row - 1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                sheet.Range(top, 3, row - 1, columns).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
            }

            sheet.Cell(row, 1).Value = "Saran Wali Kelas";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            row++;
            var note = Merged(sheet, row, 1, row, columns, page.HomeroomNote);
            note.Style.Alignment.WrapText = true;
            note.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            note.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            sheet.Row(row).Height = 60;
            row += 2;

            // The homeroom teacher signs on the right half and the head below, both with the QR
            // code that proves the digital signature.
            var half = Math.Max(3, columns / 2 + 1);
            row = Signature(sheet, row, half, columns, [page.PlaceDate, $"Wali Kelas {page.ClassName}"], page.WaliQr, page.WaliName);
            row++;
            Signature(sheet, row, 1, columns, ["Mengetahui,", "Kepala Sekolah"], page.KepsekQr, page.KepsekName);

            sheet.Column(1).Width = 5;
            sheet.Column(2).Width = 34;
            for (var column = 3; column <= columns; column++) sheet.Column(column).Width = 7;
            sheet.PageSetup.PaperSize = XLPaperSize.A4Paper;
            sheet.PageSetup.FitToPages(1, 0);
        }
        workbook.SaveAs(path);
    }

    private static void Banner(IXLWorksheet sheet, int row, int columns, string text, double size)
    {
        var range = Merged(sheet, row, 1, row, columns, text);
        range.Style.Font.Bold = true;
        range.Style.Font.FontSize = size;
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    private static void Header(IXLWorksheet sheet, int row, int column, int rows, int columns, string text)
    {
        var range = Merged(sheet, row, column, row + rows - 1, column + columns - 1, text);
        range.Style.Font.Bold = true;
        range.Style.Fill.BackgroundColor = XLColor.FromArgb(236, 243, 238);
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    /// <summary>
    /// Writes the caption lines, leaves room for the QR code, then the signer's name; returns the
    /// row after the block.
    /// </summary>
    private static int Signature(IXLWorksheet sheet, int row, int from, int to, string[] captions, ImageSource? qr, string name)
    {
        foreach (var caption in captions)
        {
            var line = Merged(sheet, row, from, row, to, caption);
            line.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;
        }
        if (qr is BitmapSource bitmap)
        {
            sheet.AddPicture(new MemoryStream(Png(bitmap))).MoveTo(sheet.Cell(row, (from + to) / 2)).WithSize(90, 90);
        }
        // Five rows of the default height (20 px each) leave room for the 90-pixel QR code.
        row += 5;
        var signer = Merged(sheet, row, from, row, to, name);
        signer.Style.Font.Bold = true;
        signer.Style.Font.Underline = XLFontUnderlineValues.Single;
        signer.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        return row + 1;
    }

    /// <summary>
    /// The text goes into the first cell only; setting Value on a range would copy it into every
    /// cell under the merge.
    /// </summary>
    private static IXLRange Merged(IXLWorksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn, string text)
    {
        var range = sheet.Range(firstRow, firstColumn, lastRow, lastColumn);
        if (firstRow != lastRow || firstColumn != lastColumn) range.Merge();
        sheet.Cell(firstRow, firstColumn).Value = text;
        return range;
    }

    private static string Text(DataRow row, string column) =>
        row.Table.Columns.Contains(column) ? row[column]?.ToString() ?? "" : "";

    /// <summary>
    /// The view model formats scores with the invariant culture ("85.5"), so they are read back the
    /// same way; anything else, such as "—", is kept as text.
    /// </summary>
    private static void Score(IXLCell cell, string text)
    {
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) cell.Value = number;
        else cell.Value = text;
    }

    /// <summary>
    /// Excel allows 31 characters, no : \ / ? * [ ], and no two sheets with the same name, so
    /// repeated student names get " (2)", " (3)" and so on.
    /// </summary>
    private static string SheetName(string studentName, HashSet<string> used)
    {
        var cleaned = new string(studentName.Where(c => ":\\/?*[]".IndexOf(c) < 0).ToArray()).Trim().Trim('\'');
        if (cleaned.Length == 0) cleaned = "Rapor";
        var name = cleaned.Length > 31 ? cleaned[..31] : cleaned;
        for (var copy = 2; !used.Add(name); copy++)
        {
            var suffix = $" ({copy})";
            name = (cleaned.Length + suffix.Length > 31 ? cleaned[..(31 - suffix.Length)] : cleaned) + suffix;
        }
        return name;
    }
}
