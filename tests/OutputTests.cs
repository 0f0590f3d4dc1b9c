/*
 * What output rests on: the unregistered allowance and licence tiers (with the licence stand-in,
 * which never grants a licence), slot planning, records and item CSV, placement, token resolution
 * and barcode checks.
 */
using DesktopInterchange;

/// <summary>
/// Pins the exact results and refusal texts of licensing, numbering, slot planning, CSV exchange,
/// placement, token filling and code marks. Each fact builds a FormDocument or Sequence in memory,
/// makes one call and compares the outcome. Refusals are compared by message prefix or full text.
/// Facts that read or write CSV files first open a TempProfile and write only under its folder,
/// which is deleted when the using block ends.
/// </summary>
public class OutputTests
{
    /// <summary>
    /// Assert.Throws matches the exact type, so a subclass of InvalidDataException would fail here.
    /// Returning the message lets callers check the user-facing wording.
    /// </summary>
    static string Refusal(Action action) => Assert.Throws<InvalidDataException>(action).Message;

    [Fact]
    public void UnregisteredOutputKeepsToPlainNumbersAndEightCopies()
    {
        // The rest of the fact relies on the unregistered path, so it stops early if a
        // registration is present.
        Assert.False(OutputPolicy.Registered);
        Assert.Equal(new LicenceAccess(Experience.ProPlus, "Unregistered · full tools with the confirmed numbering allowance", false), FeatureAccess.Current());
        var d = Templates.Order();
        d.Numbering.Digits = 3; d.Numbering.Prefix = "N"; d.Numbering.Count = 500; d.Numbering.Repeat = 20;
        OutputPolicy.Normalise(d);
        // Normalise resets the numbering rather than refusing it. Prefix and digits are cleared,
        // count 500 drops to the 100 cap and repeat 20 drops to the limit of 8.
        Assert.Equal(("1", 1, "", 100, 8), (d.Numbering.Start, d.Numbering.Digits, d.Numbering.Prefix, d.Numbering.Count, d.Numbering.Repeat));
        OutputPolicy.Check(d);
        // Each change moves exactly one setting off the plain allowance. Count 101 and Repeat 9
        // sit one past the caps confirmed above.
        foreach (var change in new Action<Sequence>[] { s => s.Start = "2", s => s.Start = "01", s => s.Digits = 2, s => s.Step = "2", s => s.Count = 101, s => s.Repeat = 9, s => s.Skip = "4", s => s.Prefix = "A", s => s.Suffix = "B", s => s.End = "99", s => s.Descending = true })
        {
            // Cloning makes each change start from the normalised document, so earlier changes
            // never pile up.
            var custom = FormStore.Clone(d); change(custom.Numbering);
            Assert.StartsWith("Unregistered output allows up to 100 distinct forms", Refusal(() => OutputPolicy.Validate(custom, false)));
            // The same customised numbering passes once the second argument is true.
            OutputPolicy.Validate(custom, true);
        }
    }

    [Fact]
    public void EditionsMapToTiersAndTheFirstUnmetFeatureIsReported()
    {
        Assert.Equal(Experience.ProPlus, FeatureAccess.FromEdition("PRO-PLUS").Maximum);
        Assert.Equal(new LicenceAccess(Experience.Business, "Business licence", true), FeatureAccess.FromEdition("Business"));
        // An unrecognised edition name is not rejected. It drops to the Easy tier and still
        // carries the true flag.
        Assert.Equal(new LicenceAccess(Experience.Easy, "Unknown signed edition · check Registration", true), FeatureAccess.FromEdition("Gold"));
        var business = FeatureAccess.FromEdition("business");
        // A feature name Can does not know is allowed even at Easy.
        Assert.True(FeatureAccess.Can("Records", business) && FeatureAccess.Can("Unknown", FeatureAccess.FromEdition("easy")));
        Assert.False(FeatureAccess.Can("Fonts", business));
        var d = new FormDocument { SheetWidth = 297, SheetHeight = 420, Filled = true };
        d.Numbering.End = "8";
        // The refusal names a single required feature and tier. The same document then passes with
        // Pro.
        Assert.StartsWith("This form uses Precision, requiring Pro.", Refusal(() => FeatureAccess.CheckOutput(d, business)));
        FeatureAccess.CheckOutput(d, FeatureAccess.FromEdition("Pro"));
        // Enlarging the sheet to 450 by 320 raises the requirement from Pro to Pro+.
        d.SheetWidth = 450; d.SheetHeight = 320;
        Assert.StartsWith("This form uses Production, requiring Pro+.", Refusal(() => FeatureAccess.CheckOutput(d, FeatureAccess.FromEdition("Pro"))));
        Assert.StartsWith("This form uses AdvancedNumbering, requiring Business.", Refusal(() => FeatureAccess.CheckOutput(new FormDocument { Numbering = { Skip = "3" } }, FeatureAccess.FromEdition("Easy"))));
    }

    [Fact]
    public void SlotsFollowStackingTraversalAndCopies()
    {
        // Four slots per sheet and six numbers give two sheets. Cut stacking alternates numbers
        // between sheets, so each sheet holds three numbers that continue in order down the stack.
        var stacked = Layout.Slots(new Sequence { Count = 6, Columns = 2, Rows = 2, CutStack = true });
        Assert.Equal(new[] { "1", "3", "5" }, stacked.Where(s => s.Sheet == 0).Select(s => s.Number));
        Assert.Equal(new[] { "2", "4", "6" }, stacked.Where(s => s.Sheet == 1).Select(s => s.Number));
        var down = Layout.Slots(new Sequence { Count = 4, Columns = 2, Rows = 2, DownFirst = true });
        // DownFirst fills rows 0 and 1 of column 0 before moving to column 1.
        Assert.Equal(new[] { (0, 0), (0, 1), (1, 0), (1, 1) }, down.Select(s => (s.Column, s.Row)));
        var sets = Layout.Slots(new Sequence { Count = 3, Repeat = 3, Columns = 2, Rows = 2 });
        // With Repeat 3, the copies of a number take consecutive slots: slots 3 to 5 are number 2.
        // Slot 4 is its second copy and opens sheet 1 because sheet 0 holds slots 0 to 3.
        Assert.Equal(new SheetSlot(1, 0, 0, 4, "2", 1, 0, 1), sets[4]);
        Assert.Equal(new SheetSlot(1, 1, 0, 5, "2", 2, 0, 1), sets[5]);
        var paged = new FormDocument { Numbering = { Count = 2 }, ExtraPages = [new DesignPage()] };
        // One extra page makes each number produce page 0 then page 1 before the next number
        // starts.
        Assert.Equal(new[] { ("1", 0), ("1", 1), ("2", 0), ("2", 1) }, Production.Slots(paged).Select(s => (s.Number, s.PageIndex)));
        var records = new FormDocument { Numbering = { Count = 2 } };
        Production.SetRecords(records, new Table(["Customer"], [["Ann"], ["Bob"]]));
        // SetRecords set Count to the two rows. Raising Count afterwards leaves too few records.
        records.Numbering.Count = 3;
        Assert.Equal("This run needs 3 data records but only 2 are supplied. Reduce Count or import more records.", Refusal(() => Production.Slots(records)));
    }

    [Fact]
    public void PlanCsvListsEverySlotOneBased()
    {
        using var profile = new TempProfile();
        // Two numbers repeated twice give four slots, with two per sheet on a 2 by 1 grid.
        var d = new FormDocument { Numbering = { Count = 2, Repeat = 2, Columns = 2, Rows = 1 } };
        Production.SetRecords(d, new Table(["Customer"], [["Ann"], ["Bob"]]));
        Production.PlanCsv(profile.PathOf("plan.csv"), d);
        var plan = Tabular.ReadCsv(profile.PathOf("plan.csv"));
        Assert.Equal(new[] { "Sheet", "Row", "Column", "Number", "CopyIndex", "CopyName", "DesignPage", "Record" }, plan.Headers);
        // The fourth slot is number 2, second copy, on sheet 2 column 2. Every position is written
        // one-based, including Record 2 for the second row.
        Assert.Equal(new[] { "2", "1", "2", "2", "2", "Delivery copy", "1", "2" }, plan.Rows[3]);
    }

    [Fact]
    public void RecordsImportSetAndRoundTrip()
    {
        using var profile = new TempProfile();
        // Duplicate headers, braced header names and a header-only file share one message prefix.
        // A short row gets the row-mismatch message instead.
        foreach (var (csv, message) in new[] { ("Customer,Customer\nA,B\n", "Use 1–64 unique"), ("Customer,{Id}\nA,B\n", "Use 1–64 unique"), ("Customer\n", "Use 1–64 unique"), ("Customer,Id\nA\n", "Every CSV row must match the header") })
        {
            File.WriteAllText(profile.PathOf("in.csv"), csv);
            Assert.StartsWith(message, Refusal(() => Production.ReadRecords(profile.PathOf("in.csv"))));
        }
        var d = new FormDocument();
        // The values mix commas, quotes, braces, a newline and leading zeros, so the round trip
        // covers CSV quoting and plain-text treatment.
        Production.SetRecords(d, new Table(["Customer", "OrderID"], [["Café {literal}, \"Ltd\"", "007"], ["Beta\nsecond line", "010"]]));
        // Setting records switches UseRecords on and sets Count to the row count.
        Assert.Equal((true, 2), (d.UseRecords, d.Numbering.Count));
        Production.ExportRecords(profile.PathOf("records.csv"), d);
        var back = Production.ReadRecords(profile.PathOf("records.csv"));
        Assert.Equal(new[] { "Customer", "OrderID" }, back.Headers);
        Assert.Equal(new[] { "Café {literal}, \"Ltd\"", "007" }, back.Rows[0]);
        Assert.Equal(new[] { "Beta\nsecond line", "010" }, back.Rows[1]);
        // An unknown field name resolves to an empty string and leaves the surrounding text
        // intact.
        Assert.Equal("007 · ", Production.ResolveFields(d, "{field:OrderID} · {field:Missing}", 0));
        // A record index past the last row yields empty text rather than an error.
        Assert.Equal("", Production.ResolveFields(d, "{field:OrderID}", 2));
        d.UseRecords = false;
        Assert.Equal("", Production.ResolveFields(d, "{field:OrderID}", 0));
    }

    [Fact]
    public void ItemsCsvRoundTripsAndNamesTheBadRow()
    {
        using var profile = new TempProfile();
        var d = Templates.Invoice();
        d.Items.Add(new Item { Number = "004", Description = "Screws, \"brass\"", Quantity = 2.5m, Rate = 0.1m });
        FormStore.WriteItems(profile.PathOf("items.csv"), d);
        // Serialising both lists to JSON compares every item property without needing equality on
        // Item.
        Assert.Equal(JsonSerializer.Serialize(d.Items), JsonSerializer.Serialize(FormStore.ReadItems(profile.PathOf("items.csv"))));
        File.WriteAllText(profile.PathOf("bad.csv"), "Number,Description,Quantity,Rate\n001,Nails,1,2\n002,Glue,-2,1\n");
        // Row numbers count the header as row 1, so the negative quantity on the third line is
        // reported as row 3.
        Assert.Equal("CSV row 3: quantity and rate must be plain non-negative decimal numbers.", Refusal(() => FormStore.ReadItems(profile.PathOf("bad.csv"))));
        File.WriteAllText(profile.PathOf("bad.csv"), "Number,Text,Quantity,Rate\n");
        Assert.StartsWith("CSV requires Number,Description,Quantity,Rate headers", Refusal(() => FormStore.ReadItems(profile.PathOf("bad.csv"))));
    }

    [Fact]
    public void PlacementShrinksCentresOrRefuses()
    {
        Assert.Equal((1.0, 0.0, 0.0), Layout.Placement(new FormDocument { Width = 100, Height = 65 }, 0, 0));
        Assert.Equal(0.7, Layout.Placement(new FormDocument { Width = 300, Height = 400 }, 0, 0).Scale, 6);
        var marked = new FormDocument { SheetWidth = 320, SheetHeight = 450, CropMarks = true };
        // A sheet with room around the form keeps scale 1 and shifts the form away from the sheet
        // corner.
        Assert.Equal((1.0, 55.0, 76.5), Layout.Placement(marked, 0, 0));
        marked.SheetWidth = 210; marked.SheetHeight = 297;
        // With marks on a sheet that leaves no outside space, Placement refuses instead of
        // shrinking.
        Assert.StartsWith("Finishing marks need space outside the finished form.", Refusal(() => Layout.Placement(marked, 0, 0)));
        var multi = new FormDocument { Width = 100, Height = 65, SheetWidth = 297, SheetHeight = 210, MultiUpMargin = 10, Gutter = 5, Numbering = { Columns = 2 } };
        var (scale, x, y) = Layout.Placement(multi, 1, 0);
        // Usable width is 297 − 2×10 = 277, and minus one 5 mm gutter that leaves 272. Each column
        // is therefore 136 wide, giving scale 1.36. Column 1 then starts at 10 + 136 + 5 = 151.
        // The single row is 65 × 1.36 = 88.4 high and is centred at (210 − 88.4) / 2 = 60.8.
        Assert.Equal((1.36, 151.0, 60.8), (Math.Round(scale, 6), Math.Round(x, 6), Math.Round(y, 6)));
        multi.Gutter = 100; multi.Numbering.Columns = 4;
        // Four columns with three 100 mm gutters need 300 of the 277 available, which leaves
        // negative slot width.
        Assert.StartsWith("Too many slots or too much gutter", Refusal(() => Layout.Placement(multi, 0, 0)));
    }

    [Fact]
    public void FormResolvesEveryToken()
    {
        var d = new FormDocument { Name = "Bill", Code = "B-1", Filled = true, TaxPercent = 10, CopyNames = ["White", "Pink"], Items = [new Item { Description = "Nails", Quantity = 3, Rate = 0.335m }],
            PrimaryElements = [Templates.Text("{number}|{copy}|{copyIndex}|{formPage}/{pageCount}|{item:0:description}|{item:0:amount}|{item:1:rate}|{field:Customer}|{subtotal}|{tax}|{total}|{code}|{form}", 5, 5, 100)],
            ExtraPages = [new DesignPage { Elements = [Templates.Text("{formPage}/{pageCount} {copy}", 5, 5, 100)] }] };
        Production.SetRecords(d, new Table(["Customer"], [["Ann"], ["Bob"]]));
        // The arguments after the number select copy 1 (Pink), page 0 and record 1 (Bob). The
        // amount 3 × 0.335 = 1.005 prints as 1.01, tax is 10% of 1.01, and the absent item 1
        // leaves its rate blank.
        Assert.Equal("A7|Pink|2|1/2|Nails|1.01||Bob|1.01|0.10|1.11|B-1|Bill", Layout.Form(d, "A7", 1, 1, 0, 1).Single().Text);
        Assert.Equal("2/2 White", Layout.Form(d, "A7", 1, 0, 1, 0).Single().Text);
        d.Filled = false;
        // With Filled off and record 5 beyond the two rows, the item and field tokens go blank and
        // the totals print as underscores. Number, copy, page, code and form still resolve.
        Assert.Equal("A7|Pink|2|1/2|||||________|________|________|B-1|Bill", Layout.Form(d, "A7", 1, 1, 0, 5).Single().Text);
    }

    [Fact]
    public void CodesRefuseEmptyNonAsciiAndDenseValues()
    {
        Assert.StartsWith("Code content is empty", Refusal(() => Codes.Matrix("QR", "")));
        // Code 128 takes printable ASCII only, so the accented letter is refused.
        Assert.StartsWith("Code 128 supports 1–200 printable ASCII characters", Refusal(() => Codes.Matrix("Code128", "Café")));
        Codes.Check(Mark("QR", "1", 30, 30));
        Codes.Check(Mark("Code128", "ORD-0001", 80, 20));
        // A value that fits the symbology can still be refused when the frame is too small for its
        // modules.
        Assert.StartsWith("QR content is too dense for this frame", Refusal(() => Codes.Check(Mark("QR", new string('Q', 200), 5, 5))));
        Assert.StartsWith("Code128 content is too dense for this frame", Refusal(() => Codes.Check(Mark("Code128", new string('7', 60), 20, 20))));
    }

    /// <summary>
    /// Only kind, content and frame size vary. Position, style and the remaining mark fields stay
    /// fixed for every code check.
    /// </summary>
    static Mark Mark(string kind, string text, double w, double h) => new(kind, "code", 0, 0, w, h, text, 10, false, "#000000", .25, 1, "");
}
