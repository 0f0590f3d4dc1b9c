/*
 * Runs an end-to-end check of live AI automation against a real window and returns one PASS line
 * per passed assertion. Run resets the editor and writes a client config fixture. It then starts a
 * child copy of the program as a line-based JSON-RPC proxy on a worker task and drives tools
 * through it. It also makes direct `--live-call` runs and checks the visible WPF model on the
 * dispatcher after each step. The UI thread pumps a nested dispatcher frame until the worker ends,
 * so the worker's `Dispatcher.Invoke` calls can run. The first failed assertion throws, and Run
 * rethrows that exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Path=System.IO.Path;

namespace VectorForms;

public static class LiveVerification
{
    /// <summary>
    /// Must be called on the window's UI thread: it blocks in a nested dispatcher frame and uses
    /// `w` directly before starting the worker.
    /// </summary>
    public static IEnumerable<string> Run(MainWindow w, string folder)
    {
        var checks = new List<string>();
        // Throws on the first failure, so later steps never run on a broken state, and the
        // exception surfaces from Run through the worker task.
        void Assert(bool ok, string label)
        {
            if (!ok) throw new Exception(label);
            checks.Add("PASS live MCP: " + label);
        }
        // Puts the editor into a known start state: automation off, invoice template loaded,
        // nothing selected, and an empty edit committed through the normal path.
        w.SetAiAutomation(false);
        w.History.Replace(Templates.Invoice(), true);
        w.SetSelection(Array.Empty<string>());
        w.Commit(d => { });

        string codexConfig = Path.Combine(Program.Root, "test-client", "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(codexConfig)!);
        // Seeds the client config with an unrelated server entry, so the next step can prove that
        // turning automation on keeps foreign settings verbatim.
        File.WriteAllText(codexConfig, "model = \"fixture\"\n[mcp_servers.unrelated]\ncommand = \"keep exactly\"\n");
        w.SetAiAutomation(true);
        Assert(File.Exists(LiveHost.SessionPath), "one switch starts the live endpoint");
        Assert(File.ReadAllText(codexConfig).Contains("command = \"keep exactly\"") &&
               File.ReadAllText(codexConfig).Contains("--live"),
               "one switch configures the isolated client and preserves unrelated settings");
        string configured = File.ReadAllText(codexConfig);
        // Runs the setup a second time with the same executable and session path; the file must
        // stay byte-for-byte identical.
        AiClientSetup.ConfigureCodex(Environment.ProcessPath, LiveHost.SessionPath);
        Assert(File.ReadAllText(codexConfig) == configured, "repeated setup is idempotent");
        // Walks the whole visual tree of the window and requires exactly one enable menu item and
        // no separate setup item.
        Assert(Find<MenuItem>(w).Count(m => m.Header?.ToString() == "Enable AI automation") == 1 &&
               !Find<MenuItem>(w).Any(m => m.Header?.ToString() == "Setup and access…"),
               "only one user-facing AI enable/disable choice remains");

        // All proxy traffic runs off the UI thread, because each response wait would otherwise
        // freeze the window being tested.
        var worker = Task.Run(async () =>
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // `--test-profile` points the child at the test folder; `--session` gives it the
            // discovery file written when automation was switched on.
            foreach (string arg in new[] { "--mcp", "--live", "--session", LiveHost.SessionPath, "--test-profile", folder })
                start.ArgumentList.Add(arg);
            using var p = Process.Start(start)!;
            try
            {
                int counter = 0;
                // Sends one JSON-RPC request and reads exactly one response line, so calls must be
                // strictly sequential; ids count up from 1 and each response must echo its own id.
                async Task<JsonElement> Send(string method, object? parameters = null)
                {
                    int id = ++counter;
                    // Newlines are replaced with spaces so each request takes exactly one line,
                    // matching the one-line-per-response read below.
                    await p.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }, Store.Json).Replace("\n", " ").Replace("\r", " "));
                    await p.StandardInput.FlushAsync();
                    // A 20-second limit turns a hung proxy into a TimeoutException; a null line
                    // means its output stream closed, which is reported as an exit.
                    using var r = JsonDocument.Parse(await p.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)) ?? throw new Exception("Live proxy exited"));
                    var root = r.RootElement;
                    Assert(root.GetProperty("id").GetInt32() == id, "stdio response identity " + id);
                    // Cloned because the parsed document is disposed when this method returns.
                    return root.GetProperty("result").Clone();
                }
                // Unwraps a tool result, whose first content item holds JSON text; with `denied`
                // set, the call must come back flagged as an error and the raw result is returned
                // instead.
                async Task<JsonElement> Tool(string name, object? args = null, bool denied = false)
                {
                    var result = await Send("tools/call", new { name, arguments = args ?? new { } });
                    if (denied) { Assert(result.GetProperty("isError").GetBoolean(), name + " rejected safely"); return result; }
                    if (result.GetProperty("isError").GetBoolean()) throw new Exception(result.GetProperty("content")[0].GetProperty("text").GetString());
                    using var d = JsonDocument.Parse(result.GetProperty("content")[0].GetProperty("text").GetString()!);
                    return d.RootElement.Clone();
                }

                var init = await Send("initialize", new { protocolVersion = "2024-11-05", capabilities = new { }, clientInfo = new { name = "live-verifier", version = "1" } });
                // Checks that the proxy answers initialize with its server version string.
                Assert(init.GetProperty("serverInfo").GetProperty("version").GetString() == Program.Version, "real stdio proxy initializes");
                var tools = await Send("tools/list");
                Assert(tools.GetProperty("tools").GetArrayLength() == 11, "eleven implemented live tools advertised");

                var inspect = await Tool("inspect");
                string instance = inspect.GetProperty("instance").GetString()!;
                // Local copy of the editor revision; every accepted edit, undo, redo or replace
                // must be mirrored by bumping it, or later requests would be sent stale and
                // rejected.
                long revision = inspect.GetProperty("revision").GetInt64();
                string id = inspect.GetProperty("document").GetProperty("Elements")[0].GetProperty("Id").GetString()!;
                Assert(inspect.GetProperty("mode").GetString() == "live-editor", "inspect identifies live editor, not separate workspace");

                // An empty document object must be refused; the next line checks on the UI thread
                // that the revision did not move and elements remain.
                await Tool("replace_document", new { expectedInstance = instance, expectedRevision = revision, document = new { } }, true);
                w.Dispatcher.Invoke(() => Assert(w.History.Revision == revision && w.History.Document.Elements.Count > 0, "malformed live replacement cannot erase the visible form"));

                // Calls the local endpoint directly from the session file, without the proxy, to
                // check the connection diagnosis.
                var health = await LiveClient.CallAsync(LiveHost.SessionPath, "connection_check",
                    JsonSerializer.SerializeToElement(new { }));
                Assert(health.GetProperty("application").GetString() == "Vector Form Designer", "diagnosis reaches the authenticated local endpoint");
                var localInspect = await Direct("inspect");
                Assert(localInspect.GetProperty("result").GetProperty("instance").GetString() == instance, "terminal fallback inspects same live editor instance");
                string localCommand = LiveCommand.Handoff(Environment.ProcessPath);
                // The handoff text must show the fallback command but never the token read from
                // the session file.
                Assert(localCommand.Contains("--live-call inspect") && localCommand.Contains("Browser/cloud") &&
                       !localCommand.Contains(JsonSerializer.Deserialize<LiveConnection>(File.ReadAllText(LiveHost.SessionPath))!.Token),
                       "handoff includes fallback without private session secret");

                await Tool("edit_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, changes = new[] { new { id, properties = new { Text = "LIVE AI BUSINESS" } } } });
                w.Dispatcher.Invoke(() => Assert(w.History.Document.Elements[0].Text == "LIVE AI BUSINESS", "real external request changes the visible WPF document"));
                // A successful edit advances the revision by exactly one.
                var editRevision = revision + 1;
                w.Dispatcher.Invoke(() => Capture(w, Path.Combine(folder, "live-ai-edit.png")));
                // Reuses the pre-edit revision, so the request is stale and must be rejected
                // without touching the text.
                await Tool("edit_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, changes = new[] { new { id, properties = new { Text = "STALE" } } } }, true);
                w.Dispatcher.Invoke(() => Assert(w.History.Document.Elements[0].Text == "LIVE AI BUSINESS", "stale request preserves visible work"));
                // Undo is sent at the post-edit revision and itself moves the revision on by one.
                await Tool("undo", new { expectedInstance = instance, expectedRevision = editRevision });
                revision = editRevision + 1;
                w.Dispatcher.Invoke(() => Assert(w.History.Document.Elements[0].Text == "YOUR BUSINESS", "AI change is one normal Undo step"));
                await Tool("redo", new { expectedInstance = instance, expectedRevision = revision });
                revision++;
                w.Dispatcher.Invoke(() => Assert(w.History.Document.Elements[0].Text == "LIVE AI BUSINESS", "Redo restores the AI edit"));

                // X = 99999 is out of range, so the edit is rejected and the revision must stay
                // where it was.
                await Tool("edit_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, changes = new[] { new { id, properties = new { X = 99999 } } } }, true);
                w.Dispatcher.Invoke(() => Assert(w.History.Revision == revision, "invalid geometry leaves model and revision unchanged"));

                // A manual commit on the UI thread advances the revision behind the client's back,
                // so the undo below, still carrying the old revision, must be rejected; the
                // following increment resyncs the local count.
                w.Dispatcher.Invoke(() => w.Commit(d => d.Elements[0].Text = "MANUAL USER EDIT"));
                await Tool("undo", new { expectedInstance = instance, expectedRevision = revision }, true);
                revision++;
                var manual = await Tool("inspect");
                Assert(manual.GetProperty("document").GetProperty("Elements")[0].GetProperty("Text").GetString() == "MANUAL USER EDIT",
                    "manual edits are immediately visible through MCP");
                TextBox? draft = null;
                w.Dispatcher.Invoke(() =>
                {
                    // Finds the text box currently showing the document name and types into it
                    // without applying the change, leaving a pending user draft.
                    draft = Find<TextBox>(w).First(t => t.Text == w.History.Document.Name);
                    draft.Text = "Unapplied user draft";
                });
                // The revision now matches, so this undo is rejected because of the pending draft;
                // the typed text must survive and is then reset to the applied name.
                await Tool("undo", new { expectedInstance = instance, expectedRevision = revision }, true);
                w.Dispatcher.Invoke(() =>
                {
                    Assert(draft!.Text == "Unapplied user draft", "unapplied typed input is preserved");
                    draft.Text = w.History.Document.Name;
                });
                // Selection does not advance the revision, which is why no increment follows.
                await Tool("select_objects", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, ids = new[] { id } });
                w.Dispatcher.Invoke(() => Assert(w.SelectedObjects.Contains(id), "MCP selection is displayed in the actual editor"));
                await Tool("edit_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, changes = new[] { new { id, properties = new { Locked = true } } } });
                revision++;
                // The element was just locked, so deleting it must be refused; unlocking
                // afterwards is a normal edit and advances the revision.
                await Tool("delete_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, ids = new[] { id } }, true);
                await Tool("edit_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, changes = new[] { new { id, properties = new { Locked = false } } } });
                revision++;

                // The fractional X means the inspector shows a rounded value, which the later edit
                // of this selected object must not treat as an unapplied draft.
                await Tool("add_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, elements = new[] { new Element { Kind = "Box", Text = "AI BOX", X = 10.123456, Y = 270, W = 20, H = 10 } } });
                revision++;
                var afterAdd = await Tool("inspect");
                // The new object's id is assigned on the editor side, so it is found by its unique
                // text in a fresh inspect.
                string addedId = afterAdd.GetProperty("document").GetProperty("Elements").EnumerateArray().Single(e => e.GetProperty("Text").GetString() == "AI BOX").GetProperty("Id").GetString()!;
                w.Dispatcher.Invoke(() => Assert(w.History.Document.Elements.Any(e => e.Id == addedId), "add_elements produces an actual canvas object"));

                await Tool("select_objects", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, ids = new[] { addedId } });
                await Tool("edit_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, changes = new[] { new { id = addedId, properties = new { Text = "FRACTIONAL OBJECT" } } } });
                revision++;
                w.Dispatcher.Invoke(() => Assert(w.History.Document.Elements.Single(e => e.Id == addedId).Text == "FRACTIONAL OBJECT",
                    "rounded inspector coordinates are not mistaken for an unapplied user draft"));

                await Tool("delete_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, ids = new[] { addedId } });
                revision++;
                w.Dispatcher.Invoke(() => Assert(!w.History.Document.Elements.Any(e => e.Id == addedId), "delete_elements removes only the requested object"));

                var replaced = await Tool("inspect");
                // Round-trips the current document through inspect, adds a second design page and
                // sends it back as a whole replacement.
                var replacement = JsonSerializer.Deserialize<FormDocument>(replaced.GetProperty("document"), Store.Json)!;
                replacement.ExtraPages.Add(new DesignPage { Name="API page two", Elements=[Templates.Text("PAGE TWO", 15,15,100,7,10,false)] });
                await Tool("replace_document", new { expectedInstance = instance, expectedRevision = revision, document = replacement });
                revision++;
                string secondPageElement = replacement.ExtraPages[0].Elements[0].Id;
                // Page index 1 addresses the first extra page; the check below expects the editor
                // to switch to that page while keeping page one.
                await Tool("edit_elements", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 1, changes = new[] { new { id = secondPageElement, properties = new { Text = "LIVE SECOND PAGE" } } } });
                revision++;
                w.Dispatcher.Invoke(() => Assert(w.History.Document.EditorPage == 1 && w.History.Document.ExtraPages[0].Elements[0].Text == "LIVE SECOND PAGE", "editing another design page displays that page and preserves the first"));

                await Tool("select_objects", new { expectedInstance = instance, expectedRevision = revision, pageIndex = 0, ids = Array.Empty<string>() });
                // A path that climbs out of the output folder must be refused.
                await Tool("save", new { expectedInstance = instance, expectedRevision = revision, path = "../escape.vform", requestId = "escape" }, true);
                var saveArgs = new { expectedInstance = instance, expectedRevision = revision, path = "live-result.vform", requestId = "live-save" };
                await Tool("save", saveArgs);
                // Relative save paths resolve inside the window's live output folder.
                string saved = Path.Combine(w.LiveOutputFolder, "live-result.vform");
                var first = File.GetLastWriteTimeUtc(saved);
                // Repeating the same arguments, including the same requestId, must not write the
                // file again, so its last-write time stays unchanged.
                await Tool("save", saveArgs);
                Assert(first == File.GetLastWriteTimeUtc(saved), "identical save retry does not write again");
                // Element 0 is on the first page, which still holds the manual edit, since the AI
                // redo was overwritten by it.
                Assert(Store.Read(saved).Elements[0].Text == "MANUAL USER EDIT", "saved copy is the current visible form");
                var pdfArgs = new { expectedInstance = instance, expectedRevision = revision, path = "live-result.pdf", requestId = "live-pdf" };
                await Tool("export_pdf", pdfArgs);
                Assert(File.Exists(Path.Combine(w.LiveOutputFolder, "live-result.pdf")), "PDF exported through real live transport");

                var validate = await Tool("validate");
                Assert(validate.GetProperty("findings").GetArrayLength() == 0, "live validation uses shared form checks");

                // The same switch discloses and immediately removes access, then re-enables it.
                w.Dispatcher.Invoke(() => w.SetAiAutomation(false));
                // Once automation is off, both the already-running proxy and a direct call must be
                // refused, and the session file must be gone.
                await Tool("inspect", null, true);
                await Direct("inspect", denied: true);
                Assert(!File.Exists(LiveHost.SessionPath), "Off removes connection discovery and blocks existing proxy");
                w.Dispatcher.Invoke(() => w.SetAiAutomation(true));
                // Re-enabling starts a new session, so a request carrying the old instance id is
                // rejected even at the current revision.
                await Tool("undo", new { expectedInstance = instance, expectedRevision = revision }, true);
                var renewedInspect = await Tool("inspect");
                Assert(renewedInspect.GetProperty("instance").GetString() != instance, "new enable creates a new session identity");
                var renewed = JsonSerializer.Deserialize<LiveConnection>(File.ReadAllText(LiveHost.SessionPath))!;
                string wrongSession = Path.Combine(folder, "wrong-token.json");
                // Writes a copy of the new session with only the token replaced; a call through it
                // must throw before any document access.
                File.WriteAllText(wrongSession, JsonSerializer.Serialize(renewed with { Token = new string('0', 64) }));
                bool rejected = false;
                try { await LiveClient.CallAsync(wrongSession, "inspect", JsonSerializer.SerializeToElement(new { })); }
                catch { rejected = true; }
                Assert(rejected, "wrong connection token rejected before document access");
                w.Dispatcher.Invoke(() =>
                {
                    Capture(w, Path.Combine(folder, "live-one-switch.png"));
                    w.ShowAiConnection();
                    // Expects exactly one open window with the connection title; Single throws if
                    // there are none or several.
                    var diagnostics = Application.Current.Windows.OfType<Window>().Single(x => x.Title == "Vector Form Designer — AI connection");
                    diagnostics.UpdateLayout(); Capture(diagnostics, Path.Combine(folder, "ai-connection.png"));
                    Assert(Find<Button>(diagnostics).Any(b => b.Content?.ToString() == "Test local connection") &&
                           Find<TextBox>(diagnostics).Any(t => t.Text.Contains("--live-call inspect")),
                        "connection window exposes diagnosis and usable desktop handoff");
                    // Resizes and captures again to check the larger layout, then closes the
                    // window and turns automation off to end in the start state.
                    diagnostics.Width = 920; diagnostics.Height = 700; diagnostics.UpdateLayout();
                    Capture(diagnostics, Path.Combine(folder, "ai-connection-expanded.png"));
                    diagnostics.Close();
                    Assert(w.IsEnabled, "connection help leaves live editor usable");
                    w.SetAiAutomation(false);
                });
            }
            finally
            {
                // Closing the proxy's input ends its request stream; if it has not exited within 3
                // seconds it is killed so the worker cannot hang.
                p.StandardInput.Close();
                if (!p.WaitForExit(3000)) { p.Kill(); p.WaitForExit(); }
            }

            // Runs a separate `--live-call` process for one tool and reads its outcome from a
            // uniquely named result file in the test folder.
            async Task<JsonElement> Direct(string tool, bool denied = false)
            {
                string receipt = Path.Combine(folder, "command-" + Guid.NewGuid().ToString("N") + ".json");
                var info = new ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = false, CreateNoWindow = true
                };
                foreach (string arg in new[] { "--live-call", tool, "--session", LiveHost.SessionPath, "--result-file", receipt })
                    info.ArgumentList.Add(arg);
                using var process = Process.Start(info)!;
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
                using var document = JsonDocument.Parse(File.ReadAllText(receipt));
                var result = document.RootElement.Clone();
                // For an allowed call the result must report ok and exit code 0; for a denied one,
                // not ok and exit code 1.
                Assert(result.GetProperty("ok").GetBoolean() != denied && process.ExitCode == (denied ? 1 : 0), "direct local API " + tool + (denied ? " rejected" : " succeeds"));
                return result;
            }
        });
        // Pumps UI messages while waiting for the worker, so its dispatcher invokes can run; the
        // continuation leaves the frame on the UI thread once the worker ends for any reason.
        var frame = new DispatcherFrame();
        worker.ContinueWith(_ => w.Dispatcher.BeginInvoke(new Action(() => frame.Continue = false)));
        Dispatcher.PushFrame(frame);
        // Rethrows the worker's failure, such as a failed assertion, as the original exception
        // rather than an aggregate.
        worker.GetAwaiter().GetResult();
        return checks;
    }
    /// <summary>
    /// Renders the window to a PNG at 96 DPI, so pixel size equals the layout size in
    /// device-independent units, truncated to whole pixels.
    /// </summary>
    static void Capture(Window w, string path)
    {
        w.UpdateLayout();
        var bmp = new RenderTargetBitmap((int)w.ActualWidth,(int)w.ActualHeight,96,96,PixelFormats.Pbgra32);
        bmp.Render(w);
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
        using var s = File.Create(path); enc.Save(s);
    }
    /// <summary>
    /// Lazily yields every descendant of type T in depth-first order; the root itself is never
    /// yielded, and a match's own descendants are searched too.
    /// </summary>
    static IEnumerable<T> Find<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T original) yield return original;
            foreach (var nested in Find<T>(child)) yield return nested;
        }
    }
}
