/*
 * Writes the assistant client's settings file so it launches this executable as a local tool
 * server for a given session. It reads the file's bytes once, rebuilds the text with exactly one
 * vector_forms table, and returns early when nothing changes. Otherwise it writes a timestamped
 * backup, stages the new bytes in a temporary file and moves that file over the target only if the
 * target still hashes the same as the first read.
 */
namespace VectorForms;
using Store = FormStore;

using System.Text;
using System.Text.Json;

public static class AiClientSetup
{
    /// <summary>
    /// Installs the direct, local Codex client configuration. It preserves all
    /// unrelated Codex settings and replaces only an existing Vector Forms
    /// section.
    /// </summary>
    public static string ConfigureCodex(string executable, string session,
        string? configPath = null)
    {
        // An explicit path wins; isolated runs use a file under Program.Root so the user's profile
        // copy is left alone.
        string path = configPath ??
            (Program.IsIsolated
            ? Path.Combine(Program.Root, "test-client", "config.toml")
            : Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), ".codex", "config.toml"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] original = File.Exists(path) ? File.ReadAllBytes(path) : [];
        string text = Encoding.UTF8.GetString(original);
        // Quote wraps both values in quotes, so paths with spaces or backslashes stay one value.
        string section =
            "[mcp_servers.vector_forms]\n" +
            "command = " + Quote(executable) + "\n" +
            "args = [\"--mcp\", \"--live\", \"--session\", " + Quote(session) + "]\n" +
            "startup_timeout_sec = 15\n" +
            "tool_timeout_sec = 90\n";
        // Multiline and singleline mode: the match runs from the table header at a line start,
        // lazily, up to the next line starting with "[" or the end of the text.
        var regex = new System.Text.RegularExpressions.Regex(
            "(?ms)^\\[mcp_servers\\.vector_forms\\][^\\r\\n]*\\r?\\n.*?(?=^\\[|\\z)");
        var matches = regex.Matches(text);
        if (matches.Count > 1)
            throw new InvalidDataException(
                "Duplicate vector_forms configuration sections; the existing file was preserved.");
        // One match is swapped in place with a blank line after it; zero matches append after
        // trimmed text, so an empty file becomes two newlines, the section and a newline.
        string updated = matches.Count == 1
            ? regex.Replace(text, _ => section + "\n", 1)
            : text.TrimEnd() + "\n\n" + section + "\n";
        // Identical text means no backup and no write.
        if (updated == text) return path;
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff");
        // A backup is written only when the file existed with content; the stamp's ten-millionths
        // of a second keep repeated runs from reusing a name.
        if (original.Length > 0)
            File.WriteAllBytes(path + ".before-vector-forms-" + stamp + ".bak", original);
        byte[] replacement = Encoding.UTF8.GetBytes(updated);
        string temporary = path + ".vector-forms-" +
            Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, replacement);
            // Re-reading just before the move catches another writer; a differing SHA-256 throws,
            // and the finally block removes the staged file.
            byte[] current = File.Exists(path) ? File.ReadAllBytes(path) : [];
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Security.Cryptography.SHA256.HashData(original),
                System.Security.Cryptography.SHA256.HashData(current)))
                throw new IOException("Codex configuration changed during setup. Try the AI switch again; no existing configuration was replaced.");
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return path;
    }
    /// <summary>
    /// JSON serialization yields a double-quoted, escaped string for the table value.
    /// </summary>
    internal static string Quote(string s) => JsonSerializer.Serialize(s);
}
