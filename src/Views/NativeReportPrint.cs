using System.IO;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace SolleDex.Views;

/// <summary>
/// Draws on this computer the PDF of a star-award report that is not signed yet. A signed report
/// always comes from the server, so the PDF drawn here is marked as a draft under its title.
/// </summary>
public static class NativeReportPrint
{
    private const double Margin = 40;
    private const double LineHeight = 13;
    private static readonly XBrush Ink = new XSolidBrush(XColor.FromArgb(255, 26, 22, 18));
    private static readonly XBrush Muted = new XSolidBrush(XColor.FromArgb(255, 107, 100, 92));
    private static readonly XBrush Warning = new XSolidBrush(XColor.FromArgb(255, 162, 43, 50));
    private static readonly XBrush HeaderFill = new XSolidBrush(XColor.FromArgb(255, 243, 238, 230));
    private static readonly XPen Border = new(XColor.FromArgb(255, 156, 163, 175), 0.6);
    /// <summary>
    /// Kegiatan, Poin and Keterangan; together they fill the 515 pt between the A4 margins.
    /// </summary>
    private static readonly double[] Columns = [240, 60, 215];

    /// <summary>
    /// Draws the star-award document as the form shows it: identity, the activity table, the star
    /// summary, the note and the signature block. The document is the JObject edited on screen, so
    /// unsaved edits are printed too.
    /// </summary>
    public static byte[] StarDraft(JObject? document)
    {
        if (document is null) throw new InvalidOperationException("Pilih siswa terlebih dahulu.");
        var pdf = new PdfDocument();
        pdf.Info.Title = "Rapor Bintang Prestasi " + Value(document, "student");
        var sheet = new Sheet(pdf);

        if (Value(document, "school") is { Length: > 0 } school) sheet.Line(school.ToUpperInvariant(), sheet.Heading, XStringFormats.TopCenter);
        sheet.Line("RAPOR BINTANG PRESTASI", sheet.Title, XStringFormats.TopCenter);
        sheet.Line("DRAF · belum ditandatangani", sheet.Small, XStringFormats.TopCenter, Warning);
        sheet.Y += 10;

        foreach (var (label, key) in new[] { ("Nama peserta didik", "student"), ("NISN", "nisn"), ("Kelas", "className"), ("Tahun ajaran", "year"), ("Semester", "semester") })
        {
            sheet.Field(label, Value(document, key));
        }
        sheet.Y += 10;

        sheet.Line("Kegiatan bintang prestasi", sheet.Heading, XStringFormats.TopLeft);
        sheet.Y += 2;
        var rows = (document["rows"] as JArray ?? []).OfType<JObject>().ToList();
        sheet.TableHeader();
        foreach (var row in rows)
        {
            sheet.TableRow(Value(row, "activity"), Value(row, "points"), Value(row, "description"));
        }
        if (rows.Count == 0) sheet.Line("Belum ada kegiatan bintang prestasi.", sheet.Body, XStringFormats.TopLeft, Muted);
        sheet.Y += 12;

        sheet.Line("Rekap bintang siswa", sheet.Heading, XStringFormats.TopLeft);
        foreach (var (label, key) in new[] { ("Bintang tertinggi", "highest"), ("Bintang terendah", "lowest"), ("Total bintang siswa", "total") })
        {
            sheet.Field(label, Value(document, key));
        }
        sheet.Y += 8;
        sheet.Line("Catatan untuk siswa", sheet.Heading, XStringFormats.TopLeft);
        sheet.Paragraph(Value(document, "note"));
        sheet.Y += 16;

        sheet.Signatures(
            $"{Value(document, "place")}, {Value(document, "date")}".Trim(' ', ','),
            Value(document, "headmaster"), Value(document, "headmasterNiy"),
            Value(document, "homeroom"), Value(document, "homeroomNiy"));

        sheet.Finish();
        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// A missing key and a JSON null both print as empty text; numbers print as they are stored.
    /// </summary>
    private static string Value(JObject source, string key) =>
        source[key] is { } value && value.Type != JTokenType.Null ? value.ToString().Trim() : "";

    /// <summary>
    /// Keeps the current page and the running top position, and starts a new A4 page whenever the
    /// next block would cross the bottom margin.
    /// </summary>
    private sealed class Sheet
    {
        // Fonts are made per document, not once per class: a font that cannot be resolved then
        // fails this print with its own message instead of breaking the type for the whole session.
        public readonly XFont Title = new("Helvetica", 14, XFontStyle.Bold);
        public readonly XFont Heading = new("Helvetica", 11, XFontStyle.Bold);
        public readonly XFont Body = new("Helvetica", 10);
        public readonly XFont Small = new("Helvetica", 9);
        private readonly PdfDocument _pdf;
        private PdfPage _page = null!;
        private XGraphics _gfx = null!;
        public double Y;

        public Sheet(PdfDocument pdf)
        {
            _pdf = pdf;
            NewPage();
        }

        private double Width => _page.Width.Point - 2 * Margin;

        private void NewPage()
        {
            _gfx?.Dispose();
            _page = _pdf.AddPage();
            _page.Size = PdfSharpCore.PageSize.A4;
            _gfx = XGraphics.FromPdfPage(_page);
            Y = Margin;
        }

        /// <summary>
        /// Returns true when a new page was started, so a table can repeat its header there.
        /// </summary>
        private bool Need(double height)
        {
            if (Y + height <= _page.Height.Point - Margin) return false;
            NewPage();
            return true;
        }

        public void Finish() => _gfx.Dispose();

        public void Line(string text, XFont font, XStringFormat format, XBrush? brush = null)
        {
            var height = font.Size + 5;
            Need(height);
            _gfx.DrawString(text, font, brush ?? Ink, new XRect(Margin, Y, Width, height), format);
            Y += height;
        }

        public void Field(string label, string value)
        {
            var lines = Wrap(value.Length == 0 ? "—" : value, Body, Width - 150);
            Need(lines.Count * LineHeight + 3);
            _gfx.DrawString(label, Body, Muted, new XRect(Margin, Y, 140, LineHeight), XStringFormats.TopLeft);
            Lines(lines, Body, Margin + 150, Y);
            Y += lines.Count * LineHeight + 3;
        }

        public void Paragraph(string text)
        {
            // Each line is placed on its own, so a long note continues on the next page instead of
            // being cut off.
            foreach (var line in Wrap(text.Length == 0 ? "—" : text, Body, Width))
            {
                Need(LineHeight);
                _gfx.DrawString(line, Body, Ink, new XRect(Margin, Y, Width, LineHeight), XStringFormats.TopLeft);
                Y += LineHeight;
            }
        }

        public void TableHeader()
        {
            const double height = 20;
            Need(height);
            var x = Margin;
            string[] titles = ["Kegiatan", "Poin", "Keterangan"];
            for (var i = 0; i < Columns.Length; i++)
            {
                var cell = new XRect(x, Y, Columns[i], height);
                _gfx.DrawRectangle(Border, HeaderFill, cell);
                _gfx.DrawString(titles[i], Heading, Ink, cell, XStringFormats.Center);
                x += Columns[i];
            }
            Y += height;
        }

        public void TableRow(string activity, string points, string description)
        {
            var cells = new[] { Wrap(activity, Body, Columns[0] - 10), Wrap(points, Body, Columns[1] - 10), Wrap(description, Body, Columns[2] - 10) };
            var height = Math.Max(20, cells.Max(c => c.Count) * LineHeight + 7);
            // A row is never split; when it does not fit, it moves to a new page under a repeated
            // header.
            if (Need(height)) TableHeader();
            var x = Margin;
            for (var i = 0; i < cells.Length; i++)
            {
                _gfx.DrawRectangle(Border, new XRect(x, Y, Columns[i], height));
                Lines(cells[i], Body, x + 5, Y + 4);
                x += Columns[i];
            }
            Y += height;
        }

        public void Signatures(string placeDate, string headmaster, string headmasterNiy, string homeroom, string homeroomNiy)
        {
            // The whole block stays on one page so names never separate from their titles.
            Need(150);
            var half = Width / 2;
            var right = Margin + half;
            _gfx.DrawString(placeDate, Body, Ink, new XRect(right, Y, half, LineHeight), XStringFormats.TopCenter);
            Y += LineHeight + 2;
            _gfx.DrawString("Mengetahui, Kepala Sekolah", Body, Ink, new XRect(Margin, Y, half, LineHeight), XStringFormats.TopCenter);
            _gfx.DrawString("Wali Kelas", Body, Ink, new XRect(right, Y, half, LineHeight), XStringFormats.TopCenter);
            Y += 80;
            _gfx.DrawString(headmaster.Length == 0 ? "(..............................)" : headmaster, Heading, Ink, new XRect(Margin, Y, half, LineHeight), XStringFormats.TopCenter);
            _gfx.DrawString(homeroom.Length == 0 ? "(..............................)" : homeroom, Heading, Ink, new XRect(right, Y, half, LineHeight), XStringFormats.TopCenter);
            Y += LineHeight + 2;
            _gfx.DrawString("NIY " + (headmasterNiy.Length == 0 ? "—" : headmasterNiy), Small, Ink, new XRect(Margin, Y, half, LineHeight), XStringFormats.TopCenter);
            _gfx.DrawString("NIY " + (homeroomNiy.Length == 0 ? "—" : homeroomNiy), Small, Ink, new XRect(right, Y, half, LineHeight), XStringFormats.TopCenter);
            Y += LineHeight;
        }

        private void Lines(List<string> lines, XFont font, double x, double y)
        {
            foreach (var line in lines)
            {
                _gfx.DrawString(line, font, Ink, new XRect(x, y, 10000, LineHeight), XStringFormats.TopLeft);
                y += LineHeight;
            }
        }

        /// <summary>
        /// Breaks at spaces to fit the width and keeps the line breaks typed in the text, such as
        /// "13. Tidak membawa\n perlengkapan belajar". A single word wider than the column stays
        /// whole on its own line.
        /// </summary>
        private List<string> Wrap(string text, XFont font, double width)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && _gfx.MeasureString(candidate, font).Width > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
