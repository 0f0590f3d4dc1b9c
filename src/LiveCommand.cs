/*
 * Runs one command-line request against the live editor and prints a JSON receipt. "--live-tools"
 * returns the tool schemas; otherwise "--live-call" names one of a fixed set of tools and
 * "--arguments-file" supplies its JSON arguments. LiveClient.Call then runs it on the session
 * named by "--session" or the default session path. Any exception becomes an ok=false receipt with
 * exit status 1. The receipt goes to "--result-file" when given, else to standard output. Handoff
 * builds the prompt text that tells an external assistant how to call this same command.
 */
namespace VectorForms;
using Store = FormStore;

using SharedRegistration;
using System.Runtime.InteropServices;
using System.Text.Json;
using SysIO = System.IO;

public static class LiveCommand
{
    public static int Run(string[] args)
    {
        object reply; int status = 0; string? result = null;
        try
        {
            result = Value("--result-file");
            if (args.Contains("--live-tools"))
                reply = new { ok = true, application = "Vector Form Designer", tools = LiveSchemas.All() };
            else
            {
                // Value throws when the key is the last argument, so a flag without its value is
                // reported as an error receipt.
                string? call = Value("--live-call") ?? throw new ArgumentException("Supply --live-call <tool>.");
                // Names outside this list are rejected before any session is contacted.
                if (!new[] { "inspect", "validate", "connection_check", "edit_elements", "add_elements",
                    "delete_elements", "select_objects", "replace_document", "undo", "redo", "save", "export_pdf" }.Contains(call))
                    throw new ArgumentException("Unknown live tool. Read --live-tools first.");
                string? file = Value("--arguments-file");
                // No arguments file means an empty object; the parsed document lives until the end
                // of this block, after Call has returned.
                using var doc = JsonDocument.Parse(file == null ? "{}" : SysIO.File.ReadAllText(file));
                reply = new { ok = true, result = LiveClient.Call(Value("--session") ?? LiveHost.SessionPath, call, doc.RootElement) };
            }
        }
        catch (Exception ex) { status = 1; reply = new { ok = false, error = ex.Message }; }
        // Success and failure receipts use the same serializer options, so callers parse one
        // shape.
        string json = JsonSerializer.Serialize(reply, Store.Json);
        // A relative result path is resolved against the current directory before writing.
        if (result is not null) SysIO.File.WriteAllText(SysIO.Path.GetFullPath(result), json);
        else using (var stream = new SysIO.StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }) stream.WriteLine(json);
        return status;

        // Uses the first occurrence of the key and returns the argument right after it.
        string? Value(string key)
        {
            int i = Array.IndexOf(args, key);
            if (i < 0) return null;
            if (i + 1 >= args.Length) throw new ArgumentException("Missing value for " + key);
            return args[i + 1];
        }
    }

    /// <summary>
    /// Returns a prompt for a separate automation client.
    /// </summary>
    public static string Handoff(string exe) => "Use the live Vector Form Designer application. Its direct API uses a local Windows named pipe, not an HTTP address or TCP port. A Linux cloud executor cannot invoke it without a connection to this Windows PC. Do not request an API URL or use another product as a substitute. Inspect the live form first through vector_forms MCP. If this desktop chat has local terminal access but vector_forms tools are absent, use the installed application's direct API command instead:\n\n" + "PowerShell:\n" + "& '" + exe.Replace("'", "''") + "' --live-call inspect --result-file \"$env:TEMP\\vector-forms-inspect.json\" | Out-Null\nGet-Content -Raw \"$env:TEMP\\vector-forms-inspect.json\"\n\nUse Start-Process -Wait (hidden window) or a subprocess and wait for exit before reading the result file. Read --live-tools for schemas. For further calls use --live-call <tool> --arguments-file <UTF-8 JSON file> --result-file <JSON receipt>. All mutations require the latest expectedInstance and expectedRevision from inspect; save/export also require a unique requestId and a relative path within inspect's outputFolder. Use the same live editor and its Undo; do not generate a disconnected substitute. Never read or paste the private session descriptor/token. Do not print physically. Report actual saved paths only after verification.\n\nIf this chat has neither local tools nor terminal access, it cannot control this PC: use a desktop chat with local access or configure a compatible local MCP host with this executable and arguments --mcp --live. Browser/cloud access is not granted by enabling the desktop switch.\n\nMy form request follows:\n";
}
