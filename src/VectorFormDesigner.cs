/*
 * Models a printable form project and handles checking it, storing it, keeping edit history and
 * building starter templates. FormDocument holds the pages, line items and print settings, and its
 * Validate method is the single gate that every load, save and edit passes through. Store turns
 * documents into JSON and back, raising older versions to 3 on load, and moves items to and from
 * CSV. History keeps validated deep copies on undo and redo stacks. Templates build sample
 * documents from helper-made text and line elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DesktopInterchange;
using static DesktopInterchange.Tabular;

namespace VectorForms;

public sealed class FormDocument
{
    /// <summary>
    /// Format and Version must be exactly these values for Validate to pass, so Parse raises older
    /// versions to 3 before validating.
    /// </summary>
    public string Format { get; set; } = "VectorFormDesigner";
    public int Version { get; set; } = 3;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public long Revision { get; set; }
    public string Name { get; set; } = "Vector form";
    public string Code { get; set; } = "FORM-001";
    public double Width { get; set; } = 210;
    public double Height { get; set; } = 297;
    public bool Filled { get; set; }
    public decimal TaxPercent { get; set; } = 15;
    public List<string> CopyNames { get; set; } = ["Customer copy", "Delivery copy", "Sales copy", "Accounts copy", "Office copy", "Warehouse copy", "Signed copy", "Archive copy"];
    /// <summary>
    /// An index outside the list falls back to a generated name: with the eight default names,
    /// index 8 gives "Copy 9".
    /// </summary>
    public string CopyName(int index) => index < 0 || index >= CopyNames.Count ? $"Copy {index + 1}" : CopyNames[index];
    /// <summary>
    /// Page 0 is saved under the JSON name "Elements", which is the property Parse requires in the
    /// raw file.
    /// </summary>
    [JsonPropertyName("Elements")] public List<Element> PrimaryElements { get; set; } = [];
    /// <summary>
    /// EditorPage is not saved, so Store.Clone copies it by hand to keep the editor on the same
    /// page across undo and redo.
    /// </summary>
    [JsonIgnore] public int EditorPage { get; set; }
    public List<DesignPage> ExtraPages { get; set; } = [];
    [JsonIgnore] public int PageCount => 1 + ExtraPages.Count;
    /// <summary>
    /// Lists page 0 first, then each extra page in order.
    /// </summary>
    [JsonIgnore] public IEnumerable<Element> AllElements => PrimaryElements.Concat(ExtraPages.SelectMany(p => p.Elements));
    [JsonIgnore]
    public List<Element> Elements
    {
        get => GetElements(EditorPage);
        // Assigning replaces the list of whichever page EditorPage selects.
        set { if (EditorPage == 0) PrimaryElements = value; else ExtraPages[EditorPage - 1].Elements = value; }
    }
    /// <summary>
    /// Index 0 is the primary page and index n is ExtraPages[n - 1]; an index outside that range
    /// throws from the list indexer.
    /// </summary>
    public List<Element> GetElements(int index) => index == 0 ? PrimaryElements : ExtraPages[index - 1].Elements;
    public bool CropMarks { get; set; }
    public bool RegistrationMarks { get; set; }
    public bool JobSlug { get; set; }
    public double MarkLength { get; set; } = 6;
    public double MarkOffset { get; set; } = 3;
    public double MarkStroke { get; set; } = .25;
    public double MultiUpMargin { get; set; } = 10;
    public double Gutter { get; set; } = 2;
    public double SheetWidth { get; set; } = 210;
    public double SheetHeight { get; set; } = 297;
    public bool UseRecords { get; set; }
    public List<string> RecordHeaders { get; set; } = [];
    public List<Dictionary<string, string>> Records { get; set; } = [];
    public List<Item> Items { get; set; } = [];
    public Sequence Numbering { get; set; } = new();
    public decimal Subtotal => Items.Sum(i => i.Amount);
    /// <summary>
    /// Rounds to cents with halves going up. For example, a subtotal of 0.10 at 15% gives 0.015,
    /// which becomes 0.02.
    /// </summary>
    public decimal Tax => decimal.Round(Subtotal * TaxPercent / 100m, 2, MidpointRounding.AwayFromZero);
    public decimal Total => Subtotal + Tax;

    /// <summary>
    /// Checks run from cheapest to costliest and the first failure throws InvalidDataException with
    /// a message meant for the user.
    /// </summary>
    public void Validate()
    {
        if (Format != "VectorFormDesigner" || Version != 3 || Elements is null || Items is null || Numbering is null || CopyNames is null) throw new InvalidDataException("Not a supported Vector Form Designer v3 project. Open older files through File > Open to migrate them safely.");
        if (CopyNames.Count > 100 || CopyNames.Any(s => s is null || s.Length > 200 || s.Contains('\n') || s.Contains('\r'))) throw new InvalidDataException("Use at most 100 copy names, each a single line of up to 200 characters.");
        if (!double.IsFinite(Width) || !double.IsFinite(Height) || Width is < 50 or > 500 || Height is < 50 or > 500 || Name is null || Name.Length > 200 || Code is null || Code.Length > 100 || Id is null) throw new InvalidDataException("Choose a page 50–500 mm in each direction, a name up to 200 characters and code up to 100.");
        Production.Validate(this);
        // Counts and id uniqueness cover every page, not just the one being edited.
        if (AllElements.Count() > 4000 || Items.Count > 200 || AllElements.Any(e => e is null) || Items.Any(i => i is null) || AllElements.Select(e => e.Id).Distinct().Count() != AllElements.Count()) throw new InvalidDataException("Maximum 4,000 uniquely identified elements and 200 items per form.");
        foreach (var element in AllElements)
        {
            // Each check also rejects non-finite numbers. Lines may have zero width or height. The
            // .01 mm slack lets an edge sit on the page border despite rounding. A null colour is
            // matched as an empty string, so it fails.
            if (element.Id is null || element.Text is null || element.ImageData is null || element.Kind is not ("Text" or "Line" or "Box" or "Pdf" or "Image" or "QR" or "Code128") || new[] { element.X, element.Y, element.W, element.H, element.FontSize, element.Stroke, element.Opacity }.Any(v => !double.IsFinite(v)) ||
                element.X < 0 || element.Y < 0 || element.W < 0 || element.H < 0 || element.X + element.W > Width + .01 || element.Y + element.H > Height + .01 || element.FontSize is < 4 or > 100 ||
                element.Stroke is < .05 or > 5 || element.Opacity is < 0 or > 1 || element.Text.Length > 4000 || element.ImageData.Length > 14_000_000 ||
                !Regex.IsMatch(element.Colour ?? "", "^#[0-9A-Fa-f]{6}$")) throw new InvalidDataException("An element is invalid or outside the page. Use Properties to move/resize it within the page.");
            if (element.Kind == "Image") Images.Check(element.ImageData);
        }
        // Only the item fields are checked here; Amount is not checked.
        if (TaxPercent is < 0 or > 100 || Items.Any(i => i.Number is null || i.Description is null || i.Number.Length > 100 || i.Description.Length > 1000 || i.Quantity is < 0 or > 1_000_000 || i.Rate is < 0 or > 1_000_000)) throw new InvalidDataException("Use non-negative quantities/rates up to 1,000,000 and tax from 0–100%.");
        // Runs last, once everything else has passed.
        Numbering.Values();
    }
    /// <summary>
    /// Only these seven tokens are replaced here. When Filled is false, the money fields print as a
    /// blank line to write on, and the amounts always use a full stop and two decimals.
    /// </summary>
    public string Resolve(string text, string number, int page) => text.Replace("{number}", number).Replace("{form}", Name).Replace("{code}", Code).Replace("{page}", page.ToString())
        .Replace("{subtotal}", Filled ? Subtotal.ToString("F2", CultureInfo.InvariantCulture) : "________")
        .Replace("{tax}", Filled ? Tax.ToString("F2", CultureInfo.InvariantCulture) : "________")
        .Replace("{total}", Filled ? Total.ToString("F2", CultureInfo.InvariantCulture) : "________");
}
public static class FormStore
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Makes a deep copy by a JSON round trip. Properties marked JsonIgnore are lost, apart from
    /// EditorPage, which is copied back for documents.
    /// </summary>
    public static T Clone<T>(T v) { var c = System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(v, Json), Json)!; if (v is FormDocument a && c is FormDocument b) b.EditorPage = a.EditorPage; return c; }
    /// <summary>
    /// Validation runs before anything is written, so an invalid document never reaches the file.
    /// </summary>
    public static void Save(string path, FormDocument d) { d.Validate(); AtomicWrite(path, s => s.Write(Serialise(d))); }
    /// <summary>
    /// The 64 MB cap matches the one Read applies when loading.
    /// </summary>
    public static byte[] Serialise(FormDocument d) { var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(d, Json); if (bytes.Length > 64 * 1024 * 1024) throw new InvalidDataException("Project exceeds 64 MB. Reduce embedded PDFs/images or records."); return bytes; }
    public static FormDocument Parse(System.Text.Json.JsonElement data)
    {
        // The raw JSON is checked before it is turned into objects, so files of the wrong kind
        // fail with a clear message.
        if (data.ValueKind != System.Text.Json.JsonValueKind.Object || !data.TryGetProperty("Format", out var format) || format.ValueKind != System.Text.Json.JsonValueKind.String || format.GetString() != "VectorFormDesigner" ||
            !data.TryGetProperty("Version", out var version) || version.ValueKind != System.Text.Json.JsonValueKind.Number || !version.TryGetInt32(out int v) || v is not (1 or 2 or 3) || !data.TryGetProperty("Elements", out var primaryElements) || primaryElements.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new InvalidDataException("Not a supported Vector Form Designer project. Supply Format, a supported numeric Version, and the Elements array. No existing form was changed.");
        var d = System.Text.Json.JsonSerializer.Deserialize<FormDocument>(data, Json) ?? throw new InvalidDataException("Empty project.");
        // Only the version number changes here; after that the document must pass the full v3
        // validation.
        if (d.Version is 1 or 2) d.Version = 3;
        d.Validate(); return d;
    }
    /// <summary>
    /// File size is checked before reading so oversized files are never loaded into memory. The
    /// JsonDocument is disposed once Parse has built an independent object.
    /// </summary>
    public static FormDocument Read(string path) { var file = new FileInfo(path); if (file.Length > 64 * 1024 * 1024) throw new InvalidDataException("Project exceeds 64 MB. Reduce embedded image sizes."); using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)); return Parse(doc.RootElement); }
    /// <summary>
    /// Numbers use the invariant culture and the same column order that ReadItems requires, so
    /// exported files read back in.
    /// </summary>
    public static void WriteItems(string path, FormDocument d) => WriteCsv(path, new Table(["Number", "Description", "Quantity", "Rate"], d.Items.Select(i => new[] { i.Number, i.Description, i.Quantity.ToString(CultureInfo.InvariantCulture), i.Rate.ToString(CultureInfo.InvariantCulture) }).ToList()));
    /// <summary>
    /// AllowDecimalPoint rejects signs, thousands separators, exponents and surrounding spaces, so
    /// "-2" or "1,000" fails. Reported row numbers count the header as row 1, so the first data row
    /// (n = 0) is row 2.
    /// </summary>
    public static List<Item> ReadItems(string path) { var t = ReadCsv(path); if (!t.Headers.SequenceEqual(["Number", "Description", "Quantity", "Rate"]) || t.Rows.Count > 200) throw new InvalidDataException("CSV requires Number,Description,Quantity,Rate headers and at most 200 rows."); return t.Rows.Select((r, n) => r.Length != 4 || !decimal.TryParse(r[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var q) || !decimal.TryParse(r[3], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rate) ? throw new InvalidDataException($"CSV row {n + 2}: quantity and rate must be plain non-negative decimal numbers.") : new Item { Number = r[0], Description = r[1], Quantity = q, Rate = rate }).ToList(); }
}
public sealed class History
{
    /// <summary>
    /// Editing starts from the invoice template.
    /// </summary>
    public FormDocument Document { get; private set; } = Templates.Invoice();
    private readonly Stack<FormDocument> undo = new(); private readonly Stack<FormDocument> redo = new();
    public long Revision { get; private set; }
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    /// <summary>
    /// Validating first means a rejected document leaves the history and current document
    /// untouched. With reset, both stacks are cleared, so the new document cannot be undone.
    /// Otherwise the old state goes on the undo stack and redo is discarded. Storing a clone keeps
    /// later changes to d out of the history.
    /// </summary>
    public void Replace(FormDocument d, bool reset = false) { d.Validate(); if (reset) { undo.Clear(); redo.Clear(); } else { undo.Push(Store.Clone(Document)); redo.Clear(); } Document = Store.Clone(d); Document.Revision = ++Revision; }
    /// <summary>
    /// The edit works on a copy, so if the action or validation throws, Document stays as it was.
    /// </summary>
    public void Edit(Action<FormDocument> edit) { var d = Store.Clone(Document); edit(d); Replace(d); }
    /// <summary>
    /// Revision rises on every change, including undo and redo, so each displayed state gets a new
    /// number. Undo does nothing when there is no history.
    /// </summary>
    public void Undo() { if (undo.Count == 0) return; redo.Push(Store.Clone(Document)); Document = undo.Pop(); Document.Revision = ++Revision; }
    public void Redo() { if (redo.Count == 0) return; undo.Push(Store.Clone(Document)); Document = redo.Pop(); Document.Revision = ++Revision; }
}
public static class Templates
{
    /// <summary>
    /// A 100 × 65 mm slip. This template is not validated on creation.
    /// </summary>
    public static FormDocument CopySetExample() => new FormDocument
    {
        Name = "Order book", Code = "ORD-SET", Width = 100, Height = 65,
        Numbering = new Sequence { Start = "1", Digits = 1, Count = 3, Repeat = 8, Columns = 2, Rows = 4 },
        Elements = [Text("Order {number}", 5, 5, 90, 10, 15, true), Text("{copy}", 5, 17, 90, 8, 11, true),
            Text("Customer signature: __________________", 5, 30, 90, 8), Text("Deposit: ___________  Date: __________", 5, 42, 90, 8),
            Text("{code} · {copyIndex} / 8", 5, 55, 90, 7, 9)]
    };
    /// <summary>
    /// Elements built here keep the other Element defaults, such as Kind; only the text, box, size
    /// and weight are set.
    /// </summary>
    public static Element Text(string text, double x, double y, double w, double h = 7, double size = 10, bool bold = false) => new() { Text = text, X = x, Y = y, W = w, H = h, FontSize = size, Bold = bold };
    /// <summary>
    /// The counts include both boundary lines, so spacing is span ÷ (count − 1). For example, 4
    /// vertical lines over 180 mm starting at x = 15 fall at 15, 75, 135 and 195. Lines get empty
    /// Text because Validate rejects null Text.
    /// </summary>
    public static List<Element> Grid(int horizontal, int vertical, double x, double y, double w, double h)
    {
        if (horizontal is < 2 or > 200 || vertical is < 2 or > 40) throw new InvalidDataException("Specify 2–200 horizontal lines and 2–40 vertical lines (including boundaries).");
        var r = new List<Element>();
        for (int n = 0; n < horizontal; n++) r.Add(new Element { Kind = "Line", X = x, Y = y + n * h / (horizontal - 1), W = w, H = 0, Text = "" });
        for (int n = 0; n < vertical; n++) r.Add(new Element { Kind = "Line", X = x + n * w / (vertical - 1), Y = y, W = 0, H = h, Text = "" });
        return r;
    }
    public static FormDocument Invoice()
    {
        var d = new FormDocument { Name = "Invoice", Code = "INV-001", Elements = [Text("YOUR BUSINESS", 15, 12, 125, 10, 19, true), Text("Invoice  {number}", 135, 15, 60, 10, 13, true),
            Text("Address · Telephone · Email", 15, 25, 170, 7, 10), Text("Customer: _________________________________", 15, 42, 125, 7, 10), Text("Date: ______________", 140, 42, 55, 7, 10),
            Text("No.", 17, 63, 14, 7, 9, true), Text("Description", 34, 63, 94, 7, 9, true), Text("Qty", 132, 63, 14, 7, 9, true), Text("Rate", 151, 63, 18, 7, 9, true), Text("Amount", 173, 63, 23, 7, 9, true)]
        };
        double[] vertical = [15, 31, 129, 148, 170, 195];
        // Column rules at these x positions divide the table into number, description, quantity,
        // rate and amount columns from y = 60 to 200.
        for (int i = 0; i < vertical.Length; i++) d.Elements.Add(new Element { Kind = "Line", Text = "", X = vertical[i], Y = 60, W = 0, H = 140 });
        // Sixteen rules about 9.33 mm apart (140 ÷ 15) make one header row and fourteen item rows.
        for (int i = 0; i <= 15; i++) d.Elements.Add(new Element { Kind = "Line", Text = "", X = 15, Y = 60 + i * 140.0 / 15, W = 180, H = 0 });
        for (int i = 0; i < 14; i++)
        {
            // Row i's text starts about 1.7 mm below its rule. The last item (i = 13) sits at
            // about 192.3, inside the table bottom at 200.
            double y = 71 + i * 140.0 / 15;
            // Doubled braces in the interpolated strings produce literal tokens such as
            // "{item:0:number}".
            foreach (var (value, x, width) in new[] { ($"{{item:{i}:number}}", 17.0, 12.0), ($"{{item:{i}:description}}", 33.0, 94.0), ($"{{item:{i}:quantity}}", 131.0, 15.0), ($"{{item:{i}:rate}}", 150.0, 18.0), ($"{{item:{i}:amount}}", 172.0, 21.0) }) d.Elements.Add(Text(value, x, y, width, 7, 9, false));
        }
        // Totals use built-in fields: change TaxPercent without re-entering an amount.
        // Places are aligned with the table's right boundary at X=195.
        d.Elements.AddRange([
            Text("Subtotal  {subtotal}", 133, 211, 62, 7, 10, false),
            Text("Tax         {tax}", 133, 222, 62, 7, 10, false),
            Text("TOTAL     {total}", 133, 233, 62, 9, 12, true),
            Text("Notes / terms: ___________________________________________", 15, 256, 180, 7, 10, false),
            Text("{code} · {form}", 15, 278, 125, 7, 8, false),
            Text("No. {number}", 150, 278, 45, 7, 9, false)]);
        d.Items = [new Item { Number = "001", Description = "Timber supply", Quantity = 12, Rate = 8.50m },
            new Item { Number = "002", Description = "Delivery", Quantity = 1, Rate = 25m },
            new Item { Number = "003", Description = "Fixings", Quantity = 4, Rate = 3.25m }];
        d.Elements.Add(Text("{copy}", 15, 270, 180, 8, 10, true));
        // Validating the finished template proves it passes the same rules as a loaded project.
        d.Validate(); return d;
    }
    /// <summary>
    /// Elements[1] is the "Invoice {number}" heading, so this depends on the order of elements in
    /// Invoice.
    /// </summary>
    public static FormDocument Order() { var d = Invoice(); d.Id = Guid.NewGuid().ToString("N"); d.Name = "Order form"; d.Code = "ORD-001"; d.Numbering.Start = "10001"; d.Numbering.Repeat = 4; d.Numbering.Count = 5; d.Elements[1].Text = "Order  {number}"; return d; }
    public static FormDocument GridExample()
    {
        var d = new FormDocument { Name = "Stock count", Code = "STK-060", Elements = [Text("{form}", 15, 10, 150, 12, 19, true), Text("No. {number}", 150, 12, 45, 7, 10),
            Text("Number", 17, 30, 50, 6, 9, true), Text("Description", 78, 30, 55, 6, 9, true), Text("Count", 138, 30, 55, 6, 9, true)] };
        // The grid spans x 15–195 and y 38–263, below the column headings at y = 30.
        d.Elements.AddRange(Grid(60, 4, 15, 38, 180, 225));
        d.Elements.Add(Text("{code} · {form} · {number}", 15, 280, 180, 7, 8));
        d.Elements.Add(Text("{copy}", 15, 270, 180, 8, 10, true));
        return d;
    }
    public static FormDocument FromSpecification(string specification)
    {
        // The length is capped before any regex work runs.
        if (specification.Length > 2_000) throw new InvalidDataException("Keep specifications under 2,000 characters.");
        var horizontal = Regex.Match(specification, @"(\d+)\s+horizontal", RegexOptions.IgnoreCase); var vertical = Regex.Match(specification, @"(\d+)\s+vertical", RegexOptions.IgnoreCase);
        if (!horizontal.Success || !vertical.Success) throw new InvalidDataException("For this first copy use: 60 horizontal lines and 4 vertical lines. Other content is added with the controls or MCP; this parser does not interpret arbitrary prose.");
        // Only the first match of each pattern is used. The sample's grid lines are removed and
        // rebuilt with the requested counts, and Grid throws for counts outside its ranges.
        var d = GridExample(); d.Name = "Custom form"; d.Code = "FRM-001"; d.Elements.RemoveAll(e => e.Kind == "Line"); d.Elements.AddRange(Grid(int.Parse(horizontal.Groups[1].Value), int.Parse(vertical.Groups[1].Value), 15, 38, 180, 225)); d.Validate(); return d;
    }
}
