/*
 * Runs every self-check suite for --verify. The profile inside the folder starts empty, so no
 * recovery draft, saved mode or AI marker from an earlier run changes what is checked. The two
 * model suites run first, then the window suites on one shown MainWindow, each started on the tab
 * whose controls it reads. Every PASS line goes to a report file in the folder and to standard
 * output; the first failing check throws with its label.
 */
using System.Windows;
using System.Windows.Controls;

namespace VectorForms;

public static class Verification
{
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        if (Directory.Exists(Program.Root)) Directory.Delete(Program.Root, true);
        var lines = new List<string>();
        lines.AddRange(UpgradeVerification.Run(folder));
        lines.AddRange(ModeVerification.Run(folder));
        _ = new Application();
        var window = new MainWindow(null);
        window.Show();
        var tabs = ((DockPanel)window.Content).Children.OfType<Grid>().Single().Children.OfType<TabControl>().Single();
        void Select(string header) { tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(t => t.Header?.ToString() == header); window.UpdateLayout(); }
        Select("Numbering");
        lines.AddRange(UpgradeVerification.Window(window, folder));
        lines.AddRange(ModeVerification.Window(window, folder));
        lines.AddRange(SelectionVerification.Run(window, folder));
        Select("Form");
        lines.AddRange(LiveVerification.Run(window, folder));
        lines.AddRange(ReleaseVerification.Run(window, folder));
        File.WriteAllLines(Path.Combine(folder, "verification-report.txt"), lines);
        foreach (var line in lines) Console.WriteLine(line);
        return 0;
    }
}
