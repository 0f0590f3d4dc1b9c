/*
 * Stand-in for the maker's shared interchange library, which no registry serves. Table is a CSV
 * sheet: its header row and its data rows. ReadCsv hands the parsing to .NET's TextFieldParser
 * (quoted fields with commas, quotes and line breaks; UTF-8), WriteCsv quotes what needs it so
 * ReadCsv reads it back, and AtomicWrite writes a temporary file beside the target and then moves
 * it over the target, so a failed or cancelled write leaves the old file as it was.
 */
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace DesktopInterchange;

public sealed record Table(string[] Headers, List<string[]> Rows);

public static class Tabular
{
    public static Table ReadCsv(string path)
    {
        using var parser = new TextFieldParser(path, Encoding.UTF8) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        parser.SetDelimiters(",");
        var headers = parser.ReadFields() ?? [];
        var rows = new List<string[]>();
        while (!parser.EndOfData) rows.Add(parser.ReadFields() ?? []);
        return new Table(headers, rows);
    }

    public static void WriteCsv(string path, Table table) => AtomicWrite(path, stream =>
    {
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
        foreach (var row in table.Rows.Prepend(table.Headers)) writer.Write(string.Join(",", row.Select(Quote)) + "\r\n");
    });

    /// <summary>
    /// Quotes a field holding a comma, quote or line break, or with spaces at either end, and
    /// doubles its quotes.
    /// </summary>
    static string Quote(string field) => field.IndexOfAny([',', '"', '\r', '\n']) >= 0 || field.Trim() != field ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;

    public static void AtomicWrite(string path, Action<Stream> write, CancellationToken cancellation = default)
    {
        var full = Path.GetFullPath(path);
        var temporary = Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) write(stream);
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporary, full, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
