/*
 * Entry point that chooses a profile folder from the arguments, then dispatches to a headless mode
 * or opens the WPF designer. Every path-taking mode reads its path from the last argument. The
 * window is single-instance per profile through a named mutex. Headless modes write failures to a
 * temporary file, while the window shows a message box.
 */
using System.IO;
using System.Windows;

namespace VectorForms;
public static class Program
{
	public const string Version = "0.6.1";
	public static bool IsIsolated;
	/// <summary>
	/// Default profile folder under local application data; verify and test-profile runs replace
	/// it.
	/// </summary>
	public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaRa", "DesktopPOCs", "VectorFormDesigner");
	[STAThread]
	public static int Main(string[] args)
	{
		IsIsolated = args.Contains("--verify") || args.Contains("--test-profile");
		// Isolated runs get a brand id from the first 12 hex digits of the SHA-256 of the last
		// argument's full path, so each test folder has its own identity.
		SharedRegistration.Brand.Configure(IsIsolated ? "vector-form-designer-test-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(args[^1])))).Substring(0,12).ToLowerInvariant() : "vector-form-designer", "Vector Form Designer", Version);
		System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
		try
		{
			// These modes return before the profile and mutex steps.
			if (args.Contains("--write-examples")) { var dir=Path.GetFullPath(args[^1]); Directory.CreateDirectory(dir); foreach(var (name,doc)in new[]{("Invoice",Templates.Invoice()),("Order-book",Templates.Order()),("Stock-count",Templates.GridExample()),("Eight-copy-order",Templates.CopySetExample()),("Delivery-note",BusinessTemplates.Delivery()),("Quotation",BusinessTemplates.Quotation()),("Job-sheet",BusinessTemplates.JobSheet())}) Store.Save(Path.Combine(dir,name+".vform"),doc); return 0; }
			if(args.Contains("--decode-code")) { Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(Codes.DecodeFile(args[^1]))); return 0; }
			// Root is set before the run, so verification uses a profile folder inside the given
			// directory.
			if(args.Contains("--verify")) { Root=Path.Combine(Path.GetFullPath(args[^1]),"profile"); return Verification.Run(Path.GetFullPath(args[^1])); }
			if(args.Contains("--test-profile"))
			{
				// Only redirects the profile, then falls through to the live, MCP or window paths.
				Root = Path.Combine(Path.GetFullPath(args[^1]), "profile");
			}
			// Checked before the mutex, so these modes run while a window is open.
			if (args.Contains("--live-call") || args.Contains("--live-tools")) return LiveCommand.Run(args);
			if (args.Contains("--mcp")) return args.Contains("--live") ? LiveClient.Run(args) : Mcp.Run(args);
			// The name comes from a hash of Root, so different profiles can be open at once while
			// a second window for the same profile is refused.
			using var instance = new System.Threading.Mutex(true, "Local\\LorvaRa.VectorFormDesigner." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Root))).Substring(0,16), out bool owner);
			if (!owner) { MessageBox.Show("Vector Form Designer is already open for this profile. Continue in its existing window.", "Vector Form Designer"); return 0; }
			SharedDesktop.DesktopLanguage.Initialize(Root);
			var app = new Application();
			// Marking the exception handled keeps the application running after the message is
			// shown.
			app.DispatcherUnhandledException += (_, e) => { SharedDesktop.ReviewInteraction.Show(app.MainWindow, e.Exception.Message, "Needs attention", MessageBoxButton.OK); e.Handled = true; };
			app.Run(new MainWindow(args.FirstOrDefault(a=>a.EndsWith(".vform",StringComparison.OrdinalIgnoreCase)))); return 0;
		}
		catch(Exception e)
		{
			if (args.Contains("--verify") || args.Contains("--mcp") || args.Contains("--live-call") || args.Contains("--live-tools") || args.Contains("--write-examples")) { File.WriteAllText(Path.Combine(Path.GetTempPath(),"VectorFormDesigner-error.txt"),e.ToString()); return 1; }
			MessageBox.Show(e.Message, "Vector Form Designer could not start");
			return 1;
		}
	}
}
