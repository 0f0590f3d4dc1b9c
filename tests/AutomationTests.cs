/*
 * The automation jobs as the program joins them: the live endpoint over a real named pipe (the
 * callback stands for the window), the --live-call and --live-tools command, the separate-workspace
 * session behind --mcp --workspace, output paths and the AI client setup.
 */
using System.IO.Pipes;
using System.Text;

public class AutomationTests
{
    static JsonElement Arguments(object value) => JsonSerializer.SerializeToElement(value, FormStore.Json);

    static LiveHost Echo() => new((name, args) => new { name, value = args.GetProperty("value").GetInt32() + 1 });

    [Fact]
    public async Task LiveCallsReachTheEditorOnlyWithTheTokenAndWhileEnabled()
    {
        using var profile = new TempProfile(automation: true);
        using var host = Echo();
        var session = JsonSerializer.Deserialize<LiveConnection>(File.ReadAllText(LiveHost.SessionPath))!;
        // A client that sends nothing is dropped when its 90 seconds run out, and the next one is served.
        using (var silent = new NamedPipeClientStream(".", session.Pipe, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await silent.ConnectAsync(5000);
            Assert.Equal(0, await silent.ReadAsync(new byte[1]));
        }
        // On Linux the dropped pipe's listener closes just after the client sees the end, so a call
        // made at once could reach it and be reset; the pause lets the host open its next pipe.
        await Task.Delay(1000);
        var result = await LiveClient.CallAsync(LiveHost.SessionPath, "inspect", Arguments(new { value = 41 }));
        Assert.Equal(("inspect", 42), (result.GetProperty("name").GetString(), result.GetProperty("value").GetInt32()));
        Assert.Equal((host.Instance, 64), (session.Instance, session.Token.Length));
        File.WriteAllText(profile.PathOf("wrong.json"), JsonSerializer.Serialize(session with { Token = new string('0', 64) }));
        Assert.Equal("Invalid live session. Reconnect through the app.", (await Assert.ThrowsAsync<InvalidOperationException>(() => LiveClient.CallAsync(profile.PathOf("wrong.json"), "inspect", Arguments(new { value = 1 })))).Message);
        File.Delete(Path.Combine(Program.Root, "mcp.enabled"));
        Assert.Equal("MCP access is disabled in the editor.", (await Assert.ThrowsAsync<InvalidOperationException>(() => LiveClient.CallAsync(LiveHost.SessionPath, "inspect", Arguments(new { value = 1 })))).Message);
    }

    [Fact]
    public void DisposeRemovesOnlyItsOwnSessionFile()
    {
        using var profile = new TempProfile(automation: true);
        var first = Echo();
        first.Dispose();
        Assert.False(File.Exists(LiveHost.SessionPath));
        var older = Echo();
        using var newer = Echo();
        older.Dispose();
        Assert.Contains(newer.Instance, File.ReadAllText(LiveHost.SessionPath));
        newer.Dispose();
        Assert.False(File.Exists(LiveHost.SessionPath));
    }

    [Fact]
    public async Task WireRefusesEmptyAndOversizedFrames()
    {
        foreach (var length in new[] { 0, LiveHost.Limit + 1 })
            await Assert.ThrowsAsync<InvalidDataException>(() => Wire.Read(new MemoryStream(BitConverter.GetBytes(length)), default));
        var framed = new MemoryStream();
        await Wire.Write(framed, [1, 2, 3], default);
        framed.Position = 0;
        Assert.Equal(new byte[] { 1, 2, 3 }, await Wire.Read(framed, default));
    }

    [Fact]
    public void LiveCommandWritesReceipts()
    {
        using var profile = new TempProfile(automation: true);
        string receipt = profile.PathOf("receipt.json");
        JsonElement Run(int status, params string[] args)
        {
            Assert.Equal(status, LiveCommand.Run(["--result-file", receipt, .. args]));
            using var document = JsonDocument.Parse(File.ReadAllText(receipt));
            Assert.Equal(status == 0, document.RootElement.GetProperty("ok").GetBoolean());
            return document.RootElement.Clone();
        }
        var tools = Run(0, "--live-tools").GetProperty("tools");
        Assert.Equal(11, tools.GetArrayLength());
        Assert.All(tools.EnumerateArray(), tool => Assert.False(tool.GetProperty("inputSchema").GetProperty("additionalProperties").GetBoolean()));
        using (Echo())
        {
            File.WriteAllText(profile.PathOf("arguments.json"), "{\"value\":6}");
            Assert.Equal(7, Run(0, "--live-call", "validate", "--arguments-file", profile.PathOf("arguments.json")).GetProperty("result").GetProperty("value").GetInt32());
        }
        Assert.Equal("Unknown live tool. Read --live-tools first.", Run(1, "--live-call", "print").GetProperty("error").GetString());
        Assert.Equal("Missing value for --session", Run(1, "--live-call", "inspect", "--session").GetProperty("error").GetString());
    }

    [Fact]
    public void WorkspaceToolsNeedTheCurrentRevision()
    {
        using var profile = new TempProfile(automation: true);
        var workspace = Directory.CreateDirectory(profile.PathOf("workspace")).FullName;
        var session = new AutomationSession(workspace);
        Assert.StartsWith("Stale or missing expectedRevision", Assert.Throws<InvalidOperationException>(() => session.Call("undo", Arguments(new { }))).Message);
        var document = BusinessTemplates.Quotation();
        JsonElement Call(string name, object args) => JsonSerializer.SerializeToElement(session.Call(name, Arguments(args)), FormStore.Json);
        Assert.Equal("Quotation", Call("replace_document", new { expectedRevision = 0, document }).GetProperty("document").GetProperty("Name").GetString());
        Assert.Equal("Invoice", Call("undo", new { expectedRevision = 1 }).GetProperty("document").GetProperty("Name").GetString());
        Assert.Equal(3, Call("redo", new { expectedRevision = 2 }).GetProperty("revision").GetInt64());
        Assert.StartsWith("Stale or missing expectedRevision", Assert.Throws<InvalidOperationException>(() => session.Call("save", Arguments(new { expectedRevision = 2, path = "copy.vform" }))).Message);
        Directory.CreateDirectory(Path.Combine(workspace, "drafts"));
        Assert.Equal(Path.Combine(workspace, "drafts", "copy.vform"), Call("save", new { expectedRevision = 3, path = "drafts/copy.vform" }).GetProperty("path").GetString());
        Assert.Equal("Quotation", FormStore.Read(Path.Combine(workspace, "drafts", "copy.vform")).Name);
        foreach (var path in new[] { "../escape.vform", Path.Combine(workspace, "rooted.vform"), "copy.pdf", "missing/copy.vform" })
            Assert.Throws<InvalidDataException>(() => session.Call("save", Arguments(new { expectedRevision = 3, path })));
        foreach (var requestId in new[] { "", new string('r', 101) })
            Assert.Equal("Use a requestId of 1–100 characters.", Assert.Throws<InvalidDataException>(() => session.Call("export_pdf", Arguments(new { expectedRevision = 3, path = "out.pdf", requestId }))).Message);
        Assert.Equal(new[] { "copy.vform" }, Directory.GetFiles(workspace, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        FormStore.Save(Path.Combine(workspace, "workspace.vform"), document);
        var reopened = JsonSerializer.SerializeToElement(new AutomationSession(workspace).Call("undo", Arguments(new { expectedRevision = 1 })), FormStore.Json);
        Assert.Equal(("Quotation", 1L), (reopened.GetProperty("document").GetProperty("Name").GetString(), reopened.GetProperty("revision").GetInt64()));
        File.Delete(Path.Combine(Program.Root, "mcp.enabled"));
        Assert.StartsWith("MCP access is disabled", Assert.Throws<InvalidOperationException>(() => session.Call("inspect", Arguments(new { }))).Message);
    }

    [Fact]
    public void OutputTargetsStayInsideAnExistingFolder()
    {
        using var profile = new TempProfile();
        var root = Directory.CreateDirectory(profile.PathOf("out")).FullName;
        Assert.Equal(Path.Combine(root, "form.pdf"), AutomationPaths.Target(root, "form.pdf", ".pdf"));
        foreach (var relative in new[] { "../form.pdf", "form.vform", "sub/form.pdf", "c:form.pdf" })
            Assert.Throws<InvalidDataException>(() => AutomationPaths.Target(root, relative, ".pdf"));
        Assert.Throws<DirectoryNotFoundException>(() => AutomationPaths.Target(profile.PathOf("absent"), "form.pdf", ".pdf"));
    }

    [Fact]
    public void CodexSetupAddsOneTableAndKeepsEverythingElse()
    {
        using var profile = new TempProfile();
        string config = profile.PathOf("config.toml"), earlier = "model = \"fixture\"\n\n[mcp_servers.unrelated]\ncommand = \"keep exactly\"\n";
        File.WriteAllText(config, earlier);
        AiClientSetup.ConfigureCodex("C:\\Program Files\\Forms\\app.exe", "C:\\profile\\live-session.json", config);
        string configured = File.ReadAllText(config);
        Assert.StartsWith(earlier, configured);
        Assert.Contains("[mcp_servers.vector_forms]\ncommand = \"C:\\\\Program Files\\\\Forms\\\\app.exe\"\nargs = [\"--mcp\", \"--live\", \"--session\", \"C:\\\\profile\\\\live-session.json\"]\n", configured);
        Assert.Equal(earlier, File.ReadAllText(Assert.Single(Directory.GetFiles(profile.Folder, "config.toml.before-vector-forms-*.bak"))));
        AiClientSetup.ConfigureCodex("C:\\Program Files\\Forms\\app.exe", "C:\\profile\\live-session.json", config);
        Assert.Equal(configured, File.ReadAllText(config));
        Assert.Single(Directory.GetFiles(profile.Folder, "*.bak"));
        File.WriteAllText(config, "[mcp_servers.vector_forms]\ncommand = \"old.exe\"\n\n[after]\nkept = 1\n");
        AiClientSetup.ConfigureCodex("new.exe", "session.json", config);
        Assert.Equal("[mcp_servers.vector_forms]\ncommand = \"new.exe\"\nargs = [\"--mcp\", \"--live\", \"--session\", \"session.json\"]\nstartup_timeout_sec = 15\ntool_timeout_sec = 90\n\n[after]\nkept = 1\n", File.ReadAllText(config));
        string twice = "[mcp_servers.vector_forms]\ncommand = \"a\"\n[mcp_servers.vector_forms]\ncommand = \"b\"\n";
        File.WriteAllText(config, twice);
        Assert.StartsWith("Duplicate vector_forms configuration sections", Assert.Throws<InvalidDataException>(() => AiClientSetup.ConfigureCodex("new.exe", "session.json", config)).Message);
        Assert.Equal(twice, File.ReadAllText(config));
    }
}
