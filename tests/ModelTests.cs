/*
 * The form model: the template builders that --write-examples and the template picker offer, the
 * project file store with its migration, the edit history, and numbering.
 */
using System.Text.Json.Nodes;

public class ModelTests
{
    static string Json(FormDocument d) => JsonSerializer.Serialize(d, FormStore.Json);

    [Fact]
    public void EveryTemplateValidatesSavesAndReadsBack()
    {
        using var profile = new TempProfile();
        var builders = new Func<FormDocument>[] { Templates.Invoice, Templates.Order, Templates.GridExample, Templates.CopySetExample, BusinessTemplates.Quotation, BusinessTemplates.Delivery, BusinessTemplates.JobSheet, () => Templates.FromSpecification("60 horizontal lines and 4 vertical lines") };
        foreach (var build in builders)
        {
            var d = build(); d.Validate();
            var file = profile.PathOf(d.Code + ".vform");
            FormStore.Save(file, d);
            Assert.Equal(Json(d), Json(FormStore.Read(file)));
        }
        var custom = Templates.FromSpecification("12 horizontal and 3 vertical lines");
        Assert.Equal(15, custom.Elements.Count(e => e.Kind == "Line"));
        Assert.StartsWith("For this first copy use", Assert.Throws<InvalidDataException>(() => Templates.FromSpecification("a tidy invoice")).Message);
    }

    [Fact]
    public void OlderProjectsAreRaisedWithoutRewritingTheFile()
    {
        using var profile = new TempProfile();
        foreach (var version in new[] { 1, 2 })
        {
            var node = JsonSerializer.SerializeToNode(Templates.Invoice(), FormStore.Json)!;
            node["Version"] = version; node.AsObject().Remove("CopyNames");
            var file = profile.PathOf($"v{version}.vform"); File.WriteAllText(file, node.ToJsonString());
            var d = FormStore.Read(file);
            Assert.Equal(3, d.Version);
            Assert.Equal(new[] { "Customer copy", "Delivery copy", "Sales copy", "Accounts copy", "Office copy", "Warehouse copy", "Signed copy", "Archive copy" }, d.CopyNames);
            Assert.Equal(node.ToJsonString(), File.ReadAllText(file));
        }
    }

    [Fact]
    public void FilesThatAreNotProjectsAndInvalidDocumentsAreRefused()
    {
        using var profile = new TempProfile();
        foreach (var text in new[] { "[]", "{\"Format\":\"Other\",\"Version\":3,\"Elements\":[]}", "{\"Format\":\"VectorFormDesigner\",\"Version\":4,\"Elements\":[]}", "{\"Format\":\"VectorFormDesigner\",\"Version\":3}" })
        {
            File.WriteAllText(profile.PathOf("bad.vform"), text);
            Assert.StartsWith("Not a supported Vector Form Designer project", Assert.Throws<InvalidDataException>(() => FormStore.Read(profile.PathOf("bad.vform"))).Message);
        }
        var file = profile.PathOf("kept.vform"); File.WriteAllText(file, "earlier work");
        var invalid = Templates.Invoice(); invalid.Elements[0].X = 205;
        Assert.Throws<InvalidDataException>(() => FormStore.Save(file, invalid));
        Assert.Equal("earlier work", File.ReadAllText(file));
    }

    [Fact]
    public void HistoryMovesTheRevisionAndRefusesInvalidEditsWhole()
    {
        var h = new History();
        h.Edit(d => d.Name = "Edited");
        Assert.Equal((1L, "Edited"), (h.Revision, h.Document.Name));
        h.Undo();
        Assert.Equal((2L, "Invoice"), (h.Revision, h.Document.Name));
        h.Redo();
        Assert.Equal((3L, "Edited"), (h.Revision, h.Document.Name));
        var before = Json(h.Document);
        Assert.Throws<InvalidDataException>(() => h.Edit(d => { d.Name = "Half done"; d.Numbering.Repeat = 101; }));
        Assert.Equal(3L, h.Revision);
        Assert.Equal(before, Json(h.Document));
        Assert.True(h.CanUndo);
    }

    [Fact]
    public void SequencesPadRepeatSkipStopAndRunDown()
    {
        Assert.Equal(new[] { "A008-Z", "A008-Z", "A010-Z", "A010-Z" }, new Sequence { Start = "8", Step = "2", Digits = 3, Prefix = "A", Suffix = "-Z", Repeat = 2, Count = 2 }.Values());
        Assert.Equal(new[] { "1", "3", "5", "6" }, new Sequence { Count = 4, Skip = "2, 4" }.Values());
        Assert.Equal(new[] { "1", "2", "3" }, new Sequence { Count = 10, End = "3" }.Values());
        Assert.Equal(new[] { "3", "2", "1", "0" }, new Sequence { Start = "3", Count = 10, Descending = true }.Values());
        Assert.Equal("016", new Sequence { Start = "1", Step = "5", Count = 3, Digits = 3, Prefix = "N-" }.NextStart());
        Assert.Equal("97", new Sequence { Start = "100", Count = 3, Descending = true }.NextStart());
    }

    [Fact]
    public void SequenceErrorsNameTheirCause()
    {
        foreach (var (sequence, message) in new (Sequence, string)[] {
            (new() { Start = "-1" }, "Start and increment must be positive whole numbers"),
            (new() { Step = "0" }, "Start and increment must be positive whole numbers"),
            (new() { Count = 5000, Repeat = 3 }, "at most 10,000 form impressions per run"),
            (new() { Prefix = new string('P', 41) }, "Number prefix/suffix: maximum 40 characters each."),
            (new() { Skip = "4;x" }, "Skipped numbers must be non-negative whole numbers"),
            (new() { Start = "5", End = "4" }, "End number must be in the selected sequence direction"),
            (new() { Start = "5", End = "5", Skip = "5" }, "This range produces no numbers."),
            (new() { Start = "0", Count = 1, Descending = true }, "There is no valid next start in this direction.") })
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => sequence.NextStart()).Message);
    }
}
