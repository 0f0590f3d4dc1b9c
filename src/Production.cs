/*
 * Plans and checks a print run of numbered business forms. Slots maps every copy and design page
 * of every numbered form to a sheet, row and column, and PlanCsv writes that map out. ReadRecords
 * and SetRecords load spreadsheet rows that ResolveFields substitutes into text. Validate bounds
 * the sheet, pages, records and assets, then calls Slots so that job-size limits fail before
 * output. Align and Distribute return repositioned copies of the selected elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopInterchange;

namespace VectorForms;
public static class Production
{
    public static readonly string[] Fonts = { "Arial", "Segoe UI", "Calibri", "Times New Roman", "Courier New", "Consolas" };
    /// <summary>
    /// Built once when the class first loads, from the installed system font families, and matched
    /// without regard to case.
    /// </summary>
    static readonly HashSet<string> installed = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A family that is not installed falls back to Arial, so a project from another machine still
    /// gets a font name to render with.
    /// </summary>
    public static string ResolveFont(string family) => installed.Contains(family) ? family : "Arial";
    public static List<SheetSlot> Slots(FormDocument d)
    {
        // One numbering value per card. Each run of Repeat consecutive cards shares one source
        // sheet and one record.
        var values = d.Numbering.Values();
        // checked makes an overflowing count throw instead of wrapping past the 10,000 limit.
        int sourceSheets = values.Count / d.Numbering.Repeat, totalUniqueForms = checked(values.Count * d.PageCount);
        if (totalUniqueForms > 10000) throw new InvalidDataException("This job exceeds 10,000 form pages. Reduce unique forms, copies or design pages.");
        // Cards are grouped by Repeat, so with 12 values and Repeat 3 the run needs 4 records.
        if (d.UseRecords && sourceSheets > d.Records.Count) throw new InvalidDataException($"This run needs {sourceSheets} data records but only {d.Records.Count} are supplied. Reduce Count or import more records.");
        int per = d.Numbering.Columns * d.Numbering.Rows;
        // Ceiling division: 6 forms at 4 per sheet need 2 sheets.
        int loadedSheets = (totalUniqueForms + per - 1) / per;
        var s = new List<SheetSlot>();
        for (int sh = 0; sh < loadedSheets; sh++) for (int p = 0; p < per; p++)
        {
            // Normal order fills each sheet before the next. CutStack runs the numbers down
            // through the stack, so cutting and stacking keeps them in sequence. With 6 forms on 2
            // sheets of 4, sheet 0 gets forms 0, 2 and 4, sheet 1 gets 1, 3 and 5, and index 6 or
            // 7 leaves the slot empty.
            int uf = d.Numbering.CutStack ? p * loadedSheets + sh : sh * per + p;
            if (uf >= totalUniqueForms) continue;
            // All design pages of one card are consecutive, so with 2 pages form 5 is card 2, page
            // 1.
            int card = uf / d.PageCount, page = uf % d.PageCount;
            // DownFirst fills each column from top to bottom. Otherwise rows fill from left to
            // right.
            int col = d.Numbering.DownFirst ? p / d.Numbering.Rows : p % d.Numbering.Columns;
            int row = d.Numbering.DownFirst ? p % d.Numbering.Rows : p / d.Numbering.Columns;
            s.Add(new(sh, col, row, uf, values[card], card % d.Numbering.Repeat, page, card / d.Numbering.Repeat));
        }
        return s;
    }
    /// <summary>
    /// A placeholder becomes an empty string when records are off, the record index is past the
    /// end, or the name is not a header. Headers may not contain braces, so every valid header can
    /// match this pattern.
    /// </summary>
    public static string ResolveFields(FormDocument d, string text, int record) => Regex.Replace(text, @"\{field:([^{}]+)\}", m => d.UseRecords && record < d.Records.Count && d.Records[record].TryGetValue(m.Groups[1].Value, out var v) ? v : "");
    public static Table ReadRecords(string path)
    {
        var t = Tabular.ReadCsv(path);
        int names = t.Headers.Length;
        // Header rules match Validate, so an imported table also passes project validation.
        if (names < 1 || names > 64 || t.Rows.Count < 1 || t.Rows.Count > 10000 || t.Headers.Any(string.IsNullOrWhiteSpace) || t.Headers.Any(h => h.Length > 100 || h.IndexOfAny(new[] { '{', '}', '\r', '\n' }) >= 0) || t.Headers.Distinct(StringComparer.Ordinal).Count() != names) throw new InvalidDataException("Use 1–64 unique, non-empty column names without braces/newlines, and 1–10,000 records.");
        if (t.Rows.Any(r => r.Length != t.Headers.Length || r.Any(c => c.Length > 4000))) throw new InvalidDataException("Every CSV row must match the header and values must stay below 4,000 characters.");
        return t;
    }
    public static void SetRecords(FormDocument d, Table t)
    {
        d.RecordHeaders = t.Headers.ToList();
        // Each row becomes a dictionary keyed by header with ordinal comparison, paired with its
        // values by column position.
        d.Records = t.Rows.Select(r => t.Headers.Select((h, i) => (Header: h, Value: r[i])).ToDictionary(x => x.Header, x => x.Value, StringComparer.Ordinal)).ToList();
        d.UseRecords = true;
        // Count is clamped so the run does not start out needing more records than were imported.
        d.Numbering.Count = Math.Min(d.Numbering.Count, t.Rows.Count);
    }
    /// <summary>
    /// A record without a value for a header is written as an empty cell.
    /// </summary>
    public static void ExportRecords(string path, FormDocument d) => Tabular.WriteCsv(path, new(d.RecordHeaders.ToArray(), d.Records.Select(r => d.RecordHeaders.Select(h => r.GetValueOrDefault(h, "")).ToArray()).ToList()));
    /// <summary>
    /// Sheet, row, column, copy, page and record are written 1-based. Record is blank when records
    /// are not in use.
    /// </summary>
    public static void PlanCsv(string path, FormDocument d) => Tabular.WriteCsv(path, new(new[] { "Sheet", "Row", "Column", "Number", "CopyIndex", "CopyName", "DesignPage", "Record" }, Slots(d).Select(s => new[] { (s.Sheet + 1).ToString(), (s.Row + 1).ToString(), (s.Column + 1).ToString(), s.Number, (s.CopyIndex + 1).ToString(), d.CopyName(s.CopyIndex), (s.PageIndex + 1).ToString(), d.UseRecords ? (s.RecordIndex + 1).ToString() : "" }).ToList()));

    public static void Validate(FormDocument d)
    {
        if (!new[] { d.SheetWidth, d.SheetHeight }.All(double.IsFinite) || d.SheetWidth < 50 || d.SheetWidth > 500 || d.SheetHeight < 50 || d.SheetHeight > 500) throw new InvalidDataException("Output sheet dimensions must be 50–500 mm.");
        // ExtraPages excludes the first design page, so 19 extra pages allow 20 in total.
        if (d.ExtraPages == null || d.ExtraPages.Count > 19 || d.ExtraPages.Any(p => p == null || p.Name == null || p.Name.Length > 200 || p.Elements == null) || d.EditorPage < 0 || d.EditorPage >= d.PageCount) throw new InvalidDataException("Use 1–20 valid design pages.");
        if (d.RecordHeaders == null || d.Records == null || d.RecordHeaders.Count > 64 || d.Records.Count > 10000 || d.RecordHeaders.Distinct(StringComparer.Ordinal).Count() != d.RecordHeaders.Count || d.RecordHeaders.Any(string.IsNullOrWhiteSpace) || d.RecordHeaders.Any(h => h.Length > 100 || h.IndexOfAny(new[] { '{', '}', '\r', '\n' }) >= 0) || d.Records.Any(r => r == null || r.Count != d.RecordHeaders.Count || d.RecordHeaders.Any(h => !r.ContainsKey(h)) || r.Values.Any(v => v == null || v.Length > 4000))) throw new InvalidDataException("Invalid variable-data records. Re-import the CSV with unique headers and values below 4,000 characters.");
        foreach (var e in d.AllElements)
        {
            if (e.FontFamily == null || e.FontFamily.Length > 100 || e.PdfData == null || e.PdfData.Length > 28 * 1024 * 1024 || e.PdfPage < 0) throw new InvalidDataException("Invalid font or PDF asset metadata.");
            if (e.Kind == "Pdf") { if (e.PdfData.Length == 0 || e.ImageData.Length == 0) throw new InvalidDataException("PDF backgrounds require embedded source and preview."); Images.Check(e.ImageData); }
            if (e.Kind is "Code128" or "QR" && (e.W < 5 || e.H < 5)) throw new InvalidDataException("Code frames must be at least 5 mm in each direction.");
        }
        if (!new[] { d.MarkLength, d.MarkOffset, d.MarkStroke, d.MultiUpMargin, d.Gutter }.All(double.IsFinite) || d.MarkLength is < .5 or > 10 || d.MarkOffset is < 0 or > 10 || d.MarkStroke is < .05 or > 1 || d.MultiUpMargin is < 0 or > 50 || d.Gutter is < 0 or > 50) throw new InvalidDataException("Invalid crop-mark or sheet-spacing settings. Use 0.5–10 mm mark length, 0–10 mm offset and 0.05–1 mm line weight.");
        Layout.Placement(d, 0, 0);
        // Lengths are summed as long so that large assets cannot overflow an int.
        if (d.AllElements.Sum(e => (long)e.ImageData.Length + e.PdfData.Length) > 48L * 1024 * 1024 || d.Records.Sum(r => r.Sum(p => (long)p.Key.Length + p.Value.Length)) > 8L * 1024 * 1024) throw new InvalidDataException("Embedded assets or business records exceed the bounded project size. Compress assets, import fewer PDF pages or split records.");
        if (d.AllElements.Any(e => e.Kind == "Pdf" && e.Opacity != 1)) throw new InvalidDataException("PDF backgrounds currently require opacity 1 so vector PDF output matches the preview.");
        // The result is discarded. The call only enforces the job-size and record-count checks in
        // Slots.
        Slots(d);
    }

    public static List<Element> Align(IEnumerable<Element> source, string operation)
    {
        var o = source.ToList();
        if (o.Count < 2) throw new InvalidDataException("Select at least two objects to align.");
        if (o.Any(e => e.Locked)) throw new InvalidDataException("Unlock the selected objects first.");
        // Bounds are taken once from the original positions, so each element lines up with the
        // selection as it stood. For example, with Left 10 and Width 100, Centre puts an element
        // 20 wide at X 50.
        var b = SelectionGeometry.Bounds(o);
        return o.Select(e =>
        {
            var n = SelectionGeometry.Copy(e);
            switch (operation)
            {
                case "Left": n.X = b.Left; break;
                case "Right": n.X = b.Right - e.W; break;
                case "Centre": n.X = b.Left + (b.Width - e.W) / 2; break;
                case "Top": n.Y = b.Top; break;
                case "Bottom": n.Y = b.Bottom - e.H; break;
                case "Middle": n.Y = b.Top + (b.Height - e.H) / 2; break;
                default: throw new InvalidDataException("Unknown alignment.");
            }
            return n;
        }).ToList();
    }

    public static List<Element> Distribute(IEnumerable<Element> source, bool horizontal)
    {
        // Sorting by position makes the first and last elements the ends of the span.
        var o = source.OrderBy(e => horizontal ? e.X : e.Y).ToList();
        if (o.Count < 3) throw new InvalidDataException("Select at least three objects to distribute.");
        if (o.Any(e => e.Locked)) throw new InvalidDataException("Unlock selected objects first.");
        var end = horizontal ? o[^1].X + o[^1].W - o[0].X : o[^1].Y + o[^1].H - o[0].Y;
        // The gap is the free space divided among n−1 intervals. Elements at X 0, 30 and 90, each
        // 10 wide, span 100 with 30 occupied, so the gap is 35 and the new X values are 0, 45 and
        // 90.
        var gap = (end - o.Sum(e => horizontal ? e.W : e.H)) / (o.Count - 1);
        if (gap < 0) throw new InvalidDataException("The objects overlap too much for equal gaps. Move the end objects farther apart first.");
        var p = horizontal ? o[0].X : o[0].Y;
        // p walks forward by each element's size plus the gap, so the first element keeps its
        // position.
        return o.Select(e => { var n = SelectionGeometry.Copy(e); if (horizontal) n.X = p; else n.Y = p; p += (horizontal ? e.W : e.H) + gap; return n; }).ToList();
    }
}
