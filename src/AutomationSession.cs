/*
 * Serves automation tool calls against a workspace document held in an undo history, kept apart
 * from the document open in the GUI. The constructor checks the folder and loads workspace.vform
 * if present. Call answers inspect freely but requires every other tool to echo the current
 * revision, so edits based on a stale read are refused. Output paths are confined by Target, and
 * PDF exports are deduplicated by request id for the session's lifetime.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
namespace VectorForms{
public sealed class AutomationSession
{
    private readonly string root;
    private readonly History history = new();
    /// <summary>
    /// Maps an export requestId to the revision and output path it produced; ordinal comparison
    /// keeps ids that differ only in case distinct.
    /// </summary>
    private readonly Dictionary<string, string> receipts = new(StringComparer.Ordinal);

    public AutomationSession(string folder)
    {
        root = Path.GetFullPath(folder);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Create the chosen workspace folder before starting MCP.");
        CheckLinks(root);
        var p = Path.Combine(root, "workspace.vform");
        if (File.Exists(p)) history.Replace(Store.Read(p), true);
    }

    private static void CheckLinks(string p)
    {
        // Walks from the path up through every ancestor to the root, rejecting any existing entry
        // marked as a reparse point; entries that do not exist yet are skipped, so a new output
        // file passes.
        for (var current = p; current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("MCP does not write through symbolic links/junctions. Choose an ordinary local workspace.");
    }

    private string Target(string relative, string extension)
    {
        if (Path.IsPathRooted(relative)) throw new InvalidDataException("Use a relative workspace filename.");
        var target = Path.GetFullPath(Path.Combine(root, relative));
        // Appending the separator stops a sibling such as the root name plus "-old" from matching
        // the prefix and also rejects the root itself.
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !target.EndsWith(extension, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(Path.GetDirectoryName(target)))
            throw new InvalidDataException("File must stay in an existing directory inside the selected workspace and use " + extension);
        CheckLinks(target);
        return target;
    }

    public object Call(string name, JsonElement args)
    {
        if (!File.Exists(Path.Combine(Program.Root, "mcp.enabled"))) throw new InvalidOperationException("MCP access is disabled. Enable it in Automation / MCP.");
        if (name == "inspect") return new
        {
            application = "Vector Form Designer", version = Program.Version, revision = history.Revision, workspace = root,
            controls = "separate workspace; not the open GUI document", document = history.Document, findings = Layout.Findings(history.Document)
        };
        // GetInt64 throws on a non-number, which surfaces as a tool error just like a stale
        // revision.
        if (!args.TryGetProperty("expectedRevision", out var expectedElement) || expectedElement.GetInt64() != history.Revision)
            throw new InvalidOperationException("Stale or missing expectedRevision. Inspect the workspace again.");
        if (name == "replace_document") { var document=Store.Parse(args.GetProperty("document")); history.Replace(document); return new { revision=history.Revision, document=history.Document }; }
        if (name is "undo" or "redo") { if(name=="undo")history.Undo();else history.Redo(); return new { revision=history.Revision, document=history.Document }; }
        if (name == "save") { var path=Target(args.GetProperty("path").GetString()!,".vform"); Store.Save(path,history.Document); return new { revision=history.Revision, path, status="Saved editable workspace" }; }
        if (name != "export_pdf") throw new InvalidDataException("Unknown tool.");
        var file = Target(args.GetProperty("path").GetString()!, ".pdf");
        var requestId = args.GetProperty("requestId").GetString() ?? "";
        if (requestId.Length is < 1 or > 100) throw new InvalidDataException("Use a requestId of 1–100 characters.");
        // Binding the id to revision and path lets a retried export return without writing again,
        // while reusing the id for different output fails.
        var key = history.Revision + "|" + file;
        if (receipts.TryGetValue(requestId, out var old)) return old != key ? throw new InvalidDataException("requestId was already used for a different output. Inspect and use a new requestId.") : new { path=file, status="Already exported in this session", revision=history.Revision };
        OutputPolicy.Check(history.Document);
        Layout.Pdf(file, history.Document);
        // Recorded only after the policy check and the PDF write succeed, so a failed export can
        // be retried with the same id.
        receipts[requestId]=key;
        return new { revision=history.Revision, path=file, status="PDF saved; no printer job submitted" };
    }
}
}
