/*
 * Builds three ready-made business form templates: a quotation, a delivery note and a job sheet.
 * The quotation adapts the invoice template, and the other two start from Base, which lays out a
 * shared header and footer. The {number}, {copy}, {code} and {form} placeholders in the text are
 * left unresolved here. Element positions and sizes are plain numbers in the element frame units,
 * on a 180-wide content area starting at 15.
 */
namespace VectorForms;
using static VectorForms.Templates;

public static class BusinessTemplates
{
    public static FormDocument Quotation()
    {
        var f = Templates.Invoice();
        f.Name = "Quotation"; f.Code = "QUO-001";
        // Relies on the invoice's second element being its title.
        f.Elements[1].Text = "Quotation {number}";
        // Single throws unless exactly one invoice element starts with this label.
        f.Elements.Single(e => e.Text.StartsWith("Notes / terms:")).Text = "Valid until: __________  Accepted by: ____________________";
        // One number, printed once, under one copy name; the invoice's line items are dropped.
        f.Numbering.Count = 1; f.Numbering.Repeat = 1; f.CopyNames = ["Customer copy"]; f.Items.Clear(); return f;
    }
    public static FormDocument Delivery()
    {
        var f = Base("Delivery note", "DEL-001", ["Customer copy", "Dispatch copy"]);
        f.Elements.AddRange(new[] {
            Text("Order reference: __________________", 15, 52, 105, 7, 10),
            Text("Delivery date: __________", 130, 52, 65, 7, 10)});
        // The rules at X 35 and 155 below split the block into item, description and quantity
        // columns from Y 70 to 200; each heading starts 2 units right of its column edge (17, 37,
        // 157).
        f.Elements.AddRange(Templates.Grid(14, 2, 15, 70, 180, 130));
        f.Elements.AddRange(new[] {
            new Element { Kind = "Line", Text = "", X = 35, Y = 70, W = 0, H = 130 },
            new Element { Kind = "Line", Text = "", X = 155, Y = 70, W = 0, H = 130 },
            Text("Item", 17, 72, 16, 7, 9, true), Text("Description", 37, 72, 115, 7, 9, true),
            Text("Quantity", 157, 72, 36, 7, 9, true),
            Text("Received by: ______________________________", 15, 215, 180, 7, 10),
            Text("Signature: __________________ Date: __________", 15, 230, 180, 7, 10),
            Text("Condition / shortages: _______________________", 15, 245, 180, 7, 10)});
        return f;
    }
    public static FormDocument JobSheet()
    {
        var f = Base("Job sheet", "JOB-001", ["Customer copy", "Workshop copy"]);
        f.Elements.AddRange(new[] {
            Text("Equipment / vehicle: ________________________", 15, 52, 180, 7, 10),
            Text("Work requested", 15, 68, 180, 8, 12, true)});
        foreach (double y in new[] { 82.0, 96, 110, 124, 138 }) f.Elements.Add(new Element { Kind = "Line", Text = "", X = 15, Y = y, W = 180, H = 0 });
        f.Elements.AddRange(new[] {
            Text("Parts / materials", 15, 151, 180, 8, 12, true),
            Text("________________________________________________", 15, 168, 180, 7, 10),
            Text("________________________________________________", 15, 182, 180, 7, 10),
            Text("Authorised by: _____________________________", 15, 204, 180, 7, 10),
            Text("Work completed by: _________________________", 15, 219, 180, 7, 10),
            Text("Completion date: __________  Time: __________", 15, 234, 180, 7, 10),
            Text("Customer signature: ________________________", 15, 249, 180, 7, 10)});
        return f;
    }
    /// <summary>
    /// Repeat equals the number of copy names, 2 for both callers here, with Count 1. The header
    /// holds the business name and the titled number, the footer the copy name, code and form name,
    /// and the number at the bottom right.
    /// </summary>
    private static FormDocument Base(string name, string code, List<string> copies)
    {
        var f = new FormDocument { Name = name, Code = code, Numbering = new() { Count = 1, Repeat = copies.Count }, CopyNames = copies };
        f.Elements = [Text("YOUR BUSINESS", 15, 12, 120, 10, 19, true),
            Text(name + " {number}", 125, 15, 70, 10, 12, true),
            Text("Address · Telephone · Email", 15, 27, 180, 7, 10),
            Text("Customer / site: ____________________________", 15, 40, 180, 7, 10),
            Text("{copy}", 15, 267, 180, 8, 10, true),
            Text("{code} · {form}", 15, 280, 130, 7, 8),
            Text("No. {number}", 150, 280, 45, 7, 9)];
        return f;
    }
}
