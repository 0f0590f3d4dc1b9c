/*
 * A temporary folder that stands in for the user's profile: Program.Root points into it for the
 * test's lifetime, optionally with AI automation enabled, and it is removed afterwards. Tests run
 * one at a time because Program.Root is shared by the whole process.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class TempProfile : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("vector-forms-").FullName;

    public TempProfile(bool automation = false)
    {
        Program.Root = Path.Combine(Folder, "profile");
        Directory.CreateDirectory(Program.Root);
        if (automation) File.WriteAllText(Path.Combine(Program.Root, "mcp.enabled"), "test");
    }

    public string PathOf(string name) => Path.Combine(Folder, name);

    public void Dispose() => Directory.Delete(Folder, true);
}
