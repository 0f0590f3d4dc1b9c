/*
 * Main editor window for numbered forms: it holds the open document through History, shows it in
 * draft text fields and a canvas, and writes edits back only through History.Edit, so each applied
 * change becomes one undoable revision. Refresh copies document state into every field, list,
 * summary and workflow tab while the syncing flag is set; Apply buttons parse the fields back
 * inside Commit. Canvas mouse gestures work on cloned elements and commit once, on release. Long
 * jobs (check, preview, PDF export, PDF import) run on STA threads and share the busy flag and one
 * cancellation source. An optional local live host lets an AI client inspect and edit the same
 * document, gated by a marker file, a session instance, an exact revision and a check that no
 * typed draft is pending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SharedDesktop;
using SharedRegistration;

namespace VectorForms
{
 public sealed class MainWindow : Window
 {
  private MenuItem? aiSwitch;
  private readonly TextBlock aiStatus = new();
  /// <summary>
  /// Last setup or error message for AI automation. A non-empty value turns the status line into a
  /// "needs attention" message while the host is off, and is appended to it while the host runs.
  /// </summary>
  private string aiSetupNote = "";

  public const string HomeUrl = "https://bradelin.co.uk/software/";

  private readonly ComboBox copyPreview = new();
  private readonly TextBox copyNames = new();
  private readonly TextBox copyCount = new();
  /// <summary>
  /// Numbering allowance text, rewritten by RefreshNumberingAccess whenever the copies view is
  /// refreshed.
  /// </summary>
  private readonly TextBlock allowance = new();
  private readonly Grid inspectorGrid = new();
  private readonly ScrollViewer propertyScroll = new();
  private Grid? editorBody;
  private GridSplitter? inspectorSplitter;
  /// <summary>
  /// Star weight of the object list row when an object is selected; the properties row gets 1 minus
  /// this. It is only updated after a splitter drag and is then clamped to 0.15–0.8.
  /// </summary>
  private double objectShare;
  private LiveHost? liveHost;
  /// <summary>
  /// Random Id renewed each time LoadDocument replaces the document, so an AI client can tell a
  /// different document from a later revision of the same one.
  /// </summary>
  private string liveDocumentId = "";
  /// <summary>
  /// Time and tool name of the latest AI request, shown in the status line and connection window;
  /// StopLive resets it.
  /// </summary>
  private string lastLiveCall = "No AI request received yet.";
  /// <summary>
  /// Completed save/export replies keyed by requestId, each with a fingerprint of tool name plus
  /// raw arguments, so a retried request returns the first reply instead of writing again. StopLive
  /// clears it.
  /// </summary>
  private readonly Dictionary<string, (string Key, object Value)> liveReceipts = new();
  private readonly PageView page = new();
  private readonly TextBlock status = new();
  private readonly TextBlock summary = new();
  private readonly ListBox objects = new();
  private readonly StackPanel properties = new();
  /// <summary>
  /// Form detail fields by key (Name, Code, Width, Height, Tax); Refresh overwrites them from the
  /// document.
  /// </summary>
  private readonly Dictionary<string, TextBox> form = new();
  /// <summary>
  /// Numbering fields by Sequence property name; ApplySequence parses them and RequireAppliedDrafts
  /// compares them.
  /// </summary>
  private readonly Dictionary<string, TextBox> seq = new();
  private readonly Dictionary<string, TextBox> grid = new();
  /// <summary>
  /// Inspector fields for the current selection, rebuilt on every Properties call: X, Y, W, H, Text
  /// and so on for one object, or GroupX/GroupY/GroupW/GroupH for several.
  /// </summary>
  private readonly Dictionary<string, TextBox> element = new();
  private readonly ComboBox example = new();
  private readonly CheckBox filled = new();
  private readonly CheckBox descending = new();
  private readonly CheckBox down = new();
  private readonly Slider zoom = new();
  private readonly ComboBox tool = new();
  private readonly ProgressBar progress = new();
  private readonly Button cancel = new();
  private DesktopSettings? settings;
  private string? path;
  /// <summary>
  /// Id of the primary selected object, or empty. Whenever the selection is synced, it is kept as
  /// the last selected element in document order.
  /// </summary>
  private string selected = "";
  /// <summary>
  /// JSON of the document at the last save or load; Dirty compares against it. A document loaded
  /// without a source file stores an empty string, so it always counts as unsaved.
  /// </summary>
  private string saved = "";
  /// <summary>
  /// Pixel point where a line or box drag began. It is non-null only while drawing, and RequireLive
  /// treats a non-null value as a mouse operation in progress.
  /// </summary>
  private Point? start;
  /// <summary>
  /// True while code writes controls, so selection and combo box change handlers ignore changes the
  /// program makes itself.
  /// </summary>
  private bool syncing;
  /// <summary>
  /// Set while a long output, check or import job runs. Safe rejects actions, PointerDown returns
  /// early and RequireLive rejects AI edits while it is true.
  /// </summary>
  private bool busy;
  /// <summary>
  /// Cancellation source for the current long job; created at job start and disposed and nulled in
  /// each job's finally block.
  /// </summary>
  private CancellationTokenSource? outputCancel;
  private readonly System.Windows.Threading.DispatcherTimer recovery = new();
  private readonly System.Windows.Threading.DispatcherTimer renew = new();
  /// <summary>
  /// Path of the last PDF export or AI-saved copy.
  /// </summary>
  private string? lastOutput;
  private readonly HashSet<string> selection = new();
  /// <summary>
  /// Clones of the selected elements taken when a move or resize starts. Each pointer move is
  /// computed from these originals, so offsets never accumulate across events.
  /// </summary>
  private List<Element> gestureSource = new();
  /// <summary>
  /// Selection at gesture start; restored on cancel and used as the base for an additive marquee.
  /// </summary>
  private HashSet<string> gestureBefore = new();
  private Point gestureStart;
  /// <summary>
  /// Current gesture: "", "move", "resize" or "marquee". An empty string means no mouse operation
  /// is active.
  /// </summary>
  private string gesture = "";
  /// <summary>
  /// Name of the grabbed resize handle, such as "NW" or "E"; empty when the gesture is not a
  /// resize.
  /// </summary>
  private string resizeHandle = "";
  /// <summary>
  /// History revision at gesture start. If the revision differs later, the gesture is abandoned,
  /// because its clones no longer match the document.
  /// </summary>
  private long gestureRevision;
  private bool marqueeAdditive;
  private readonly ComboBox experienceChoice = new();
  private readonly TextBlock modeDescription = new();
  private readonly TextBlock licenceDescription = new();
  /// <summary>
  /// Control, feature name and base tooltip for each feature-gated control. RefreshFeatureAccess
  /// enables or disables each entry and adds the requirement to its tooltip.
  /// </summary>
  private readonly List<(Control Control, string Feature, string Tip)> featureControls = new();
  /// <summary>
  /// Production fields; the collection stays empty until BuildWorkflows runs, and several methods
  /// use that emptiness as a "not built yet" guard.
  /// </summary>
  private readonly Dictionary<string, TextBox> designFields = new();
  private readonly ComboBox designPage = new();
  private readonly ComboBox recordPreview = new();
  private readonly CheckBox useRecords = new();
  private readonly CheckBox cutStack = new();
  private readonly CheckBox snapObjects = new();
  private readonly CheckBox cropMarks = new();
  private readonly CheckBox registrationMarks = new();
  private readonly CheckBox jobSlug = new();
  private readonly TextBlock recordsSummary = new();
  private TabControl? workflowTabs;
  private TabItem? easyTab;
  private TabItem? businessTab;
  private TabItem? proTab;
  private TabItem? productionTab;
  /// <summary>
  /// False until InitialiseModes runs, so ApplyUsageMode ignores selection changes that happen
  /// while the tabs are still being built.
  /// </summary>
  private bool modesReady;

  /// <summary>
  /// Builds the menu, the bars, the tabs, the canvas and the inspector, then shows the starting
  /// document: the file given, else the invoice template, with an offer to reopen a recovery draft.
  /// The starting template counts as saved, so it is neither drafted for recovery nor asked about.
  /// </summary>
  public MainWindow(string? file)
  {
   History = new History(); saved = System.Text.Json.JsonSerializer.Serialize(Doc, Store.Json); settings = DesktopSettings.Load(Program.Root); liveDocumentId = Guid.NewGuid().ToString("N");
   Width = 1400; Height = 900; WindowStartupLocation = WindowStartupLocation.CenterScreen;
   var root = new DockPanel(); Content = root;
   var menu = new Menu(); DockPanel.SetDock(menu, Dock.Top); root.Children.Add(menu);
   var fileMenu = Menu(menu, "File");
   Item(fileMenu, "Open", Open); Item(fileMenu, "Save", () => Save()); Item(fileMenu, "Save as", () => Save(true)); Item(fileMenu, "Export PDF", () => _ = Export());
   Item(fileMenu, "Check", Check); Item(fileMenu, "Preview and print", Preview); Item(fileMenu, "Exit", Close);
   var edit = Menu(menu, "Edit"); Item(edit, "Undo", () => Undo(false)); Item(edit, "Redo", () => Undo(true));
   InitialiseAiSwitch(menu);
   // StartLive reads the remembered folder back from output-folder.txt.
   var outputFolder = Menu(menu, "AI output folder…"); outputFolder.ToolTip = "Choose the folder where AI save and export_pdf requests write their files.";
   outputFolder.Click += (_, _) => Safe(() =>
   {
    var choose = new OpenFolderDialog { Title = "Choose the AI output folder" }; if (choose.ShowDialog(this) != true) return;
    AutomationPaths.CheckLinks(choose.FolderName); Directory.CreateDirectory(Path.Combine(Program.Root, "Automation"));
    File.WriteAllText(Path.Combine(Program.Root, "Automation", "output-folder.txt"), choose.FolderName); LiveOutputFolder = choose.FolderName; SetStatus("AI output folder: " + LiveOutputFolder);
   });
   var bar = new DockPanel { Margin = new Thickness(8, 3, 8, 3) }; DockPanel.SetDock(bar, Dock.Bottom); root.Children.Add(bar);
   cancel.Content = "Cancel"; cancel.Visibility = Visibility.Collapsed; cancel.Click += (_, _) => outputCancel?.Cancel(); progress.Width = 180; progress.Margin = new Thickness(8, 0, 8, 0);
   DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(progress, Dock.Right); bar.Children.Add(cancel); bar.Children.Add(progress); bar.Children.Add(status);

   var tabs = new TabControl();
   var formTab = PanelTab(tabs, "Form");
   Heading(formTab, "START FROM A TEMPLATE");
   var specification = new TextBox { Text = "60 horizontal lines and 4 vertical lines", TextWrapping = TextWrapping.Wrap, ToolTip = "Specification for the custom grid template." };
   var templates = new (string Label, Func<FormDocument> Create)[] { ("Invoice · blank / calculated", Templates.Invoice), ("Order form · four copies", Templates.Order), ("Stock count · 60-line grid", Templates.GridExample), ("Order book · eight named copies", Templates.CopySetExample), ("Quotation", BusinessTemplates.Quotation), ("Delivery note · two copies", BusinessTemplates.Delivery), ("Job sheet · two copies", BusinessTemplates.JobSheet), ("Custom grid · from the specification below", () => Templates.FromSpecification(specification.Text)) };
   foreach (var (label, _) in templates) example.Items.Add(label);
   // The picker clears after each choice, so choosing the same template again loads it again and
   // a refused or cancelled choice is not left showing.
   example.SelectionChanged += (_, _) => { if (example.SelectedIndex < 0) return; var chosen = templates[example.SelectedIndex].Create; Dispatcher.InvokeAsync(() => example.SelectedIndex = -1); Safe(() => LoadDocument(PrepareExample(chosen()), null)); };
   formTab.Children.Add(example); formTab.Children.Add(specification);
   Heading(formTab, "FORM DETAILS");
   foreach (var (key, label) in new[] { ("Name", "Form name"), ("Code", "Form code"), ("Width", "Page width (mm)"), ("Height", "Page height (mm)"), ("Tax", "Tax (%)") }) Field(formTab, form, key, label, "");
   filled.Content = "Filled: show item amounts and calculated totals"; formTab.Children.Add(filled);
   Button(formTab, "Apply form details", ApplyForm, "Validate and apply the name, code, page size, tax and filled amounts as one Undo step.");
   Button(formTab, "Add identification at top", () => AddIdentity(false), "Add a {code} · {form} · No. {number} text object near the top.");
   Button(formTab, "Add identification at bottom", () => AddIdentity(true), "Add a {code} · {form} · No. {number} text object near the bottom.");
   Button(formTab, "Add logo / overlay…", Logo, "Place a PNG, JPEG or BMP image, keeping its proportions.");
   Heading(formTab, "GRID OF LINES");
   foreach (var (key, label, value) in new[] { ("Horizontal", "Horizontal lines (including boundaries)", "10"), ("Vertical", "Vertical lines (including boundaries)", "4"), ("Left", "Grid left (mm)", "15"), ("Top", "Grid top (mm)", "60"), ("Width", "Grid width (mm)", "180"), ("Height", "Grid height (mm)", "140") }) Field(formTab, grid, key, label, value);
   Button(formTab, "Add grid", () => Commit(d => d.Elements.AddRange(Templates.Grid(Int(grid, "Horizontal"), Int(grid, "Vertical"), Num(grid, "Left"), Num(grid, "Top"), Num(grid, "Width"), Num(grid, "Height")))), "Add evenly spaced lines as one Undo step.");
   var numbering = PanelTab(tabs, "Numbering");
   Heading(numbering, "NUMBER SEQUENCE");
   foreach (var (key, label) in new[] { ("Start", "Start number"), ("End", "End number (optional)"), ("Count", "Distinct form numbers"), ("Repeat", "Copies of each number"), ("Digits", "Minimum digits / leading zeros"), ("Step", "Increment"), ("Skip", "Skipped numbers (comma separated)"), ("Prefix", "Prefix"), ("Suffix", "Suffix"), ("Columns", "Forms across each sheet"), ("Rows", "Forms down each sheet") }) Field(numbering, seq, key, label, "");
   descending.Content = "Count down"; down.Content = "Fill each column first (down, then across)"; numbering.Children.Add(descending); numbering.Children.Add(down);
   Button(numbering, "Apply numbering", ApplySequence, "Validate and apply the numbering and sheet layout as one Undo step.");
   Button(numbering, "Continue numbering…", Continue, "Start the next run after the last number of this one.");
   Button(numbering, "Use unregistered numbering…", UseUnregisteredNumbering, "Adapt an older or custom-numbered project to plain numbers 1–100.");
   allowance.TextWrapping = summary.TextWrapping = TextWrapping.Wrap; allowance.Margin = summary.Margin = new Thickness(2, 10, 2, 4); numbering.Children.Add(allowance); numbering.Children.Add(summary);
   var data = PanelTab(tabs, "Data");
   Heading(data, "LINE ITEMS");
   Button(data, "Edit items…", Items, "Edit line item numbers, descriptions, quantities and rates.");
   Button(data, "Import items CSV…", ImportCsv, "Replace the line items from a Number,Description,Quantity,Rate CSV after a preview.");
   Button(data, "Export items CSV…", ExportCsv, "Save the line items as CSV.");
   copyNames.AcceptsReturn = true; copyNames.MinHeight = 150; copyNames.ToolTip = "One copy name per line, in print order."; copyPreview.ToolTip = "Choose which named copy the canvas previews.";
   BuildCopies(tabs);
   cropMarks.Content = "Crop marks"; registrationMarks.Content = "Registration marks"; jobSlug.Content = "Job slug"; cutStack.Content = "Cut and stack ordering"; snapObjects.Content = "Snap moves to whole millimetres"; useRecords.Content = "Use business records";
   foreach (var mode in Enum.GetValues<Experience>()) experienceChoice.Items.Add(FeatureAccess.Label(mode));
   experienceChoice.SelectedIndex = 0; experienceChoice.MinWidth = 110;
   BuildWorkflows(tabs, root, menu);
   var help = Menu(menu, "Help"); Item(help, "Help / F1", Help);
   var developer = Menu(help, "Developer API & integrations");
   Item(developer, "API reference", () => Guide("API.txt", "Developer API reference")); Item(developer, "Tool schemas (JSON)", () => Guide("API-TOOLS.json", "API tool schemas")); Item(developer, "Desktop AI prompt examples", () => Guide("AI-PROMPTS.txt", "Desktop AI prompt examples"));
   Item(help, "Registration & trials", () => Tell(FeatureAccess.Current().Description + "\n\n" + allowance.Text)); Item(help, "Send feedback…", Feedback);
   AddWebsiteIcon(root);

   var body = new Grid();
   foreach (var width in new[] { new GridLength(370), new GridLength(5), new GridLength(1, GridUnitType.Star), new GridLength(5), GridLength.Auto }) body.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
   body.Children.Add(tabs);
   foreach (int column in new[] { 1, 3 }) { var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Colour("#BCCDD9") }; Grid.SetColumn(splitter, column); body.Children.Add(splitter); }
   var canvas = new DockPanel(); Grid.SetColumn(canvas, 2); body.Children.Add(canvas);
   var tools = new WrapPanel { Margin = new Thickness(6) }; DockPanel.SetDock(tools, Dock.Top); canvas.Children.Add(tools);
   foreach (var name in new[] { "Select", "Line", "Box", "Text" }) tool.Items.Add(name);
   tool.SelectedIndex = 0; tool.MinWidth = 90; tool.ToolTip = "Select moves and resizes; Line and Box are drawn by dragging; Text is placed by clicking.";
   zoom.Minimum = .5; zoom.Maximum = 3; zoom.Value = 1; zoom.Width = 180; zoom.ToolTip = "Zoom"; zoom.Margin = new Thickness(12, 4, 0, 0);
   zoom.ValueChanged += (_, _) => { page.LayoutTransform = new ScaleTransform(zoom.Value, zoom.Value); Draw(); };
   tools.Children.Add(new TextBlock { Text = "Tool  ", VerticalAlignment = VerticalAlignment.Center }); tools.Children.Add(tool); tools.Children.Add(zoom);
   page.Margin = new Thickness(20); page.Focusable = true;
   canvas.Children.Add(new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Colour("#D5DEE6") });
   page.MouseLeftButtonDown += PointerDown; page.MouseMove += PointerMove; page.MouseLeftButtonUp += PointerUp;
   BuildInspector(body); Context(page); Context(objects);
   root.Children.Add(body);

   KeyDown += (_, e) => { if (e.Key == Key.F1) Safe(Help); else if (e.Key == Key.Escape) CancelSelectionGesture(); else if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBox) Safe(DeleteSelection); };
   // A failed save while closing keeps the window open.
   Closing += (_, e) => { e.Cancel = true; Safe(() => e.Cancel = !CanLeave()); };
   Closed += (_, _) => StopLive();
   recovery.Interval = TimeSpan.FromMinutes(1);
   recovery.Tick += (_, _) => { try { if (Dirty) { Directory.CreateDirectory(Path.GetDirectoryName(Recovery)!); Store.Save(Recovery, Doc); } } catch (Exception exception) { SetStatus("Recovery draft not saved: " + exception.Message); } };
   recovery.Start();
   renew.Interval = TimeSpan.FromHours(6); renew.Tick += (_, _) => _ = Renew(); renew.Start(); _ = Renew();
   Refresh(); InitialiseModes(); RestoreAiAutomation();
   if (file != null) Safe(() => LoadDocument(Store.Read(file), Path.GetFullPath(file)));
   else if (File.Exists(Recovery))
    Safe(() => { if (ReviewInteraction.Show(this, "An unsaved draft was recovered from the last session. Open it? No discards it.", "Recovered draft", MessageBoxButton.YesNo) == MessageBoxResult.Yes) LoadDocument(Store.Read(Recovery), null); else File.Delete(Recovery); });
  }

  /// <summary>
  /// Adds the AI switch and connection menu items and docks the AI status line. Content must
  /// already be a DockPanel, because the cast below throws otherwise.
  /// </summary>
  private void InitialiseAiSwitch(Menu menu)
  {
   aiSwitch = new MenuItem
   {
    Header = "Enable AI automation",
    IsCheckable = true,
    ToolTip = "Allow a connected AI to inspect and edit the form open in this window. Changes appear here and can be undone. Off revokes access. No paid AI service or trial starts."
   };
  AutomationProperties.SetName(aiSwitch, "Enable AI automation");
  // After a failure, the check mark is reset from the marker file rather than from the requested
  // state, so it shows what StartLive will actually honour.
  aiSwitch.Click += (_, _) =>
   {
    try { SetAiAutomation(aiSwitch.IsChecked); }
    catch (Exception exception)
    {
     aiSetupNote = exception.Message;
     aiSwitch.IsChecked = File.Exists(Path.Combine(Program.Root, "mcp.enabled"));
     UpdateLiveStatus();
     Tell("AI automation needs attention: " + exception.Message);
    }
   };
   menu.Items.Add(aiSwitch);
   var setup = new MenuItem
   {
    Header = "AI connection…",
    ToolTip = "Test local access and copy instructions for your AI chat."
   };
   setup.Click += (_, _) => ShowAiConnection();
   menu.Items.Add(setup);
   var root = (DockPanel)Content;
   DockPanel.SetDock(aiStatus, Dock.Top);
   root.Children.Add(aiStatus);
   // The check mark reflects only the marker file here; the live host itself is started by
   // RestoreAiAutomation.
   aiSwitch.IsChecked = File.Exists(Path.Combine(Program.Root, "mcp.enabled"));
   UpdateLiveStatus();
  }

  public void SetAiAutomation(bool enabled)
  {
   if (enabled)
   {
    Directory.CreateDirectory(Program.Root);
    Directory.CreateDirectory(LiveOutputFolder);
    // This runs before the marker is written, so an exception from the folder check leaves
    // automation off.
    AutomationPaths.CheckLinks(LiveOutputFolder);
    // The marker must exist before StartLive, which returns without doing anything when the file
    // is absent.
    File.WriteAllText(Path.Combine(Program.Root, "mcp.enabled"), "User enabled AI automation");
    StartLive();
    // StartLive catches its own errors and leaves liveHost null, so checking for null is the only
    // sign that the endpoint failed to start.
    if (liveHost == null) throw new InvalidOperationException("The live editor endpoint could not start.");
    try
    {
     // A client configuration failure only sets the note; the live endpoint stays enabled.
     AiClientSetup.ConfigureCodex(Environment.ProcessPath, LiveHost.SessionPath, null);
     aiSetupNote = "Codex configured. Use AI connection to test access or copy instructions for your chat.";
    }
    catch (Exception exception) { aiSetupNote = "Live editor ready; Codex setup needs attention: " + exception.Message; }
    SetStatus("AI automation enabled for this visible form. You can turn it off at any time.");
   }
   else
   {
    string marker = Path.Combine(Program.Root, "mcp.enabled");
    // The marker is deleted before the host stops, so every request path that checks the file
    // refuses access from this point on.
    if (File.Exists(marker)) File.Delete(marker);
    StopLive();
    aiSetupNote = "";
    SetStatus("AI automation is off. AI requests cannot read or change this form.");
   }
   if (aiSwitch != null) aiSwitch.IsChecked = enabled;
   UpdateLiveStatus();
  }
  private void UpdateLiveStatus()
  {
   // Three states: off with no note, off with a note ("needs attention"), or enabled, which also
   // shows the last call and any note.
   aiStatus.Text = liveHost == null
    ? aiSetupNote.Length > 0 ? "AI automation needs attention: " + aiSetupNote : "AI automation: Off"
    : "AI automation: Enabled locally · controls this open form · " + lastLiveCall + (aiSetupNote.Length > 0 ? " · " + aiSetupNote : "");
   aiStatus.ToolTip = "Local MCP connection. Only current-user clients with access to this profile can invoke it. No AI model or provider is bundled. External AI processing follows the connected client's account and permissions.";
  }
  private void RestoreAiAutomation()
  {
   // Re-enables automation at startup only when the marker survives from an earlier session. A
   // failure goes to the status line instead of a dialog.
   if (!File.Exists(Path.Combine(Program.Root, "mcp.enabled"))) return;
   try { SetAiAutomation(true); }
   catch (Exception exception) { aiSetupNote = exception.Message; UpdateLiveStatus(); }
  }

  public string LiveInstance => liveHost?.Instance ?? "";
  /// <summary>
  /// Starts at the legacy folder; StartLive replaces it with the remembered folder when
  /// output-folder.txt exists.
  /// </summary>
  public string LiveOutputFolder { get; private set; } = AutomationPaths.LegacyFolder();

  public void StartLive()
  {
   // Does nothing when a host already runs or the marker is missing, so calling it repeatedly is
   // harmless.
   if (liveHost != null || !File.Exists(Path.Combine(Program.Root, "mcp.enabled"))) return;
   try
   {
    string remembered = Path.Combine(Program.Root, "Automation", "output-folder.txt");
    // The remembered folder text is trimmed and resolved to a full path before any target path is
    // built from it.
    if (File.Exists(remembered)) LiveOutputFolder = Path.GetFullPath(File.ReadAllText(remembered).Trim());
    // HandleLiveRequest marshals UI work through the Dispatcher itself, so the host may invoke it
    // from any thread.
    liveHost = new LiveHost(HandleLiveRequest);
   }
   catch (Exception exception) { SetStatus("Live MCP could not start: " + exception.Message); }
  }
  public void StopLive()
  {
   liveHost?.Dispose();
   liveHost = null;
   // Receipts are cleared so a requestId from an earlier session cannot replay a stored reply.
   liveReceipts.Clear();
   lastLiveCall = "No AI request received yet.";
  }

  /// <summary>
  /// Turns the draft check's exception into a message for inspect and validate replies; an empty
  /// string means nothing typed is waiting to be applied.
  /// </summary>
  private string PendingLiveDraft()
  {
   try { RequireLiveDrafts(); return ""; }
   catch (Exception exception) { return exception.Message; }
  }

  /// <summary>
  /// True when the field cannot be parsed or differs from the value by more than 0.000501. The
  /// inspector shows values rounded by F to three decimals, so X = 12.34567 is shown as "12.346", a
  /// difference of 0.00033, which is not a draft; typing 12.35 differs by 0.0043 and is a draft.
  /// </summary>
  private static bool ObjectDraft(Dictionary<string, TextBox> fields, string key, double value) =>
   !double.TryParse(fields[key].Text, System.Globalization.NumberStyles.Float,
    CultureInfo.InvariantCulture, out double drafted) || Math.Abs(drafted - value) > .000501;

  private void RequireLiveDrafts()
  {
   RequireAppliedDrafts();
   // Group fields exist only while MultiProperties has built them; they are compared against the
   // live combined bounds of the selection.
   if (selection.Count>1 && element.ContainsKey("GroupX"))
   {
    var bounds=SelectionGeometry.Bounds(SelectedElements());
    if(ObjectDraft(element,"GroupX",bounds.X)||ObjectDraft(element,"GroupY",bounds.Y)||
     ObjectDraft(element,"GroupW",bounds.Width)||ObjectDraft(element,"GroupH",bounds.Height))
     throw new InvalidOperationException("Apply or undo the typed selection bounds before AI edits.");
   }
   var single=Doc.Elements.FirstOrDefault(e=>e.Id==selected);
   // The single-object inspector is recognised by its Text field, so these checks run only while
   // that layout is shown.
   if(single!=null&&selection.Count==1&&element.ContainsKey("Text"))
   {
    if(element["Text"].Text!=single.Text||element["Colour"].Text!=single.Colour||
     ObjectDraft(element,"X",single.X)||ObjectDraft(element,"Y",single.Y)||
     ObjectDraft(element,"W",single.W)||ObjectDraft(element,"H",single.H)||
     ObjectDraft(element,"FontSize",single.FontSize)||ObjectDraft(element,"Stroke",single.Stroke)||
     ObjectDraft(element,"Opacity",single.Opacity))
     throw new InvalidOperationException("Apply or undo the typed object properties before AI edits.");
    // Bold and lock check boxes are found by their caption text, so renaming either caption
    // silently drops that check.
    foreach(var checkBox in properties.Children.OfType<CheckBox>())
     if(checkBox.Content?.ToString()=="Bold text" && checkBox.IsChecked!=single.Bold ||
      checkBox.Content?.ToString()=="Lock object" && checkBox.IsChecked!=single.Locked)
      throw new InvalidOperationException("Apply the bold/lock properties before AI edits.");
    // The font box is found through its "property-feature" tag; its Text is compared so that a
    // typed, unlisted font also counts as a draft.
    var font=properties.Children.OfType<ComboBox>().FirstOrDefault(c=>c.Tag?.ToString()=="property-feature");
    if(font!=null && font.Text!=single.FontFamily)
     throw new InvalidOperationException("Apply the typed font before AI edits.");
   }
  }

  /// <summary>
  /// Check order: access enabled, same editor session, exact revision, editor idle, no pending
  /// drafts. For example, a client that inspected at revision 41 is rejected once the user's own
  /// edit makes the revision 42.
  /// </summary>
  private void RequireLive(JsonElement arguments)
  {
   if (liveHost is null || !File.Exists(Path.Combine(Program.Root, "mcp.enabled")))
    throw new InvalidOperationException("Live MCP access is disabled.");
   if (!arguments.TryGetProperty("expectedInstance", out var instance) ||
    instance.GetString() != liveHost.Instance)
    throw new InvalidOperationException("The editor session changed or expectedInstance is missing. Inspect the live editor again.");
   if (!arguments.TryGetProperty("expectedRevision", out var revision) ||
    revision.GetInt64() != History.Revision)
    throw new InvalidOperationException("Stale or missing expectedRevision. The visible form has changed; inspect it again.");
   // A disabled window is treated as a sign that a modal dialog is open; an active gesture or
   // line/box drag also blocks AI edits.
   if (busy || !IsEnabled || !string.IsNullOrEmpty(gesture) || start != null)
    throw new InvalidOperationException("The editor is busy, has an open modal dialog or a mouse operation in progress. Finish it before AI edits.");
   RequireLiveDrafts();
  }
  private int LivePage(JsonElement arguments)
  {
   // GetInt32 throws for non-integer input; the range check accepts only 0 to PageCount − 1.
   int page = arguments.GetProperty("pageIndex").GetInt32();
   if (page < 0 || page >= Doc.PageCount) throw new InvalidDataException("Design page does not exist. Inspect again.");
   return page;
  }
  private string LiveTarget(string? relative, string extension) => AutomationPaths.Target(LiveOutputFolder, relative, extension);

  /// <summary>
  /// Entry point for every live tool. connection_check and the UI tools run through
  /// Dispatcher.Invoke; validate, save and export_pdf take a snapshot on the UI thread and do their
  /// heavy work on a separate STA thread.
  /// </summary>
  public object HandleLiveRequest(string name, JsonElement args)
  {
   if (name == "connection_check")
    return Dispatcher.Invoke(() => { if (liveHost is null || !File.Exists(Path.Combine(Program.Root, "mcp.enabled"))) throw new InvalidOperationException("AI automation is off."); return new { application = "Vector Form Designer", version = Program.Version, status = "Local transport verified; this does not prove your chat is connected", instance = LiveInstance, revision = History.Revision }; });
   if (name=="validate")
   {
    // The document is cloned on the UI thread, and the findings are computed on a worker thread,
    // so the UI stays responsive. The reply carries the revision as it was when the snapshot was
    // taken.
    var snapshot=Dispatcher.Invoke(()=>{
     if(liveHost is null) throw new InvalidOperationException("Live access disabled.");
     return (Document:Store.Clone(Doc),History.Revision,LiveInstance,Draft:PendingLiveDraft());});
    List<string> findings=RunSta(()=>Layout.Findings(snapshot.Document));
    return new{instance=snapshot.LiveInstance,revision=snapshot.Revision,pendingDraft=snapshot.Draft,findings};
   }
   // Save and export do their own dispatching, because the file is written off the UI thread.
   if (name=="save"||name=="export_pdf") return LiveOutput(name,args);
   return Dispatcher.Invoke(()=>LiveOnUi(name,args));
  }
  /// <summary>
  /// Runs the action on a new background STA thread and blocks the caller until it finishes. Any
  /// exception from the action is rethrown on the calling thread.
  /// </summary>
  private static T RunSta<T>(Func<T> action)
  {
   T result=default!;Exception? error=null;
   var thread=new Thread(()=>{try{result=action();}catch(Exception e){error=e;}}){IsBackground=true};
   thread.SetApartmentState(ApartmentState.STA);thread.Start();thread.Join();
   if(error!=null) throw error;return result;
  }
  private object LiveOnUi(string name, JsonElement args)
  {
   if (liveHost is null || !File.Exists(Path.Combine(Program.Root, "mcp.enabled"))) throw new InvalidOperationException("Live access disabled.");
   // The call is recorded before validation, so rejected requests also appear in the status line.
   lastLiveCall = DateTime.Now.ToString("HH:mm:ss") + " · " + name;
   aiSetupNote = "";
   UpdateLiveStatus();
   // inspect needs no instance or revision. Its reply supplies the instance and revision that
   // later tools must echo back, plus a clone of the whole document.
   if (name == "inspect") return new { application = "Vector Form Designer", version = Program.Version, apiVersion = 1, mode = "live-editor", instance = LiveInstance, documentId = liveDocumentId, revision = History.Revision, filePath = path, dirty = Dirty, activePageIndex = Doc.EditorPage, selectedIds = selection.ToArray(), outputFolder = LiveOutputFolder, pendingDraft = PendingLiveDraft(), busy, licence = FeatureAccess.Current().Description, document = Store.Clone(Doc) };
   RequireLive(args);
   // The current page index is captured before the edit, so replace_document can keep the user on
   // the same page.
   int page=Doc.EditorPage;
   if(name=="select_objects")
   {
    int index=LivePage(args);
    string[] ids=args.GetProperty("ids").EnumerateArray().Select(x=>x.GetString()??"").ToArray();
    // Every Id is checked against the requested page before anything changes, so one unknown Id
    // leaves the selection untouched.
    if(ids.Any(id=>!Doc.GetElements(index).Any(e=>e.Id==id)))
     throw new InvalidDataException("Unknown object Id.");
    Doc.EditorPage=index;
    // The page switch and Refresh happen first, so SetSelection looks Ids up among the new page's
    // elements.
    selection.Clear();selected="";Refresh();
    SetSelection(ids);
    return new{instance=LiveInstance,revision=History.Revision,selectedIds=selection.ToArray()};
   }
   if (name == "replace_document")
   {
    FormDocument document = Store.Parse(args.GetProperty("document"));
    // Keeps the current page where it exists; for example, a user on index 2 whose new document
    // has 2 pages lands on index 1.
    document.EditorPage=Math.Min(page,document.PageCount-1);
    History.Replace(document, false);
    // The selection is cleared because Ids from the old document may not exist in the new one.
    selection.Clear();selected="";
   }
   else if (name == "undo" || name == "redo")
   {
    // Undo and redo pass the same instance and revision checks as edits, so a client cannot undo a
    // change it has not seen.
    if (name == "undo") History.Undo(); else History.Redo();
   }
   else if (name == "edit_elements" || name == "add_elements" || name == "delete_elements")
   {
    int index=LivePage(args);
    // All changes of one request go through a single History.Edit call, so the user sees them as
    // one undo step.
    History.Edit(d =>
    {
     var elements = d.GetElements(index);
     if (name == "edit_elements")
     {
      var edited=new HashSet<string>();
      foreach (var change in args.GetProperty("changes").EnumerateArray())
      {
       string id = change.GetProperty("id").GetString() ?? "";
       // The same Id may not appear twice in one request, which keeps the result independent of
       // change order.
       if(!edited.Add(id)) throw new InvalidDataException("Each object may appear once per edit.");
       int found = elements.FindIndex(e => e.Id == id);
       if (found < 0) throw new InvalidDataException("Object not found: " + id);
       var source = elements[found];
       var properties=change.GetProperty("properties");
       if(properties.ValueKind!=JsonValueKind.Object||!properties.EnumerateObject().Any())
        throw new InvalidDataException("Supply object properties.");
       // A locked object accepts only the exact payload {"Locked": false}. For example, {"Locked":
       // false, "X": 5} is rejected; the client must unlock, inspect again for the new revision,
       // then edit.
       if (source.Locked &&
        (properties.EnumerateObject().Count() != 1 ||
         !properties.TryGetProperty("Locked", out var unlocking) ||
         unlocking.ValueKind != JsonValueKind.False))
        throw new InvalidDataException("Object is locked. Unlock it explicitly in a separate step.");
       // Merges by serialising the element, overwriting only whitelisted properties and
       // deserialising again, so omitted properties keep their values and the serialiser checks
       // value types. Id is not on the list, so it cannot be changed.
       var merged = System.Text.Json.JsonSerializer.SerializeToNode(source, Store.Json)!;
       foreach (var property in properties.EnumerateObject())
       {
        if (!new[] { "Text", "X", "Y", "W", "H", "FontSize", "Bold", "Colour", "Stroke", "Opacity", "FontFamily", "Locked" }.Contains(property.Name))
         throw new InvalidDataException("Unsupported property: " + property.Name);
        // Changing the font needs the Fonts feature, matching the gated font box in the inspector.
        if(property.Name=="FontFamily") FeatureAccess.Require("Fonts");
        merged[property.Name] = JsonNode.Parse(property.Value.GetRawText());
       }
       elements[found] = System.Text.Json.JsonSerializer.Deserialize<Element>(merged, Store.Json)!;
      }
     }
     else if (name == "add_elements")
      foreach (var raw in args.GetProperty("elements").EnumerateArray())
      {
       // Each added element is gated by its kind and font before it is appended.
       Element e = System.Text.Json.JsonSerializer.Deserialize<Element>(raw, Store.Json) ?? throw new InvalidDataException("Missing element.");
       if(e.Kind=="QR" || e.Kind=="Code128") FeatureAccess.Require("Codes");
       if(e.Kind=="Pdf") FeatureAccess.Require("PDF");
       // Any family other than Arial counts as a font change and needs the Fonts feature.
       if(e.FontFamily!="Arial") FeatureAccess.Require("Fonts");
       // A fresh Id replaces any Id the client supplied, so added elements never collide with
       // existing ones.
       e.Id=Guid.NewGuid().ToString("N"); elements.Add(e);
      }
     else
     {
      var ids = args.GetProperty("ids").EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet();
      // The Id list must be non-empty and every Id must exist on the page; together with the lock
      // check below, nothing is removed unless every Id passes.
      if (ids.Count == 0 || ids.Any(id => !elements.Any(e => e.Id == id))) throw new InvalidDataException("Choose existing object Ids.");
      if(elements.Any(e=>ids.Contains(e.Id)&&e.Locked)) throw new InvalidDataException("Unlock the selected object before deleting it.");
      elements.RemoveAll(e => ids.Contains(e.Id));
     }
     // The editor moves to the edited page, so the user sees the change the AI made.
     d.EditorPage=index;
    });
   }
   else throw new InvalidDataException("Unknown live tool: " + name);
   // Every mutating tool ends with a full Refresh, which rewrites all draft fields from the new
   // revision.
   Refresh();SetStatus("AI / MCP · " + name + " applied to the visible form · Revision " + History.Revision + " · Undo is available.");
   return new { instance = LiveInstance, revision = History.Revision, documentId = liveDocumentId, activePageIndex = Doc.EditorPage, status = "Applied to the visible editor; Undo available" };
  }
  private object LiveOutput(string name, JsonElement args)
  {
   // requestId is required and must be 1–100 characters long; it is the idempotency key for this
   // save or export.
   string key = args.GetProperty("requestId").GetString() ?? "";
   if (key.Length < 1 || key.Length > 100) throw new InvalidDataException("Use a requestId of 1–100 characters.");
   // The fingerprint uses the raw argument text, so a retry must repeat the request byte for byte;
   // the same JSON with different spacing or key order counts as another request.
   string fingerprint = name + "|" + args.GetRawText();
   var previous=Dispatcher.Invoke(()=>liveReceipts.TryGetValue(key, out var receipt)?receipt:default);
   // A default tuple has a null Value, which means no earlier reply exists for this key.
   if(previous.Value!=null){if(previous.Key!=fingerprint)throw new InvalidOperationException("requestId was already used for another request.");return previous.Value;}
   // The checks, target resolution and busy flag all happen in one UI-thread step, so no user or
   // AI edit can slip in between the check and the snapshot.
   var snapshot=Dispatcher.Invoke(()=>{
    // The target is resolved inside the output folder with the extension forced to .vform or .pdf.
    RequireLive(args);string target=LiveTarget(args.GetProperty("path").GetString(),name=="save"?".vform":".pdf");
    if(name=="export_pdf") OutputPolicy.Check(Doc);
    busy=true;outputCancel=new CancellationTokenSource();
    // The job is cancelled automatically after 65 seconds.
    outputCancel.CancelAfter(TimeSpan.FromSeconds(65));
    cancel.Visibility=Visibility.Visible;progress.IsIndeterminate=true;
    SetStatus("AI / MCP · "+name+" from revision "+History.Revision+"…");
    return(Document:Store.Clone(Doc),History.Revision,LiveInstance,Target:target,outputCancel.Token);
   });
   try
   {
    // The file is written on an STA thread while this request thread waits; the UI thread stays
    // free and shows the indeterminate progress bar.
    RunSta(()=>{
     // A save checks for cancellation only before it starts writing.
     if(name=="save"){snapshot.Token.ThrowIfCancellationRequested();Store.Save(snapshot.Target,snapshot.Document);}
     else Layout.Pdf(snapshot.Target,snapshot.Document,null,snapshot.Token);
     return true;
    });
    return Dispatcher.Invoke(()=>{object response=new{instance=snapshot.LiveInstance,revision=snapshot.Revision,path=snapshot.Target,status=name=="save"?"Saved a copy of the visible document":"PDF saved; no printer job submitted"};
     // A receipt is stored only after success, so a failed or cancelled request can be retried
     // with the same requestId.
     liveReceipts[key]=(fingerprint,response);lastOutput=snapshot.Target;
     SetStatus("AI / MCP · "+(name=="save"?"Editable copy saved: ":"PDF saved: ")+snapshot.Target);
     lastLiveCall = DateTime.Now.ToString("HH:mm:ss") + " · " + name;
     aiSetupNote = "";
     UpdateLiveStatus();
     return response;
    });
   }
   finally
   {
    // The busy state is reset on the UI thread whether the job succeeded, failed or was cancelled.
    Dispatcher.Invoke(()=>{busy=false;cancel.Visibility=Visibility.Collapsed;progress.IsIndeterminate=false;outputCancel?.Dispose();outputCancel=null;});
   }
  }

  public History History { get; }
  private FormDocument Doc => History.Document;
  /// <summary>
  /// Recovery draft path; the draft is deleted after a successful save or when the user discards
  /// changes.
  /// </summary>
  private string Recovery => Path.Combine(Program.Root, "Recovery", "draft.vform");

  private async Task Renew()
  {
   // A refresh is attempted only when the cache holds a refresh token; failures are reported in
   // the status line and are not rethrown.
   try { if (LicensingClient.ReadCache().RefreshToken.Length > 0) await LicensingClient.Refresh(); }
   catch (Exception exception) { SetStatus("Registration refresh unavailable; existing signed rights retained where valid. " + exception.Message); }
  }
  /// <summary>
  /// Serialises the whole document on every call, image data included, and compares the result with
  /// the saved snapshot.
  /// </summary>
  private bool Dirty => saved != System.Text.Json.JsonSerializer.Serialize(Doc, Store.Json);
  private void SetStatus(string s) => status.Text = s;
  private void Tell(string s) => ReviewInteraction.Show(this, s, "Vector Form Designer", MessageBoxButton.OK);
  private static Brush Colour(string s) => (Brush)new BrushConverter().ConvertFromString(s)!;
  private static MenuItem Menu(ItemsControl m, string label) { var i = new MenuItem { Header = label }; m.Items.Add(i); return i; }
  private MenuItem Item(MenuItem parent, string label, Action a)
  {
   var item = new MenuItem
   {
    Header = label,
    ToolTip = label
   };
   item.Click += (_, _) => Safe(a); parent.Items.Add(item); return item;
  }
  /// <summary>
  /// Every button and menu action passes through here. Actions are refused while busy, and any
  /// exception, including parse errors thrown inside Commit lambdas, becomes a message dialog.
  /// </summary>
  private void Safe(Action a) { try { if (busy) throw new InvalidOperationException("Wait for output to finish, or cancel it first."); a(); } catch (Exception e) { Tell(e.Message); } }
  private Button Button(Panel p, string text, Action a, string tip)
  {
   var b = new Button
   {
    Content = text,
    ToolTip = tip,
    Padding = new Thickness(10, 7, 10, 7),
    Margin = new Thickness(3, 4, 3, 4),
    HorizontalContentAlignment = HorizontalAlignment.Left
   };
   AutomationProperties.SetName(b, text);
   b.Click += (_, _) => Safe(a); p.Children.Add(b); return b;
  }
  private static StackPanel PanelTab(TabControl tabs, string title)
  {
   var panel = new StackPanel { Margin = new Thickness(11) };
   tabs.Items.Add(new TabItem { Header = title, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
   return panel;
  }
  private static void Heading(Panel p, string s) => p.Children.Add(new TextBlock { Text = s, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Colour("#36566F"), Margin = new Thickness(2, 14, 0, 7), TextWrapping = TextWrapping.Wrap });
  private static void Text(Panel p, string s) => p.Children.Add(new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 10) });
  /// <summary>
  /// Registers the box under key; an existing entry with the same key is replaced, which is why
  /// inspector dictionaries are cleared before each rebuild.
  /// </summary>
  private static TextBox Field(Panel p, Dictionary<string, TextBox> fields, string key, string label, string value)
  {
   p.Children.Add(new TextBlock { Text = label, Margin = new Thickness(2, 6, 0, 3), TextWrapping = TextWrapping.Wrap });
   var box = new TextBox { Text = value, MinHeight = 27, Padding = new Thickness(4), ToolTip = label + ". Type an exact value; Apply validates the whole draft." };
   AutomationProperties.SetName(box, label);
   fields[key] = box; p.Children.Add(box); return box;
  }
  private static double Num(Dictionary<string, TextBox> fields, string key)
  {
   // Parses with the invariant culture and a float style that has no thousands separator, so "1,5"
   // fails. "NaN" and "Infinity" parse but are rejected as non-finite.
   if (!double.TryParse(fields[key].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v)) throw new InvalidDataException(key + ": enter a number using a decimal point.");
   return v;
  }
  /// <summary>
  /// Reuses Num and then requires a whole value in int range; "3.0" and "1e3" are accepted as 3 and
  /// 1000.
  /// </summary>
  private static int Int(Dictionary<string,TextBox> f,string key){double v=Num(f,key);if(v!=Math.Truncate(v)||v>int.MaxValue||v<int.MinValue)throw new InvalidDataException(key+": enter a whole number.");return(int)v;}

  /// <summary>
  /// Single path for UI edits: one History.Edit, then a full Refresh of every view.
  /// </summary>
  public void Commit(Action<FormDocument> edit) { History.Edit(edit); Refresh(); }
  private void Refresh()
  {
   // Writing fields and lists below raises change events; syncing makes their handlers ignore
   // them, and the finally block clears the flag even when something throws.
   syncing = true;
   try
   {
    // Every field is overwritten from the document, which discards unapplied typing; this is why
    // output commands first call RequireAppliedDrafts.
    form["Name"].Text = Doc.Name; form["Code"].Text = Doc.Code; form["Width"].Text = Doc.Width.ToString(CultureInfo.InvariantCulture); form["Height"].Text = Doc.Height.ToString(CultureInfo.InvariantCulture); form["Tax"].Text = Doc.TaxPercent.ToString(CultureInfo.InvariantCulture); filled.IsChecked = Doc.Filled;
    var n = Doc.Numbering; var values = new Dictionary<string, string> { { "Start", n.Start }, { "End", n.End }, { "Count", n.Count.ToString() }, { "Repeat", n.Repeat.ToString() }, { "Digits", n.Digits.ToString() }, { "Step", n.Step }, { "Skip", n.Skip }, { "Prefix", n.Prefix }, { "Suffix", n.Suffix }, { "Columns", n.Columns.ToString() }, { "Rows", n.Rows.ToString() } };
    foreach (var (k, v) in values) seq[k].Text = v;
    descending.IsChecked = n.Descending; down.IsChecked = n.DownFirst;
    objects.ItemsSource = Doc.Elements; SyncSelectionList();
    // Values() lists every copy. For example, 100 values with Repeat 4 are reported as 25 distinct
    // forms × 4 copies = 100. The sheet count is the highest slot sheet index plus one.
    var actual = n.Values(); double scale = Layout.Placement(Doc, 0, 0).Scale;
    summary.Text = $"{actual.Count / n.Repeat:N0} distinct forms × {n.Repeat} copies = {actual.Count:N0} form copies\n{Layout.Slots(Doc).Max(slot => slot.Sheet) + 1} output sheets · {Doc.PageCount} design pages · scale {scale:P1}\n" +
     string.Join(", ", actual.Take(12)) + (actual.Count > 12 ? " …" : "");
    // The title gains a trailing "*" while the document differs from its saved snapshot.
    Title = "Vector Form Designer " + Program.Version + " · " + Doc.Name + (Dirty ? " *" : "");
    RefreshCopies();
    RefreshWorkflows();
    Properties(); Draw();
    SetStatus(Doc.Elements.Count + " vector/image objects · Revision " + History.Revision + " · " + (path ?? "Unsaved example") + " · No printer job submitted.");
   }
   finally
   {
    syncing = false;
   }
  }
  private void Draw()
  {
   page.PageWidth = Doc.Width; page.PageHeight = Doc.Height;
   // The canvas previews the first numbering value with the chosen preview copy, editor page and
   // record, so tokens show real text while designing.
   page.Marks = Layout.Form(Doc, Doc.Numbering.Values()[0], 1, PreviewCopy,
    Doc.EditorPage, PreviewRecord);
   page.SelectedId = selected; page.SelectedIds=selection.ToHashSet();
   page.UiScale=zoom.Value; page.Refresh();
  }
  private void ApplyForm() => Commit(d =>
  {
   // Tax is parsed as a double and then cast to decimal; a parse error thrown here reaches the
   // user through Safe.
   d.Name = form["Name"].Text; d.Code = form["Code"].Text; d.Width = Num(form, "Width"); d.Height = Num(form, "Height"); d.TaxPercent = (decimal)Num(form, "Tax"); d.Filled = filled.IsChecked == true;
  });
  private void ApplySequence() => Commit(d =>
  {
   // Start, End and Step are trimmed; Skip, Prefix and Suffix keep their spaces. CutStack is
   // copied from the current document, because it is edited only in the Production tab.
   d.Numbering = new Sequence { Start = seq["Start"].Text.Trim(), End = seq["End"].Text.Trim(), Count = Int(seq, "Count"), Repeat = Int(seq, "Repeat"), Digits = Int(seq, "Digits"), Step = seq["Step"].Text.Trim(), Skip = seq["Skip"].Text, Prefix = seq["Prefix"].Text, Suffix = seq["Suffix"].Text, Columns = Int(seq, "Columns"), Rows = Int(seq, "Rows"), Descending = descending.IsChecked == true, DownFirst = down.IsChecked == true, CutStack=Doc.Numbering.CutStack };
   // The new sequence is validated against the registration state inside the same edit.
   OutputPolicy.Validate(d,OutputPolicy.Registered);
  });
  private void Continue()
  {
   // Only registered use may continue numbering; the confirmation below changes the sequence only
   // and does not print.
   if (!OutputPolicy.Registered) throw new InvalidDataException("Unregistered runs always start at 1. Registered users can continue custom numbering. Use Registration & trials for details.");
   string next = Doc.Numbering.NextStart();
   if (ReviewInteraction.Show(this, "Continue at " + next + "? Check that the previous run was actually produced. This clears the old end limit and changes the sequence only; it does not print.", "Continue numbering", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
    Commit(d => { d.Numbering.Start = next; d.Numbering.End = ""; });
  }
  private void Add(Element e)
  {
   // The selection is set to the new Id before Commit, so the Refresh inside Commit shows the new
   // object selected.
   selection.Clear();selection.Add(e.Id);selected=e.Id;
   Commit(d => d.Elements.Add(e));
  }
  /// <summary>
  /// The bottom variant sits 17 mm above the lower edge; the width is the page width minus 30 mm,
  /// never below 10 mm (210 mm page → 180 mm).
  /// </summary>
  private void AddIdentity(bool bottom) => Add(Templates.Text("{code} · {form} · No. {number}", 15, bottom ? Doc.Height - 17 : 6, Math.Max(10, Doc.Width - 30), 8, 9, false));
  private void Logo()
  {
   var d = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" }; if (d.ShowDialog(this) != true) return;
   string imageData = Images.Import(d.FileName);
   var source = Images.Decode(imageData);
   // The logo is at most 45 mm wide and keeps its pixel aspect ratio. A 100×400 px image on a
   // 210×148 mm page starts at 45×180 mm; 180 exceeds 118, so it becomes 29.5×118 mm.
   double width = Math.Min(45, Doc.Width - 30), height = width * source.PixelHeight / source.PixelWidth;
   if (height > Doc.Height - 30) { height = Doc.Height - 30; width = height * source.PixelWidth / source.PixelHeight; }
   Add(new Element(){ Kind="Image", Text=Path.GetFileName(d.FileName), ImageData=imageData, X=15, Y=15, W=width, H=height});
  }
  private void Properties()
  {
   // Several selected objects get the group inspector instead of per-object fields.
   if (selection.Count>1) { MultiProperties(); return; }
   UpdateInspector();
   properties.Children.Clear(); element.Clear();
   var selectedElement = Doc.Elements.FirstOrDefault(e => e.Id == selected);
   if (selectedElement == null) { Text(properties, "Select an object to edit its text, exact dimensions, colour or layer. Draw directly on the page using the Tool selector."); return; }
   Heading(properties, selectedElement.Kind.ToUpperInvariant());
   // Values are shown through F (at most three decimals); this rounding is why RequireLiveDrafts
   // uses a 0.0005 tolerance.
   foreach (var (label, key, value) in new[]{("Text / object label","Text",selectedElement.Text),("Left (mm)","X",F(selectedElement.X)),("Top (mm)","Y",F(selectedElement.Y)),("Width (mm)","W",F(selectedElement.W)),("Height (mm)","H",F(selectedElement.H)),("Font size (points)","FontSize",F(selectedElement.FontSize)),("Line width (mm)","Stroke",F(selectedElement.Stroke)),("Opacity (0–1)","Opacity",F(selectedElement.Opacity)),("Colour (#RRGGBB)","Colour",selectedElement.Colour)})
   { var box = Field(properties, element, key, label, value); if (key == "Text") { box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap; box.MinHeight = 55; } }
   var bold = new CheckBox { Content = "Bold text", IsChecked = selectedElement.Bold, Margin = new Thickness(3,10,0,5) }; properties.Children.Add(bold);
   // All fields are read inside one Commit, so the whole inspector applies as a single undo step.
   Button(properties, "Apply properties", () => Commit(d =>
   {
    var e = d.Elements.First(x => x.Id == selected);
    e.Text=element["Text"].Text;
    e.X=Num(element,"X");e.Y=Num(element,"Y");e.W=Num(element,"W");e.H=Num(element,"H");
    e.FontSize=Num(element,"FontSize");e.Stroke=Num(element,"Stroke");e.Opacity=Num(element,"Opacity");
    e.Colour=element["Colour"].Text;
    e.Bold=bold.IsChecked==true;
   }), "Validate and apply all selected-object properties as one Undo step.");
   Button(properties, "Shrink text to fit", Shrink, "Reduce text size to fit the frame, with a minimum of 6 points; does not change wording.");
   Button(properties, "Fit image proportionally", FitImage, "Preserve the original image aspect ratio inside the selected frame; no crop.");
   Button(properties, "Duplicate", Duplicate, "Make an independent editable copy.");
   Button(properties, "Delete", Delete, "Remove this object; Undo restores it.");
   Button(properties, "Bring to front", () => Layer(true), "Draw this object in front of all other elements.");
   Button(properties, "Send behind", () => Layer(false), "Draw this object behind other elements, useful for overlays.");
   Text(properties, "Tokens: {number}, {copy}, {copyIndex}, {form}, {code}, {page}, {formPage}, {pageCount}, {field:Column}, {subtotal}, {tax}, {total}.");
   AdvancedProperties(selectedElement);
  }
  private static string F(double n) => n.ToString("0.###", CultureInfo.InvariantCulture);
  /// <summary>
  /// Lowers the font size in 0.25 pt steps, to no less than 6 pt, until the text fits for every
  /// copy.
  /// </summary>
  private void Shrink() => Commit(d =>
  {
   var e = d.Elements.FirstOrDefault(e => e.Id == selected) ?? throw new InvalidDataException("Select text first.");
   if (e.Kind != "Text") throw new InvalidDataException("Select a text object.");
   // The longest numbering value is used as the worst case for {number}; each copy index is
   // checked because {copy} names differ in length.
   var number = d.Numbering.Values().OrderByDescending(n => n.Length).First();
   while (e.FontSize > 6 && !Fits()) e.FontSize = Math.Max(6, e.FontSize - .25);
   // If the text still does not fit at 6 pt, the exception ends the edit with the frame unchanged.
   if (!Fits()) throw new InvalidDataException("Cannot fit every active copy at a readable size. Increase the text frame; nothing changed.");
   // Line height is taken as 1.2 × font size and compared with the frame height converted from mm
   // to points (72/25.4). A 10 mm frame is 28.35 pt: two lines at 10 pt need 24 pt and fit, three
   // lines need 36 pt and do not.
   bool Fits() { for(int c=0;c<d.Numbering.Repeat;c++){var m=Layout.Form(d,number,1,c,d.EditorPage,PreviewRecord).First(x=>x.Id==selected);if(Layout.Lines(m).Count*m.FontSize*1.2>m.H*Layout.Pt)return false;}return true; }
  });
  /// <summary>
  /// Scales the frame to the image's pixel aspect ratio using the smaller ratio; a 60×40 mm frame
  /// with a 300×100 px image uses min(0.2, 0.4) = 0.2 and becomes 60×20 mm.
  /// </summary>
  private void FitImage() => Commit(d => { var e = d.Elements.FirstOrDefault(e => e.Id == selected) ?? throw new InvalidDataException("Select an image."); if (e.Kind != "Image") throw new InvalidDataException("Select an image."); var source = Images.Decode(e.ImageData); var scale = Math.Min(e.W / source.PixelWidth, e.H / source.PixelHeight); e.W = source.PixelWidth * scale; e.H = source.PixelHeight * scale; });
  private void Duplicate()=>DuplicateSelection();
  private void Delete()=>DeleteSelection();
  private void Layer(bool front)=>LayerSelection(front);
  private void Undo(bool redo)
  {
   // An active drag is dropped before undoing, so it cannot later apply clones of the old
   // revision.
   CancelSelectionGesture(false);
   if (redo) History.Redo(); else History.Undo(); Refresh();
  }
  private void Context(FrameworkElement target)
  {
   var menu = new ContextMenu();
   foreach (var (text, action) in new (string, Action)[] { ("Select all objects", SelectAllObjects), ("Clear selection", ClearSelection), ("Duplicate selected", Duplicate), ("Delete selected", Delete), ("Bring to front", () => Layer(true)), ("Send behind", () => Layer(false)), ("Undo", () => Undo(false)), ("Redo",()=>Undo(true)), ("Add text", () => Add(Templates.Text("Your text", 15, 35, 90, 7, 10, false))), ("Add logo / overlay…", Logo), ("Help / F1", Help) })
   { var item = new MenuItem { Header = text }; item.Click += (_, _) => Safe(action); menu.Items.Add(item); }
   target.ContextMenu = menu;
   // A right-button press selects the object under the pointer before the menu opens, so menu
   // actions apply to what was clicked.
   target.PreviewMouseRightButtonDown += (_, e) => { RightSelect(target,e);e.Handled = true; menu.PlacementTarget = target; menu.IsOpen = true; };
  }

  private bool CanLeave()
  {
   // Returns whether the caller may replace the document: Cancel stops, Yes saves (and stops if
   // the save dialog is cancelled), No discards and deletes the recovery draft.
   if (!Dirty) return true;
   var result = ReviewInteraction.Show(this, "Save changes to this editable form before continuing?", "Unsaved form", MessageBoxButton.YesNoCancel);
   if (result == MessageBoxResult.Cancel) return false;
   if (result == MessageBoxResult.Yes) return Save();
   if (File.Exists(Recovery)) File.Delete(Recovery);
   return true;
  }
  private bool Save(bool choose = false)
  {
   // A save dialog appears for "Save as" and for documents that have never been saved; the chosen
   // file then becomes the document path.
   if (choose || path == null)
   {
    var d = new SaveFileDialog { Filter = "Editable form / template|*.vform", FileName = Doc.Code + ".vform" };
    if (d.ShowDialog(this) != true) return false;
    Store.Save(d.FileName, Doc); path = d.FileName;
   }
   else Store.Save(path, Doc);
   // The saved snapshot is refreshed only after the file is written, so a failed write leaves the
   // document marked dirty.
   saved = System.Text.Json.JsonSerializer.Serialize(Doc, Store.Json);
   if (File.Exists(Recovery)) File.Delete(Recovery);
   Refresh(); return true;
  }
  private void Open()
  {
   var d = new OpenFileDialog { Filter = "Editable form / template|*.vform" };
   if (d.ShowDialog(this) == true) LoadDocument(Store.Read(d.FileName), d.FileName);
  }
  private void LoadDocument(FormDocument d, string? source)
  {
   // The incoming document is validated before the unsaved-changes prompt, so an invalid file
   // never asks the user to give up current work.
   d.Validate();
   if (!CanLeave()) return;
   History.Replace(d, true);
   // A new document Id is issued, so AI clients see that the document behind the revisions
   // changed.
   liveDocumentId=Guid.NewGuid().ToString("N");
   // Documents without a source file, such as imported PDFs, get an empty snapshot and count as
   // unsaved.
   path = source; saved = source == null ? "" : System.Text.Json.JsonSerializer.Serialize(Doc, Store.Json);
   selected = "";selection.Clear();Refresh();
  }
  private void Items()
  {
   var t = new DataTable(); foreach (var c in new[] { "Number", "Description", "Quantity", "Rate" }) t.Columns.Add(c);
   // The grid shows every existing item and at least 14 rows; the rest are placeholders numbered
   // 001, 002 and so on, with quantity 0.
   for (int i = 0; i < Math.Max(14, Doc.Items.Count); i++) { var item = i < Doc.Items.Count ? Doc.Items[i] : new Item { Number = (i + 1).ToString("D3"), Quantity = 0 }; t.Rows.Add(item.Number, item.Description, item.Quantity.ToString(CultureInfo.InvariantCulture), item.Rate.ToString(CultureInfo.InvariantCulture)); }
    ReviewInteraction.EditGrid(this, "Line items · quantities, rates and totals", t, table =>
   {
    var items = new List<Item>();
    // Only rows with a description are kept, so clearing a description removes that item.
    foreach (DataRow r in table.Rows) if (!string.IsNullOrWhiteSpace(r["Description"].ToString()))
      {
      // AllowDecimalPoint alone allows no sign, thousands separator or exponent, so "-1" and
      // "1,000" are rejected.
      if (!decimal.TryParse(r["Quantity"].ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var q) || !decimal.TryParse(r["Rate"].ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rate)) throw new InvalidDataException("Quantity and rate must be non-negative decimals using a point.");
       items.Add(new Item { Number = r["Number"].ToString() ?? "", Description = r["Description"].ToString() ?? "", Quantity = q, Rate = rate });
      }
    Commit(d => d.Items = items);
   });
  }
  private void ImportCsv()
  {
   var d = new OpenFileDialog { Filter = "CSV item data|*.csv" }; if (d.ShowDialog(this) != true) return;
   var items = Store.ReadItems(d.FileName);
   // The imported items are validated on a clone before the preview, so a bad file never reaches
   // the document.
   var candidate = Store.Clone(Doc); candidate.Items = items; candidate.Validate();
   if (ReviewInteraction.Show(this, $"Replace {Doc.Items.Count} items with {items.Count} reviewed rows?\n" + string.Join("\n", items.Take(8).Select(i => $"{i.Number} · {i.Description} · {i.Quantity} × {i.Rate:F2} = {i.Amount:F2}")) + "\nLayout, numbering and images are retained. Undo restores the old items.", "CSV import preview", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
    Commit(d => d.Items = items);
  }
  private void ExportCsv()
  {
   var d = new SaveFileDialog { Filter = "CSV item data|*.csv", FileName = Doc.Code + "-items.csv" };
   if (d.ShowDialog(this) == true) { Store.WriteItems(d.FileName, Doc); SetStatus("Item CSV saved: " + d.FileName); }
  }

  /// <summary>
  /// Starts the check without awaiting it; CheckAsync catches and reports its own exceptions.
  /// </summary>
  private void Check() => CheckAsync();
  private void Feedback() => DesktopFeedback.Show(
   this,
   "Vector Form Designer",
   Program.Version,
   Path.Combine(Program.Root, "Feedback"));
  private void Help() => Guide("HELP.txt", "Operator manual (English fallback)");
  private void Guide(string filename, string title)
  {
   var window = ReviewInteraction.Window(this, "Vector Form Designer · " + title, 850, 720);
   var root = new DockPanel { Margin=new Thickness(14) };
   var size = new Slider { Minimum=11, Maximum=26, Value=15, Width=180, ToolTip="Manual text size" };
   var search = new TextBox { Width=240, ToolTip="Search the manual; matching text is selected." };
   var top = new WrapPanel { Children={size,search} };
   DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
   // The manual is read from the application folder each time the window opens.
   var text = new TextBox { Text=File.ReadAllText(Path.Combine(AppContext.BaseDirectory,filename)), IsReadOnly=true,
    AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
    FontSize=15, BorderThickness=new Thickness(0) };
   root.Children.Add(text);
   size.ValueChanged+=(_,_)=>text.FontSize=size.Value;
   // Each keystroke selects the first case-insensitive match and scrolls to its line; an empty
   // search does nothing.
   search.TextChanged+=(_,_)=>{ if(search.Text.Length==0)return;var i=text.Text.IndexOf(search.Text,StringComparison.OrdinalIgnoreCase);
    if(i>=0){text.Select(i,search.Text.Length);text.ScrollToLine(text.GetLineIndexFromCharacterIndex(i));}};
   window.Content=root;window.Show();
  }

  private async Task Export()
  {
   if (busy) return;
   try
   {
    RequireAppliedDrafts();
    // The document is cloned and validated before the file dialog, so later edits cannot change
    // what is written.
    var snapshot = Store.Clone(Doc); snapshot.Validate(); OutputPolicy.Check(snapshot);
    var d = new SaveFileDialog { Filter = "Vector PDF|*.pdf", FileName = Doc.Code + "-numbered.pdf" };
    if (d.ShowDialog(this) != true) return;
    // Progress shows 0–95% while sheets render and reaches 100 only after the write completes.
    busy = true; outputCancel = new(); cancel.Visibility = Visibility.Visible; progress.Value = 0; SetStatus("Preparing PDF…");
    var done = new TaskCompletionSource();
    var thread = new Thread(() =>
    {
     // Progress is posted with BeginInvoke so rendering never waits on the UI; at sheet 50 of 200
     // the bar reads 50 × 95 / 200 = 23.75, shown as 24%.
     try { Layout.Pdf(d.FileName, snapshot, (n, m) => Dispatcher.BeginInvoke(() => { progress.Value = n * 95.0 / m; SetStatus($"Rendering PDF sheets {n:N0}/{m:N0} · {progress.Value:F0}% (final writing still pending)"); }), outputCancel.Token); done.SetResult(); }
     catch (Exception e) { done.SetException(e); }
    });
    // Awaiting the completion source frees the UI while the STA thread renders, and the method
    // continues on the UI thread afterwards.
    thread.SetApartmentState(ApartmentState.STA); thread.Start(); await done.Task;
    lastOutput = d.FileName; progress.Value = 100;
    SetStatus("PDF saved: " + lastOutput + " · Numbering start retained; use Continue when ready.");
   }
   catch (OperationCanceledException) { SetStatus("PDF cancelled. Existing destination retained; temporary output removed."); }
   catch (Exception e) { Tell(e.Message); }
   finally
   {
    busy = false; cancel.Visibility = Visibility.Collapsed; outputCancel?.Dispose(); outputCancel = null;
   }
  }
  private void Preview() => PreviewAsync();

  /// <summary>
  /// Shows the already validated draft in a non-modal window; Print receives the same draft, so
  /// what is printed matches what was previewed.
  /// </summary>
  private void ShowOutputPreview(FormDocument draft)
  {
   var slots = Layout.Slots(draft);
   // Slots are computed once; the sheet count is the highest sheet index plus one, and n is the
   // zero-based sheet on display.
   int count = slots.Max(s => s.Sheet) + 1, n = 0;
   var window = ReviewInteraction.Window(this, "Output sheet preview · vector forms", 950, 900);
   var root = new DockPanel(); window.Content = root;
   var controls = new WrapPanel { Margin = new Thickness(8) }; DockPanel.SetDock(controls, Dock.Top); root.Children.Add(controls);
   var output = new PageView { Guides = false, PageWidth = draft.SheetWidth, PageHeight = draft.SheetHeight };
   var info = new TextBlock { Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center };
   void Show()
   {
    output.Marks = Layout.Sheet(draft, slots.Where(s => s.Sheet == n));
    output.Refresh();
    info.Text = $"Sheet {n + 1} / {count} · {draft.SheetWidth:0.#} × {draft.SheetHeight:0.#} mm · design scale {Layout.Placement(draft, 0, 0).Scale:P1}";
   }
   Button(controls, "Previous", () => { n = Math.Max(0, n - 1); Show(); }, "Previous A4 output sheet.");
   Button(controls, "Next", () => { n = Math.Min(count - 1, n + 1); Show(); }, "Next A4 output sheet.");
   controls.Children.Add(info);
  Button(controls, "Print…", () => Print(draft),
   "Select printer, page range, copies and available driver settings. Nothing prints until you confirm the printer dialog.");
   var holder = new Viewbox { Child = output, Stretch = Stretch.Uniform, Margin = new Thickness(15) };
   root.Children.Add(holder); Show(); window.Show();
  }
  private void Print(FormDocument d)
  {
   OutputPolicy.Check(d);
   var dialog = new System.Windows.Controls.PrintDialog { UserPageRangeEnabled = true };
  // The media size is requested in 1/96-inch units (mm × 96/25.4) with the short side as width,
  // and orientation is set separately; a 297×210 mm sheet asks for 793.7×1122.5 units, Landscape.
  dialog.PrintTicket.PageMediaSize = new PageMediaSize(Math.Min(d.SheetWidth, d.SheetHeight) * Layout.Dip,
   Math.Max(d.SheetWidth, d.SheetHeight) * Layout.Dip);
  dialog.PrintTicket.PageOrientation = d.SheetWidth > d.SheetHeight ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
   if (dialog.ShowDialog() != true) return;
   // Unregistered output must use one driver copy; named copies come from the Copies tab instead.
   if (!OutputPolicy.Registered && (dialog.PrintTicket.CopyCount ?? 1) != 1)
    throw new InvalidDataException("Set printer copies to 1. Choose up to eight named copies per form in the Copies tab so numbering and copy labels remain correct.");
   var capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
   // Falls back to the document's sheet size when the driver reports no media size, and swaps the
   // sides for landscape before comparing.
   double sheetWidth = dialog.PrintTicket.PageMediaSize?.Width ?? d.SheetWidth * Layout.Dip,
    sheetHeight = dialog.PrintTicket.PageMediaSize?.Height ?? d.SheetHeight * Layout.Dip;
   if (dialog.PrintTicket.PageOrientation == System.Printing.PageOrientation.Landscape)
    (sheetHeight, sheetWidth) = (sheetWidth, sheetHeight);
   // The chosen stock must match within 3 units, about 0.8 mm, on each side.
   if (Math.Abs(sheetWidth - d.SheetWidth * Layout.Dip) > 3 || Math.Abs(sheetHeight - d.SheetHeight * Layout.Dip) > 3)
    throw new InvalidDataException("Select the matching sheet dimensions and orientation in printer settings. Check the Production tab and preview for the expected size.");
   // The imageable origins are in 1/96-inch units and are converted to mm for the message (x / 96
   // × 25.4).
   double originX = capabilities.PageImageableArea?.OriginWidth ?? 0,
    originY = capabilities.PageImageableArea?.OriginHeight ?? 0;
   // Cancelling this summary returns without submitting anything.
   if (ReviewInteraction.Show(this, $"Submit {d.Numbering.Values().Count / d.Numbering.Repeat:N0} distinct forms × {d.Numbering.Repeat} named copies ({d.Numbering.Values().Count:N0} impressions) at the previewed design scale to {dialog.PrintQueue.Name}?\n{d.SheetWidth:0.#} × {d.SheetHeight:0.#} mm output sheet; actual-size page output. Driver clipping margins start at {originX / 96 * 25.4:F1} mm left, {originY / 96 * 25.4:F1} mm top. Check your form fits those margins. Copies/trays/duplex follow your driver settings.\nThis submits to the Windows queue; physical completion is not confirmed.",
    "Review printer submission", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
   var pages = new FormPaginator(d, dialog, originX, originY);
   dialog.PrintDocument(pages, d.Name); SetStatus("Submitted to the Windows printer queue. Physical printing is unconfirmed; cancel submitted work in that queue if needed.");
  }

  /// <summary>
  /// Compares every draft field with the document and lists each group that differs. Output and
  /// check commands call this first, so they never run on values the user has not seen applied.
  /// </summary>
  private void RequireAppliedDrafts()
  {
   var changed=new List<string>();
   if(form["Name"].Text!=Doc.Name||form["Code"].Text!=Doc.Code||Different(form,"Width",Doc.Width)||Different(form,"Height",Doc.Height)||Different(form,"Tax",(double)Doc.TaxPercent)||filled.IsChecked!=Doc.Filled)
    changed.Add("Form details");
   Sequence n=Doc.Numbering;
   if(seq["Start"].Text!=n.Start||seq["End"].Text!=n.End||Different(seq,"Count",n.Count)||Different(seq,"Repeat",n.Repeat)||
    Different(seq,"Digits",n.Digits)||seq["Step"].Text!=n.Step||seq["Skip"].Text!=n.Skip||seq["Prefix"].Text!=n.Prefix||
    seq["Suffix"].Text!=n.Suffix||Different(seq,"Columns",n.Columns)||Different(seq,"Rows",n.Rows)||descending.IsChecked!=n.Descending||down.IsChecked!=n.DownFirst)
    changed.Add("Numbering");
   // Carriage returns are removed first, because a multi-line text box may hold CRLF while the
   // document's copy names are joined with LF.
   if(copyNames.Text.Replace("\r","")!=string.Join("\n",Doc.CopyNames)||copyCount.Text!=n.Repeat.ToString())
    changed.Add("Named copies");
   // Production fields are compared only after BuildWorkflows has created them.
   if(designFields.Count>0&&(Different(designFields,"SheetWidth",Doc.SheetWidth)||Different(designFields,"SheetHeight",Doc.SheetHeight)||
    cutStack.IsChecked!=n.CutStack||cropMarks.IsChecked!=Doc.CropMarks||registrationMarks.IsChecked!=Doc.RegistrationMarks||jobSlug.IsChecked!=Doc.JobSlug||
    Different(designFields,"MarkLength",Doc.MarkLength)||Different(designFields,"MarkOffset",Doc.MarkOffset)||Different(designFields,"MarkStroke",Doc.MarkStroke)||
    Different(designFields,"Margin",Doc.MultiUpMargin)||Different(designFields,"Gutter",Doc.Gutter)))
    changed.Add("Production settings");
   if(useRecords.IsChecked!=Doc.UseRecords)changed.Add("Record usage");
   if(changed.Count>0)
    throw new InvalidDataException("Apply the following draft edits before checking or producing the form: "+string.Join(", ",changed)+". Your typed values are retained.");
  }
  /// <summary>
  /// Unparsable text counts as different; the 1e-6 tolerance suits these fields, which show full
  /// ToString values, unlike the three-decimal inspector fields.
  /// </summary>
  private static bool Different(Dictionary<string,TextBox> fields,string key,double value)=>
   !double.TryParse(fields[key].Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var parsed)||Math.Abs(parsed-value)>1e-6;
  private static Task<List<string>> PreflightAsync(FormDocument document,CancellationToken token)
  {
   // RunContinuationsAsynchronously keeps code that awaits this task from running inline on the
   // worker thread that completes it.
   var finished=new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
   var thread=new Thread(()=>{try{finished.TrySetResult(Layout.Findings(document,token));}catch(Exception exception){finished.TrySetException(exception);}}){IsBackground=true};
   thread.SetApartmentState(ApartmentState.STA);thread.Start();return finished.Task;
  }
  private async Task CheckAsync()
  {
   if(busy)return;
   try
   {
    // Drafts are checked before busy is set, so a refused check leaves the editor free.
    RequireAppliedDrafts();busy=true;outputCancel=new();cancel.Visibility=Visibility.Visible;progress.IsIndeterminate=true;
    SetStatus("Checking every design page, data record and copy…");
    // Checks a clone, so editing during the check cannot change what is checked.
    var findings=await PreflightAsync(Store.Clone(Doc),outputCancel.Token);
    Tell(findings.Count==0?"Form, records, codes, ordering and finishing checks passed. This is a software check; physical printer/stock alignment remains separate.":
     string.Join("\n\n",findings));
   }
   catch(OperationCanceledException){SetStatus("Checking cancelled; form retained.");}
   catch(Exception exception){Tell(exception.Message);}
   finally{busy=false;progress.IsIndeterminate=false;cancel.Visibility=Visibility.Collapsed;outputCancel?.Dispose();outputCancel=null;}
  }
  private async Task PreviewAsync()
  {
   if(busy)return;
   try
   {
    // The output policy is checked on the clone before any work starts.
    RequireAppliedDrafts();var document=Store.Clone(Doc);OutputPolicy.Check(document);busy=true;outputCancel=new();
    cancel.Visibility=Visibility.Visible;progress.IsIndeterminate=true;
    SetStatus("Preparing the complete output preview…");
    var findings=await PreflightAsync(document,outputCancel.Token);
    // Any finding blocks the preview; the findings are shown together through the catch below.
    if(findings.Count>0)throw new InvalidDataException(string.Join("\n",findings));
    ShowOutputPreview(document);
   }
   catch(OperationCanceledException){SetStatus("Preview cancelled; form retained.");}
   catch(Exception exception){Tell(exception.Message);}
   finally{busy=false;progress.IsIndeterminate=false;cancel.Visibility=Visibility.Collapsed;outputCancel?.Dispose();outputCancel=null;}
  }

  // Multiple-object selection, arrangement and transform. Gestures operate on temporary clones and commit once.
  internal IReadOnlyCollection<string> SelectedObjects => selection;
  private List<Element> SelectedElements() => Doc.Elements.Where(e => selection.Contains(e.Id)).ToList();
  /// <summary>
  /// Drops Ids of deleted objects, restores the primary selection when nothing else is selected,
  /// picks the last selected element in document order as primary, and mirrors the selection into
  /// the list. Callers must have syncing set, or SelectionFromList would react.
  /// </summary>
  private void SyncSelectionList()
  {
   if (!ReferenceEquals(objects.ItemsSource, Doc.Elements)) objects.ItemsSource = Doc.Elements;
   selection.RemoveWhere(id => !Doc.Elements.Any(e => e.Id == id));
   if (selection.Count == 0 && selected.Length > 0 && Doc.Elements.Any(e => e.Id == selected)) selection.Add(selected);
   if (!selection.Contains(selected)) selected = Doc.Elements.LastOrDefault(e => selection.Contains(e.Id))?.Id ?? "";
   objects.SelectedItems.Clear();
   foreach (var element in Doc.Elements.Where(e => selection.Contains(e.Id))) objects.SelectedItems.Add(element);
  }
  internal void SetSelection(IEnumerable<string> ids)
  {
   selection.Clear();
   foreach (var id in ids) if (Doc.Elements.Any(e => e.Id == id)) selection.Add(id);
   selected = Doc.Elements.LastOrDefault(e => selection.Contains(e.Id))?.Id ?? "";
   // Saves and restores syncing, so this works both from Refresh, where the flag is already set,
   // and on its own.
   bool sync = syncing; syncing = true; try { SyncSelectionList(); } finally { syncing = sync; }
   Properties();Draw();
  }
  private void SelectionFromList()
  {if(syncing)return;selection.Clear();foreach(Element element in objects.SelectedItems.OfType<Element>())selection.Add(element.Id);selected=objects.SelectedItems.OfType<Element>().LastOrDefault()?.Id??"";Properties();Draw();}
  internal void SelectAllObjects()
  {CancelSelectionGesture(false);SetSelection(Doc.Elements.Where(e=>!e.Locked).Select(e=>e.Id));}
  private void ClearSelection()
  {CancelSelectionGesture(false);SetSelection(Array.Empty<string>());}
  /// <summary>
  /// Searches from the end of the list, which is the front-most drawn object; the tolerance is 4
  /// screen pixels in mm at the current zoom (zoom 2 → 4 / (3.78 × 2) ≈ 0.53 mm).
  /// </summary>
  private Element? HitMm(Point p)=>Doc.Elements.AsEnumerable().Reverse()
   .FirstOrDefault(e=>!e.Locked && SelectionGeometry.Hit(e,p,4/(Layout.Dip*zoom.Value)));
  private string? HitHandle(Point p)
  {
   var bounds=SelectionGeometry.Bounds(SelectedElements()); if(bounds.IsEmpty) return null;
   // Handles use a 6-pixel screen tolerance converted to mm the same way.
   double tolerance=6/(Layout.Dip*zoom.Value);
   return SelectionGeometry.Handles.FirstOrDefault(h=>(SelectionGeometry.Handle(bounds,h)-p).Length<=tolerance);
  }
  internal void BeginSelectionGesture(Point p,bool additive)
  {
   if(busy)return;
   // Records the selection, start point and revision, so the gesture can later be cancelled,
   // restored or rejected as stale.
   gestureBefore=selection.ToHashSet();gestureStart=p;gestureRevision=History.Revision;
   resizeHandle=HitHandle(p)??"";
   // Priority: a handle of the selection (resize, unless Shift is held), then an object (move),
   // then empty space (marquee).
   if(resizeHandle.Length>0 && !additive)
   {
    gesture="resize";gestureSource=SelectedElements().Select(SelectionGeometry.Copy).ToList();return;
   }
   var hit=HitMm(p);
   if(hit!=null)
   {
    if(additive)
    {
     // Shift-clicking a selected object deselects it and starts no drag.
     var ids=selection.ToHashSet();if(!ids.Add(hit.Id)){ids.Remove(hit.Id);SetSelection(ids);gesture="";return;}
     SetSelection(ids);
    }
    else if(!selection.Contains(hit.Id)) SetSelection(new[]{hit.Id});
    gesture="move";gestureSource=SelectedElements().Select(SelectionGeometry.Copy).ToList();return;
   }
   // A marquee without Shift clears the selection first; with Shift it adds to the earlier
   // selection.
   gesture="marquee";marqueeAdditive=additive;if(!additive)SetSelection(Array.Empty<string>());
   page.Marquee=new Rect(p,p);page.InvalidateVisual();
  }
  private List<Element> GestureCandidate(Point p)
  {
   // Snapping rounds the drag delta, not the position, to whole mm, so offsets are preserved; a
   // delta of 3.4, 1.6 becomes 3, 2.
   if(snapObjects.IsChecked==true && FeatureAccess.Can("Precision"))
    p=new Point(gestureStart.X+Math.Round(p.X-gestureStart.X),gestureStart.Y+Math.Round(p.Y-gestureStart.Y));
   // Move and resize start from the clones taken at gesture start and are limited by the page
   // size.
   return gesture=="resize"?SelectionGeometry.Resize(gestureSource,resizeHandle,p,Doc.Width,Doc.Height):
    SelectionGeometry.Move(gestureSource,p.X-gestureStart.X,p.Y-gestureStart.Y,Doc.Width,Doc.Height);
  }
  internal void ContinueSelectionGesture(Point p)
  {
   if(gesture.Length==0)return;
   // A revision change during the drag cancels it, because the clones no longer match the
   // document.
   if(History.Revision!=gestureRevision){CancelSelectionGesture(false);SetStatus("The document changed; the mouse operation was cancelled.");return;}
   if(gesture=="marquee")
   {
    page.Marquee=new Rect(gestureStart,p);page.InvalidateVisual();return;
   }
   try
   {
    var changed=GestureCandidate(p).ToDictionary(e=>e.Id);
    // The preview replaces only the geometry of the dragged marks in a freshly built form; the
    // document is not touched until release.
    var marks=Layout.Form(Doc,Doc.Numbering.Values()[0],1,PreviewCopy,Doc.EditorPage,PreviewRecord).Select(m=>
     changed.TryGetValue(m.Id,out var e)?m with{X=e.X,Y=e.Y,W=e.W,H=e.H,FontSize=e.FontSize,Stroke=e.Stroke}:m).ToList();
    page.Marks=marks;page.InvalidateVisual();
    SetStatus($"{selection.Count} selected · drag preview only · release to apply once, Esc to cancel.");
   }catch(Exception exception){SetStatus(exception.Message+" Release cancels this invalid resize, or drag back to a valid size.");}
  }
  internal void FinishSelectionGesture(Point p)
  {
   if(gesture.Length==0){page.ReleaseMouseCapture();return;}
   string operation=gesture;
   try
   {
    if(History.Revision!=gestureRevision)throw new InvalidDataException("The document changed during the mouse operation. Select again before dragging.");
    if(operation=="marquee")
    {
     var box=new Rect(gestureStart,p);
     var result=marqueeAdditive?gestureBefore.ToHashSet():new HashSet<string>();
     // Only unlocked objects wholly inside the marquee are selected; an additive marquee adds them
     // to the earlier selection.
     foreach(var e in Doc.Elements) if(!e.Locked && box.Contains(new Rect(e.X,e.Y,e.W,e.H))) result.Add(e.Id);
     SetSelection(result);
     SetStatus($"{selection.Count} objects selected. Drag to move; corner handles resize proportionally; side handles stretch. Delete removes the selection.");
     return;
    }
    // Movement under 2 screen pixels is ignored so a plain click never commits; at zoom 1 a 0.5 mm
    // drift is about 1.9 px and is dropped.
    if((p-gestureStart).Length*Layout.Dip*zoom.Value>2)ApplySelectionGeometry(GestureCandidate(p));
   }
   finally
   {
    // The gesture state and mouse capture are always cleared, even when the commit throws.
    gesture="";gestureSource=[];page.Marquee=null;page.ReleaseMouseCapture();Draw();
   }
  }
  internal void CancelSelectionGesture(bool restore=true)
  {
   bool active=gesture.Length>0;gesture="";gestureSource=[];page.Marquee=null;page.ReleaseMouseCapture();
   // The earlier selection is restored only when a gesture was active and restore is requested.
   if(active && restore)SetSelection(gestureBefore); else Draw();
  }
  private void ApplySelectionGeometry(List<Element> changed)
  {
   var map=changed.ToDictionary(e=>e.Id);
   // Elements are replaced in place by Id, which keeps drawing order; stored copies keep the
   // document from sharing instances with the caller's list.
   Commit(d=>{for(int i=0;i<d.Elements.Count;i++)if(map.TryGetValue(d.Elements[i].Id,out var updated))d.Elements[i]=SelectionGeometry.Copy(updated);});
  }
  internal void DeleteSelection()
  {CancelSelectionGesture(false);var ids=selection.ToHashSet();if(ids.Count==0)return;
   // One locked object blocks the whole deletion.
   if(SelectedElements().Any(e=>e.Locked))throw new InvalidDataException("Unlock the selected objects before deleting them.");
   selection.Clear();selected="";Commit(d=>d.Elements.RemoveAll(e=>ids.Contains(e.Id)));}
  private void DuplicateSelection()
  {CancelSelectionGesture(false);var source=SelectedElements();if(source.Count==0)return;
   var bounds=SelectionGeometry.Bounds(source);
   // Copies are offset up to 2 mm right and down without crossing the page edge; with a 210 mm
   // page and a selection ending at 209 mm, the horizontal offset is 1 mm.
   var copies=SelectionGeometry.Move(source,Math.Min(2,Doc.Width-bounds.Right),Math.Min(2,Doc.Height-bounds.Bottom),Doc.Width,Doc.Height);
   // Copies get new Ids and become the selection, so a following action applies to them.
   foreach(var e in copies)e.Id=Guid.NewGuid().ToString("N");
   selection.Clear();foreach(var e in copies)selection.Add(e.Id);selected=copies[^1].Id;
   Commit(d=>d.Elements.AddRange(copies));}
  private void LayerSelection(bool front)
  {CancelSelectionGesture(false);var ids=selection.ToHashSet();if(ids.Count==0)return;
   // Selected elements keep their relative order; appending draws them last, on top, and inserting
   // at 0 draws them first, behind.
   Commit(d=>{var selected=d.Elements.Where(e=>ids.Contains(e.Id)).ToList();d.Elements.RemoveAll(e=>ids.Contains(e.Id));
    if(front)d.Elements.AddRange(selected);else d.Elements.InsertRange(0,selected);});}
  private void MultiProperties()
  {
   UpdateInspector();properties.Children.Clear();element.Clear();var bounds=SelectionGeometry.Bounds(SelectedElements());
   Heading(properties,$"{selection.Count} OBJECTS SELECTED");Text(properties,"Drag the selection to move it. Drag a corner handle to resize proportionally; side handles stretch the layout. Each completed operation is one Undo step.");
   Field(properties,element,"GroupX","Selection left (mm)",F(bounds.X));Field(properties,element,"GroupY","Selection top (mm)",F(bounds.Y));
   Field(properties,element,"GroupW","Selection width (mm)",F(bounds.Width));Field(properties,element,"GroupH","Selection height (mm)",F(bounds.Height));
   // The typed rectangle replaces the combined bounds, and every selected object is scaled into it
   // in one Commit.
   Button(properties,"Apply selection bounds",() => {var target=new Rect(Num(element,"GroupX"),Num(element,"GroupY"),Num(element,"GroupW"),Num(element,"GroupH"));
    ApplySelectionGeometry(SelectionGeometry.Transform(SelectedElements(),target,Doc.Width,Doc.Height));},
    "Apply exact group position and dimensions. Individual relative positions, images, text and line widths scale together; nonuniform dimensions stretch frames.");
   Button(properties,"Duplicate selection",DuplicateSelection,"Duplicate all selected objects in one step.");
   Button(properties,"Delete selection",DeleteSelection,"Delete all selected objects in one step. Undo restores them.");
   Button(properties,"Clear selection",ClearSelection,"Deselect objects without changing the form.");
  }
  private void RightSelect(FrameworkElement target,MouseButtonEventArgs e)
  {
   // Right-clicking an already selected object keeps a multi-selection, so context actions apply
   // to the whole group.
   if(ReferenceEquals(target,page))
   {var hit=HitMm(ToMm(e.GetPosition(page)));if(hit!=null&&!selection.Contains(hit.Id))SetSelection([hit.Id]);}
   else if(ItemsControl.ContainerFromElement(objects,e.OriginalSource as DependencyObject) is ListBoxItem item &&
    item.DataContext is Element element && !selection.Contains(element.Id))SetSelection([element.Id]);
  }
  /// <summary>
  /// Converts device-independent pixels to mm at 96 per inch (96 / 25.4 ≈ 3.78 per mm).
  /// </summary>
  private static Point ToMm(Point p)=>new(p.X/Layout.Dip,p.Y/Layout.Dip);
  private void PointerDown(object sender, MouseButtonEventArgs e)
  {
   if (busy) return;
   page.Focus();var position=e.GetPosition(page);
   // Tool indexes: 0 select, 1 line, 2 box, 3 text. Select starts a gesture, with Shift making it
   // additive.
   if (tool.SelectedIndex == 0) BeginSelectionGesture(ToMm(position),(Keyboard.Modifiers&ModifierKeys.Shift)!=0);
   else if (tool.SelectedIndex == 3) { Safe(() => Add(Templates.Text("Your text", Math.Clamp(position.X / Layout.Dip, 0, Doc.Width - 50), Math.Clamp(position.Y / Layout.Dip, 0, Doc.Height - 10), 50, 10, 10, false))); return; }
   else start = position;
   // Capturing the mouse keeps move and release events arriving when the pointer leaves the
   // canvas.
   page.CaptureMouse(); e.Handled = true;
  }
  private void PointerMove(object sender, MouseEventArgs e)
  {
   // While the button is up, the select tool only updates the cursor to show which handle lies
   // under the pointer.
   if (e.LeftButton == MouseButtonState.Pressed && tool.SelectedIndex == 0) ContinueSelectionGesture(ToMm(e.GetPosition(page)));
   else if(tool.SelectedIndex == 0)
   {
    string? handle=HitHandle(ToMm(e.GetPosition(page)));
    page.Cursor=handle is "NW" or "SE"?Cursors.SizeNWSE:handle is "NE" or "SW"?Cursors.SizeNESW:
     handle is "N" or "S"?Cursors.SizeNS:handle is "E" or "W"?Cursors.SizeWE:Cursors.Arrow;
   }
  }
  private void PointerUp(object sender, MouseButtonEventArgs e)
  {
   if (tool.SelectedIndex == 0) { Safe(() => FinishSelectionGesture(ToMm(e.GetPosition(page)))); return; }
   if (start == null) return;
   var a = start.Value; var b = e.GetPosition(page); start = null; page.ReleaseMouseCapture();
   Safe(() =>
   {
    // Drags of 3 pixels or less add nothing. The frame is built from the top-left of the two
    // corners, clamped to the page, and its size is cut to the space that remains.
    if (tool.SelectedIndex is 1 or 2 && (a - b).Length > 3)
    {
     double x=Math.Clamp(Math.Min(a.X,b.X)/Layout.Dip,0,Doc.Width),y=Math.Clamp(Math.Min(a.Y,b.Y)/Layout.Dip,0,Doc.Height);
     Add(new Element{Kind=tool.SelectedIndex==1?"Line":"Box",Text=tool.SelectedIndex==1?"Line":"Box",X=x,Y=y,
      W=Math.Min(Doc.Width-x,Math.Abs(a.X-b.X)/Layout.Dip),H=Math.Min(Doc.Height-y,Math.Abs(a.Y-b.Y)/Layout.Dip)});
    }
   });
  }

  // Usage modes change which guidance and tools are shown. They never grant or remove a licence.
  private string ModeFile=>Path.Combine(Program.Root,"Settings","usage-mode.json");
  /// <summary>
  /// Clamped to 0–3, so a SelectedIndex of -1 reads as Easy.
  /// </summary>
  internal Experience UsageMode=>(Experience)Math.Clamp(experienceChoice.SelectedIndex,0,3);
  /// <summary>
  /// With no record chosen (-1), record 0 is used.
  /// </summary>
  private int PreviewRecord=>Math.Max(0,recordPreview.SelectedIndex);
  private Button FeatureButton(Panel parent,string caption,string feature,Action action,string tip)
  {
   // The feature is checked again at click time, not only through the disabled state.
   var button=Button(parent,caption,()=>{FeatureAccess.Require(feature);action();},tip);
   featureControls.Add((button,feature,tip));ToolTipService.SetShowOnDisabled(button,true);return button;
  }
  private void Gate(Control control,string feature,string tip)
  {featureControls.Add((control,feature,tip));ToolTipService.SetShowOnDisabled(control,true);}
  internal void RefreshFeatureAccess(LicenceAccess? display=null)
  {
   // An explicit access value lets the controls show another licence state; by default the current
   // one is used.
   var access=display??FeatureAccess.Current();
   licenceDescription.Text=access.Description+" · interface mode does not grant a licence";
   foreach(var(control,feature,tip)in featureControls)
   {
    bool permitted=FeatureAccess.Can(feature,access);control.IsEnabled=permitted;
    // A denied control's tooltip gains the minimum edition required and the current description.
    control.ToolTip=permitted?tip:tip+"\nRequires "+FeatureAccess.Label(FeatureAccess.Minimum(feature))+". Current: "+access.Description;
   }
  }
  internal void SetUsageMode(Experience mode,bool remember=false)
  {experienceChoice.SelectedIndex=(int)mode;if(modesReady)ApplyUsageMode(remember);}
  private void ApplyUsageMode(bool remember)
  {
   if(!modesReady)return;
   // Any active drag is cancelled and the earlier selection restored before the tabs change.
   CancelSelectionGesture();
   modeDescription.Text=UsageMode switch
   {
    Experience.Easy=>"Guided: choose a form → fill in details → check → print.",
    Experience.Business=>"Business: customers, calculations, departmental copies and reusable data.",
    Experience.Pro=>"Pro: precise design, fonts, multiple pages and alignment.",
    _=>"Pro+: PDF backgrounds, barcodes and production ordering."
   };
   workflowTabs!.SelectedItem=UsageMode switch
   {Experience.Easy=>easyTab,Experience.Business=>businessTab,Experience.Pro=>proTab,_=>productionTab};
   RefreshFeatureAccess();
   // The mode is stored when asked, or on every change when automatic saving is on.
   if(remember || settings?.AutomaticallySave==true)SaveUsageMode();
  }
  /// <summary>
  /// Stored as versioned JSON; LoadUsageMode accepts only version 1 with a mode of 0–3.
  /// </summary>
  private void SaveUsageMode()=>DesktopSettings.AtomicSave(ModeFile,new{Version=1,Mode=(int)UsageMode});
  private void LoadUsageMode()
  {
   try
   {
    if(File.Exists(ModeFile))
    {
     using var document=JsonDocument.Parse(File.ReadAllText(ModeFile));
     if(document.RootElement.GetProperty("Version").GetInt32()!=1)throw new InvalidDataException("Unsupported usage-mode preference.");
     int saved=document.RootElement.GetProperty("Mode").GetInt32();
     if(saved is <0 or>3)throw new InvalidDataException("Invalid usage mode.");
     // A missing file keeps the current index; any invalid content falls back to Easy in the catch
     // below.
     experienceChoice.SelectedIndex=saved;
    }
   }
   catch(Exception exception){SetStatus("Usage mode restored to Easy: "+exception.Message);experienceChoice.SelectedIndex=0;}
   ApplyUsageMode(false);
  }

  /// <summary>
  /// Requires tabs headed "Data" (with a ScrollViewer around a StackPanel), "Form" and "Numbering",
  /// which the lookups below find by exact header; it inserts the Start tab first and appends
  /// Design and Production.
  /// </summary>
  private void BuildWorkflows(TabControl tabs,DockPanel root,Menu menu)
  {
   workflowTabs=tabs;
   var horizontal=new DockPanel{Background=Colour("#E8F2F8"),Margin=new Thickness(0,0,0,1)};
   // The mode bar is inserted at index 1 of the root, after its first child.
   DockPanel.SetDock(horizontal,Dock.Top);root.Children.Insert(1,horizontal);
   var panel=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(10,5,5,5)};
   DockPanel.SetDock(panel,Dock.Left);horizontal.Children.Add(panel);
   panel.Children.Add(new TextBlock{Text="Usage mode  ",FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center});
   panel.Children.Add(experienceChoice);horizontal.Children.Add(modeDescription);
   var modesMenu=Menu(menu,"Modes");
   foreach(Experience mode in Enum.GetValues<Experience>())Item(modesMenu,FeatureAccess.Label(mode),()=>SetUsageMode(mode));
   Item(modesMenu,"Save this mode as my startup choice",SaveUsageMode);
   Item(modesMenu,"Mode and licence explanation",()=>Tell("All four interfaces remain visible/selectable. Interface choice changes guidance, never the document or licence. Tools outside a signed edition are greyed out with a reason. Active trials and existing full licences retain full tools. Unregistered use retains the agreed 1–100 numbers and eight named copies. New paid edition claims require server provisioning; this build changes no live pricing or service."));

   var start=new StackPanel{Margin=new Thickness(12)};easyTab=new TabItem{Header="Start",Content=new ScrollViewer{Content=start,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};tabs.Items.Insert(0,easyTab);
   Heading(start,"MAKE A FORM IN FIVE STEPS");
   Text(start,"Choose the level that suits your experience. You can change it at any time without losing your work.");
   Button(start,"1 · Choose a template",()=>tabs.SelectedItem=tabs.Items.OfType<TabItem>().First(t=>t.Header?.ToString()=="Form"),"Open the existing template selector and form details.");
   Button(start,"2 · Enter form details",()=>tabs.SelectedItem=tabs.Items.OfType<TabItem>().First(t=>t.Header?.ToString()=="Form"),"Set the name, identification and optional filled values; Apply keeps your changes.");
   Button(start,"3 · Set numbers and copies",()=>tabs.SelectedItem=tabs.Items.OfType<TabItem>().First(t=>t.Header?.ToString()=="Numbering"),"Choose how many distinct forms and matching copies you need. Numbering allowance is separate from interface mode.");
   Button(start,"4 · Check the whole job",Check,"Check every page, record, named copy and code before producing the job.");
   Button(start,"5 · Preview and print",Preview,"Review sheets, then explicitly choose a printer. No automatic print starts.");
   Button(start,"Save a PDF instead",()=>_=Export(),"Save the exact reviewed job to a PDF.");start.Children.Add(licenceDescription);
   businessTab=tabs.Items.OfType<TabItem>().First(t=>t.Header?.ToString()=="Data");
   var data=(StackPanel)((ScrollViewer)businessTab.Content).Content;
   Heading(data,"BUSINESS RECORDS");
   Text(data,"Import CSV columns such as Customer, Address, OrderID and Amount. A record is assigned to each distinct form number; matching copies use that same record.");
   FeatureButton(data,"Import business records CSV…","Records",ImportRecords,"Review CSV headers and sample records before replacing merge data.");
   FeatureButton(data,"Export business records CSV…","Records",ExportRecords,"Export literal column values and leading-zero identifiers; layout is kept separately in the project.");
   Gate(useRecords,"Records","Enable/disable variable data without deleting imported records.");data.Children.Add(useRecords);
   // Changing usage only flips the flag; imported records are kept either way.
   FeatureButton(data,"Apply record usage","Records",()=>Commit(d=>d.UseRecords=useRecords.IsChecked==true),"Change record usage explicitly. Insufficient data blocks output without truncating the run.");
   data.Children.Add(recordsSummary);data.Children.Add(recordPreview);
   recordPreview.ToolTip="Choose the record shown on the design canvas; output uses all records required by Count.";
   // The preview record changes only the canvas, so it redraws without an edit.
   recordPreview.SelectionChanged+=(_,_)=>{if(!syncing)Draw();};
   FeatureButton(data,"Add a record field…","Records",AddMergeField,"Choose a CSV column to place as editable {field:Column} text.");
   var design=PanelTab(tabs,"Design");proTab=tabs.Items.OfType<TabItem>().Last();
   Heading(design,"PRECISION DESIGN");
   design.Children.Add(snapObjects);Gate(snapObjects,"Precision","Round mouse move deltas to 1 mm while preserving relative spacing.");
   foreach(string align in new[]{"Left","Centre","Right","Top","Middle","Bottom"}) FeatureButton(design,"Align "+align,"Precision",()=>ApplySelectionGeometry(Production.Align(SelectedElements(),align)),"Align selected objects within their combined bounds as one Undo step.");
   FeatureButton(design,"Equal horizontal gaps","Precision",()=>ApplySelectionGeometry(Production.Distribute(SelectedElements(),true)),"Distribute at least three objects with equal horizontal gaps.");
   FeatureButton(design,"Equal vertical gaps","Precision",()=>ApplySelectionGeometry(Production.Distribute(SelectedElements(),false)),"Distribute at least three objects with equal vertical gaps.");
   Heading(design,"DESIGN PAGES");design.Children.Add(designPage);designPage.ToolTip="Switch the design page without editing form content. Every output copy includes all design pages.";
   // Switching pages writes EditorPage directly instead of through History.Edit, so it is not an
   // undo step, and it clears the selection because Ids belong to one page.
   designPage.SelectionChanged+=(_,_)=>{if(syncing||designPage.SelectedIndex<0)return;CancelSelectionGesture(false);Doc.EditorPage=designPage.SelectedIndex;selection.Clear();selected="";Refresh();};
   FeatureButton(design,"Add continuation page","Pages",()=>AddDesignPage(false),"Create a continuation page with form/copy/page identification.");
   FeatureButton(design,"Duplicate current page","Pages",()=>AddDesignPage(true),"Copy current artwork to a new design page with independent object identities.");
   FeatureButton(design,"Delete current page","Pages",DeleteDesignPage,"Remove this design page in one Undo step; at least one page must remain.");
   var production=PanelTab(tabs,"Production");productionTab=tabs.Items.OfType<TabItem>().Last();
   Heading(production,"OUTPUT SHEET");
   Field(production,designFields,"SheetWidth","Sheet width (mm)","210");Field(production,designFields,"SheetHeight","Sheet height (mm)","297");
   FeatureButton(production,"A4 · 210 × 297 mm","Precision",()=>SetSheet(210,297),"Set an A4 portrait output sheet.");
   FeatureButton(production,"A3 · 297 × 420 mm","Precision",()=>SetSheet(297,420),"Set an A3 portrait output sheet.");
   FeatureButton(production,"SRA3 · 320 × 450 mm","Production",()=>SetSheet(320,450),"Create a 320 × 450 mm PDF without a printer driver. Direct printing checks the selected copier stock.");
   FeatureButton(production,"Letter · 215.9 × 279.4 mm","Precision",()=>SetSheet(215.9,279.4),"Set a US Letter output sheet.");
   FeatureButton(production,"Apply custom sheet","Precision",()=>SetSheet(Num(designFields,"SheetWidth"),Num(designFields,"SheetHeight")),"Use 50–500 mm sheet dimensions. Printer driver stock must match.");
   production.Children.Add(cutStack);Gate(cutStack,"Production","Arrange sheets so sequential piles result when slots are cut and stacked in reading order.");
   FeatureButton(production,"Apply production ordering","Production",()=>Commit(d=>d.Numbering.CutStack=cutStack.IsChecked==true),"Apply cut-and-stack to the actual slot mapping; preview and output plan show the resulting order.");
   Heading(production,"FINISHING MARKS AND SPACING");
   production.Children.Add(cropMarks);production.Children.Add(registrationMarks);production.Children.Add(jobSlug);
   Gate(cropMarks,"Production","Trim marks outside each placed form; no artificial bleed is generated.");
   Gate(registrationMarks,"Production","Crosshair targets in reserved outer sheet space.");
   Gate(jobSlug,"Production","Print form/job identification in the bottom reserved margin.");
   // These defaults are placeholders; RefreshWorkflows overwrites them with document values.
   foreach(var (key,label,defaultValue) in new[]{("MarkLength","Crop mark length (mm)","3"),("MarkOffset","Crop mark offset (mm)","1"),("MarkStroke","Mark line weight (mm)","0.15"),("Margin","Multiple-up outer margin (mm)","5"),("Gutter","Gutter between slots (mm)","5")})
   { var box=Field(production,designFields,key,label,defaultValue);Gate(box,"Production",label+". Marks reserve enough space to avoid adjacent forms."); }
   FeatureButton(production,"Apply finishing settings","Production",()=>Commit(d=>{
    d.CropMarks=cropMarks.IsChecked==true;d.RegistrationMarks=registrationMarks.IsChecked==true;d.JobSlug=jobSlug.IsChecked==true;
    d.MarkLength=Num(designFields,"MarkLength");d.MarkOffset=Num(designFields,"MarkOffset");d.MarkStroke=Num(designFields,"MarkStroke");
    d.MultiUpMargin=Num(designFields,"Margin");d.Gutter=Num(designFields,"Gutter");
   }),"Apply finishing marks and spacing as one Undo step. One-up forms require larger stock if there is no room for marks.");
   Heading(production,"EXISTING FORMS AND CODES");
   FeatureButton(production,"Import PDF as a new form…","PDF",()=>_=ImportPdf(),"Import up to 20 equal-size pages as locked backgrounds. PDF output retains source vectors; overlays stay editable.");
   FeatureButton(production,"Add Code 128…","Codes",()=>AddCode("Code128"),"Add a vector barcode from {number} or a CSV field. Code density is checked before output.");
   FeatureButton(production,"Add QR code…","Codes",()=>AddCode("QR"),"Add a vector QR code from literal text, number or CSV field. No URL is opened.");
   FeatureButton(production,"Export output plan CSV…","Production",ExportPlan,"Save actual sheet/slot/number/copy/page/record ordering for production review.");
   Text(production,"Review cut/stack and real stock on a short test run. Windows direct printing uses a raster proof for imported PDF backgrounds; export PDF preserves their vector content for production.");
   Gate(filled,"Calculations","Show filled invoice amounts and calculated totals.");
   Gate(form["Tax"],"Calculations","Set the operator-defined percentage tax; no jurisdiction lookup is supplied.");
   // Existing business buttons are gated by exact caption, so renaming them removes the gating.
   foreach(var b in Descendants<Button>(tabs).Where(b=>new[]{"Edit item calculations…","Edit items…","Import items CSV…","Export items CSV…"}.Contains(b.Content?.ToString())))
    Gate(b,"Calculations",b.ToolTip?.ToString()??"Business item calculations.");
   // The handler is attached last, after the mode controls exist; modesReady also blocks it until
   // InitialiseModes runs.
   experienceChoice.SelectionChanged+=(_,_)=>ApplyUsageMode(false);
  }
  private void InitialiseModes(){modesReady=true;LoadUsageMode();}
  private void RefreshWorkflows()
  {
   // Returns before BuildWorkflows has run, because the production fields do not exist yet.
   if(designFields.Count==0)return;
   designFields["SheetWidth"].Text=Doc.SheetWidth.ToString(CultureInfo.InvariantCulture);
   designFields["SheetHeight"].Text=Doc.SheetHeight.ToString(CultureInfo.InvariantCulture);
   cropMarks.IsChecked=Doc.CropMarks;registrationMarks.IsChecked=Doc.RegistrationMarks;jobSlug.IsChecked=Doc.JobSlug;
   foreach(var (key,value) in new[]{("MarkLength",Doc.MarkLength),("MarkOffset",Doc.MarkOffset),("MarkStroke",Doc.MarkStroke),("Margin",Doc.MultiUpMargin),("Gutter",Doc.Gutter)})designFields[key].Text=value.ToString(CultureInfo.InvariantCulture);
   cutStack.IsChecked=Doc.Numbering.CutStack;useRecords.IsChecked=Doc.UseRecords;
   // Page 0 is the main form; page i ≥ 1 takes its name from ExtraPages[i − 1].
   designPage.ItemsSource=Enumerable.Range(0,Doc.PageCount).Select(i=>i==0?"1 · Main form":$"{i+1} · {Doc.ExtraPages[i-1].Name}").ToArray();
   designPage.SelectedIndex=Doc.EditorPage;
   int record=Math.Max(0,recordPreview.SelectedIndex);
   recordPreview.ItemsSource=Enumerable.Range(0,Doc.Records.Count).Select(i=>$"Record {i+1} · "+string.Join(" · ",Doc.Records[i].Values.Take(2))).ToArray();
   // The previous preview record is kept when possible and clamped to the new count; with no
   // records the index is -1.
   recordPreview.SelectedIndex=Doc.Records.Count==0?-1:Math.Min(record,Doc.Records.Count-1);
   // Output uses one record per distinct form, so the count shown is values divided by Repeat.
   recordsSummary.Text=$"{Doc.Records.Count:N0} records · {Doc.RecordHeaders.Count} columns\nOutput uses the first {Doc.Numbering.Values().Count/Doc.Numbering.Repeat:N0} records when enabled.";
   RefreshFeatureAccess();
  }
  private void SetSheet(double w,double h)=>Commit(d=>{d.SheetWidth=w;d.SheetHeight=h;});
  private void AddDesignPage(bool duplicate)
  {
   FeatureAccess.Require("Pages");
   // Duplicating clones the current page's elements with new Ids; otherwise the new page gets two
   // text objects, a form/copy/number heading and a "Page X of Y" footer.
   Commit(d=>{var elements=duplicate?d.Elements.Select(e=>{var copy=SelectionGeometry.Copy(e);copy.Id=Guid.NewGuid().ToString("N");return copy;}).ToList():new List<Element>
    {Templates.Text("{form} · {copy} · {number}",5,5,d.Width-10,18,10,true),Templates.Text("Page {formPage} of {pageCount}",5,d.Height-12,d.Width-10,8,9,false)};
    // The editor moves to the new last page.
    d.ExtraPages.Add(new(){Name=duplicate?"Copied page":"Continuation",Elements=elements});d.EditorPage=d.PageCount-1;});
   selection.Clear();selected="";Refresh();
  }
  private void DeleteDesignPage()
  {
   FeatureAccess.Require("Pages");
   if(Doc.PageCount==1)throw new InvalidDataException("Keep at least one design page.");
   // Deleting page 0 promotes the first extra page's elements to primary. With 3 pages, deleting
   // index 0 leaves EditorPage at 0; deleting index 2 removes ExtraPages[1] and moves EditorPage
   // to 1.
   Commit(d=>{if(d.EditorPage==0){d.PrimaryElements=d.ExtraPages[0].Elements;d.ExtraPages.RemoveAt(0);}
    else d.ExtraPages.RemoveAt(d.EditorPage-1);d.EditorPage=Math.Min(d.EditorPage,d.PageCount-1);});
   selection.Clear();selected="";Refresh();
  }
  private void ImportRecords()
  {
   FeatureAccess.Require("Records");
   var open=new OpenFileDialog{Filter="CSV records|*.csv"};if(open.ShowDialog(this)!=true)return;
   var table=Production.ReadRecords(open.FileName);
   // The preview shows the headers and the first five rows, and nothing is imported unless OK is
   // chosen.
   if(ReviewInteraction.Show(this,$"Import {table.Rows.Count:N0} records with columns:\n{string.Join(", ",table.Headers)}\n\n"+
    string.Join("\n",table.Rows.Take(5).Select(r=>string.Join(" · ",r)))+
    "\n\nCount will use no more than the supplied records. All imported rows remain saved; unregistered output still follows 100 distinct forms × eight named copies.",
    "Business record preview",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;
   Commit(d=>Production.SetRecords(d,table));
  }
  private void ExportRecords()
  {
   FeatureAccess.Require("Records");
   var save=new SaveFileDialog{Filter="CSV records|*.csv",FileName=Doc.Code+"-records.csv"};
   if(save.ShowDialog(this)==true){Production.ExportRecords(save.FileName,Doc);SetStatus("Business records exported: "+save.FileName);}
  }
  private void AddMergeField()
  {
   FeatureAccess.Require("Records");
   if(Doc.RecordHeaders.Count==0)throw new InvalidDataException("Import business record columns first.");
   var window=ReviewInteraction.Window(this,"Place a record field",440,260);
   var panel=new StackPanel{Margin=new Thickness(18)};
   var fields=new ComboBox{ItemsSource=Doc.RecordHeaders,SelectedIndex=0};
   panel.Children.Add(fields);
   // Adds a text object holding the field token; the width is up to 90 mm, limited by the page.
   Button(panel,"Add selected field",()=>{Add(Templates.Text("{field:"+fields.SelectedItem+"}",5,5,Math.Min(90,Doc.Width-10),14,11,false));window.Close();},
    "Place an editable field from the selected CSV column.");
   window.Content=panel;window.ShowDialog();
  }
  private void AddCode(string kind)
  {
   FeatureAccess.Require("Codes");
   var window=ReviewInteraction.Window(this,"Add "+kind,500,300);
   var panel=new StackPanel{Margin=new Thickness(18)};
   Text(panel,"Use literal text, {number}, or a field such as {field:OrderID}. Codes are vectors; no web address is opened.");
   var input=new TextBox{Text="{number}",MinHeight=32};panel.Children.Add(input);
   // QR frames start at 30×30 mm and Code 128 frames at 80×20 mm, each limited to the page minus
   // 10 mm.
   Button(panel,"Add code",()=>{var element=new Element{Kind=kind,Text=input.Text,X=5,Y=5,W=Math.Min(kind=="QR"?30:80,Doc.Width-10),H=Math.Min(kind=="QR"?30:20,Doc.Height-10)};
    Add(element);window.Close();},"Place the code and move/resize it using the normal controls.");
   window.Content=panel;window.ShowDialog();
  }
  private async Task ImportPdf()
  {
   if(busy)return;
   try
   {
    FeatureAccess.Require("PDF");
    var open=new OpenFileDialog{Filter="PDF source|*.pdf"};if(open.ShowDialog(this)!=true)return;
    busy=true;outputCancel=new();cancel.Visibility=Visibility.Visible;progress.IsIndeterminate=true;
    SetStatus("Reading and rendering the selected PDF locally…");
    // Reading and inspecting both honour the shared cancellation token.
    var bytes=await File.ReadAllBytesAsync(open.FileName,outputCancel.Token);
    var pages=await PdfAssets.InspectAsync(bytes,outputCancel.Token);outputCancel.Token.ThrowIfCancellationRequested();
    var imported=ReviewInteraction.Show(this,$"Import all {pages.Count} equal-size pages as a new form? Yes imports all; No imports the first page; Cancel retains the current form. Existing unsaved work is checked before replacement. Imported backgrounds are locked; add editable objects above them.",
     "PDF import preview",MessageBoxButton.YesNoCancel);
    if(imported==MessageBoxResult.Cancel)return;
    // The new form starts with a single number.
    var document=new FormDocument{Name=Path.GetFileNameWithoutExtension(open.FileName),Code="PDF-FORM",Numbering=new Sequence{Count=1}};
    PdfAssets.Apply(document,bytes,pages,imported==MessageBoxResult.Yes);
    // LoadDocument asks about unsaved work first; if the user cancels there, the import is
    // dropped.
    LoadDocument(document,null);
   }
   catch(OperationCanceledException){SetStatus("PDF import cancelled; current form retained.");}
   catch(Exception exception){Tell(exception.Message);}
   finally{busy=false;progress.IsIndeterminate=false;cancel.Visibility=Visibility.Collapsed;outputCancel?.Dispose();outputCancel=null;}
  }
  private void ExportPlan()
  {
   // The output policy is checked before the save dialog opens.
   FeatureAccess.Require("Production");OutputPolicy.Check(Doc);
   var save=new SaveFileDialog{Filter="Production plan CSV|*.csv",FileName=Doc.Code+"-plan.csv"};
   if(save.ShowDialog(this)==true){Production.PlanCsv(save.FileName,Doc);SetStatus("Output plan exported: "+save.FileName);}
  }
  private void AdvancedProperties(Element e)
  {
   // The inspector is rebuilt on every selection change, so earlier font entries are removed
   // first; otherwise featureControls would keep growing with discarded controls.
   featureControls.RemoveAll(x=>x.Control.Tag?.ToString()=="property-feature");
   var font=new ComboBox{ItemsSource=Production.Fonts,SelectedItem=e.FontFamily,IsEditable=true,Text=e.FontFamily,MinHeight=28,Tag="property-feature"};
   Heading(properties,"FONT AND OBJECT ACCESS");properties.Children.Add(font);Gate(font,"Fonts","Select an installed font. Missing fonts are reported before output.");
   // The font box's Text is applied, so typed family names are accepted as well as listed ones.
   FeatureButton(properties,"Apply font","Fonts",()=>Commit(d=>d.Elements.First(x=>x.Id==selected).FontFamily=font.Text),"Apply the font as one Undo step.").Tag="property-feature";
   var locked=new CheckBox{Content="Lock object",IsChecked=e.Locked,Margin=new Thickness(3,8,0,5)};properties.Children.Add(locked);
   // The lock applies only through this button, which keeps it a separate undo step.
   Button(properties,"Apply object lock",()=>Commit(d=>d.Elements.First(x=>x.Id==selected).Locked=locked.IsChecked==true),"Locked objects remain in the object list but are excluded from canvas selection and movement. Unlock here before editing.");
   RefreshFeatureAccess();
  }
  public void ShowAiConnection()
  {
   var window=ReviewInteraction.Window(this,"Vector Form Designer — AI connection",780,610);
   var panel=new DockPanel{Margin=new Thickness(18)};
   var row=new WrapPanel();DockPanel.SetDock(row,Dock.Bottom);panel.Children.Add(row);
   var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12),
    Text=liveHost is null
     ? "AI automation is off. Turn on Enable AI automation to allow access."
     : "Enabled locally. A configured client is not proof that this chat has loaded the tools. " + lastLiveCall};
   DockPanel.SetDock(status, Dock.Top);
   panel.Children.Add(status);
   // Shows the handoff text built from the executable path; "Copy instructions" copies this exact
   // text.
   var text=new TextBox{Text=LiveCommand.Handoff(Environment.ProcessPath),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,
    VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
   panel.Children.Add(text);
   var test=new Button{Content="Test local connection",Margin=new Thickness(4),Padding=new Thickness(10)};
   test.Click+=async(_,_)=>{
    test.IsEnabled=false;status.Text="Testing local connection…";
    try{
     // The call runs on a pool thread, leaving the UI thread free to serve the Dispatcher.Invoke
     // that connection_check uses.
     await Task.Run(()=>LiveClient.Call(LiveHost.SessionPath,"connection_check",JsonSerializer.SerializeToElement(new{})));
     status.Text="Local connection verified. Your form was not changed. This tests the app API, not whether a particular chat has loaded it. "+lastLiveCall;
    }catch(Exception exception){status.Text="Connection needs attention: "+exception.Message;}
    finally{test.IsEnabled=true;}
   };row.Children.Add(test);
   row.Children.Add(ReviewInteraction.Button("Copy instructions for AI",()=>{
    Clipboard.SetText(text.Text);status.Text="Copied. Paste into your desktop AI chat, then add your form request.";}));
   row.Children.Add(ReviewInteraction.Button("Close",window.Close));
   window.Content=panel;window.Show();
  }

  private void AddWebsiteIcon(DockPanel root)
  {
   var home=new DockPanel{Margin=new Thickness(0,0,0,1)};
   // The icon is loaded from the Assets folder of the application directory.
   var icon=new Image{Source=new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory,"Assets","Form.png"))),Width=28,Height=28};
   var button=new Button{Content=icon,Padding=new Thickness(3),Margin=new Thickness(6,1,6,1),
    ToolTip="Open Bradelin · "+HomeUrl,Tag=HomeUrl};
   AutomationProperties.SetName(button,"Bradelin website");
   // Opens the fixed home address through the shell; on failure, a dialog shows the address to
   // copy.
   button.Click+=(_,_)=>{try{Process.Start(new ProcessStartInfo(HomeUrl){UseShellExecute=true});}
    catch(Exception exception){Tell("Could not open the website. Copy this address into your browser: "+HomeUrl+"\n"+exception.Message);}};
   DockPanel.SetDock(button,Dock.Left);home.Children.Add(button);
   var product=new TextBlock{Text="Vector Form Designer · Bradelin",VerticalAlignment=VerticalAlignment.Center,FontWeight=FontWeights.SemiBold};
   home.Children.Add(product);
   DockPanel.SetDock(home,Dock.Top);root.Children.Insert(1,home);
  }

  private void BuildCopies(TabControl tabs)
  {
   var copies=PanelTab(tabs,"Copies");
   Heading(copies,"ONE FORM · DIFFERENT DESTINATIONS");
   Text(copies,"Keep the same form and number on every copy. Give each copy its own purpose: Customer, Delivery, Sales, Accounts, and so on. Each copy can occupy a separate page or a slot on a multiple-up sheet.");
   Text(copies,"Copies of each number");AutomationProperties.SetName(copyCount,"Copies of each number (named sets)");copies.Children.Add(copyCount);
   Heading(copies,"COPY NAMES — ONE PER LINE");copies.Children.Add(copyNames);
   Button(copies,"Apply named copies",ApplyCopies,"Save names and copy count together. Add a copy-name object at the bottom if the form does not already contain one. Undo restores the previous setup.");
   Button(copies,"Add copy name at top",()=>AddCopyLabel(false),"Add an editable {copy} text object near the top. Each printed copy shows its own name.");
   Button(copies,"Add copy name at bottom",()=>AddCopyLabel(true),"Add an editable {copy} text object near the bottom. Move, resize and style it in Properties.");
   Heading(copies,"PREVIEW A COPY");copies.Children.Add(copyPreview);
   copyPreview.SelectionChanged+=(_,_)=>{if(!syncing)Draw();};
   Text(copies,"{copy} prints the chosen destination name. {copyIndex} prints 1, 2, 3… within the matching set. These are ordinary text objects: put them wherever you need them. Copies use the shared base layout; other content changes apply to the entire set.");
  }
  private void ApplyCopies()
  {
   // Copy names and count are applied together; the count must be 1–100 when registered and 1–8
   // otherwise.
   if(!int.TryParse(copyCount.Text,out int count))throw new InvalidDataException("Copies of each number: enter a whole number.");
   if(count<1||count>(OutputPolicy.Registered?100:8))throw new InvalidDataException(OutputPolicy.Registered?"Use 1–100 copies within the current 10,000-impression engine limit.":"The unregistered version allows 1–8 named copies of each form number.");
   // One name per line, with carriage returns removed; blank lines stay as entries.
   var names=copyNames.Text.Replace("\r","").Split('\n').ToList();
   Commit(d=>{d.CopyNames=names;d.Numbering.Repeat=count;
    // A bottom copy label is added only when no text object contains {copy} yet, all in the same
    // undo step.
    if(!d.Elements.Any(e=>e.Kind=="Text"&&e.Text.Contains("{copy}")))d.Elements.Add(CopyLabel(d,true));});
  }
  /// <summary>
  /// The bottom variant is placed 27 mm above the lower edge and spans the page width minus 30 mm.
  /// </summary>
  private static Element CopyLabel(FormDocument d,bool bottom)=>Templates.Text("{copy}",15,bottom?d.Height-27:6,d.Width-30,8,10,true);
  private void AddCopyLabel(bool bottom)=>Add(CopyLabel(Doc,bottom));
  private void RefreshCopies()
  {
   copyNames.Text=string.Join("\n",Doc.CopyNames);copyCount.Text=Doc.Numbering.Repeat.ToString();
   // The previous preview copy is kept and clamped to the new copy count.
   int old=Math.Max(0,copyPreview.SelectedIndex);
   copyPreview.ItemsSource=Enumerable.Range(0,Doc.Numbering.Repeat).Select(i=>$"{i+1} · {Doc.CopyName(i)}").ToArray();
   copyPreview.SelectedIndex=Math.Min(old,Doc.Numbering.Repeat-1);
   RefreshNumberingAccess();
  }
  /// <summary>
  /// Clamped to the copy count, so an unselected preview (-1) shows the first copy.
  /// </summary>
  private int PreviewCopy=>Math.Clamp(copyPreview.SelectedIndex,0,Doc.Numbering.Repeat-1);
  private void BuildInspector(Grid body)
  {
   editorBody=body;
   // The inspector lives in column 4 of the editor body, 330 px wide by default and never narrower
   // than 220 px.
   body.ColumnDefinitions[4].Width=new GridLength(330);body.ColumnDefinitions[4].MinWidth=220;
   var root=new DockPanel{Margin=new Thickness(10)};Grid.SetColumn(root,4);body.Children.Add(root);
   var heading=new DockPanel();DockPanel.SetDock(heading,Dock.Top);root.Children.Add(heading);
   var expand=new Button{Content="Expand",ToolTip="Widen the objects/properties panel. Click again to restore its usual width.",
    Padding=new Thickness(8,4,8,4),Margin=new Thickness(4,0,0,7)};DockPanel.SetDock(expand,Dock.Right);heading.Children.Add(expand);
   heading.Children.Add(new TextBlock{Text="OBJECTS & PROPERTIES",FontWeight=FontWeights.Bold,Margin=new Thickness(0,4,0,8),TextWrapping=TextWrapping.Wrap});
   // Widens to 480 px when the column is currently narrower than 450 px, and otherwise restores
   // 330 px.
   expand.Click+=(_,_)=>{bool wide=body.ColumnDefinitions[4].ActualWidth<450;body.ColumnDefinitions[4].Width=new GridLength(wide?480:330);expand.Content=wide?"Restore width":"Expand";};
   inspectorGrid.RowDefinitions.Add(new(){Height=new GridLength(objectShare,GridUnitType.Star),MinHeight=90});
   inspectorGrid.RowDefinitions.Add(new(){Height=new GridLength(7)});
   inspectorGrid.RowDefinitions.Add(new(){Height=new GridLength(1-objectShare,GridUnitType.Star)});root.Children.Add(inspectorGrid);
   objects.SelectionMode=SelectionMode.Extended;objects.DisplayMemberPath="DisplayLabel";
   objects.ClearValue(FrameworkElement.HeightProperty);objects.MinHeight=80;
   objects.HorizontalContentAlignment=HorizontalAlignment.Stretch;
   objects.ToolTip="Select an object to edit it below. Drag the divider to resize the list. Rules show their direction and position.";
   inspectorGrid.Children.Add(objects);
   objects.SelectionChanged+=(_,_)=>SelectionFromList();
   inspectorSplitter=new GridSplitter{Height=7,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch,
    ResizeDirection=GridResizeDirection.Rows,ResizeBehavior=GridResizeBehavior.PreviousAndNext,Background=Colour("#BCCDD9"),
    ToolTip="Drag up/down to resize the objects list and properties area."};
   Grid.SetRow(inspectorSplitter,1);inspectorGrid.Children.Add(inspectorSplitter);
   inspectorSplitter.DragCompleted+=(_,_)=>{var total=inspectorGrid.RowDefinitions[0].ActualHeight+inspectorGrid.RowDefinitions[2].ActualHeight;
    // Stores the list's share of the combined height after a drag, clamped to 0.15–0.8.
    if(total>0)objectShare=Math.Clamp(inspectorGrid.RowDefinitions[0].ActualHeight/total,.15,.8);};
   propertyScroll.Content=properties;Grid.SetRow(propertyScroll,2);inspectorGrid.Children.Add(propertyScroll);
   UpdateInspector();
  }
  private void UpdateInspector()
  {
   bool selectedObject=Doc.Elements.Any(e=>e.Id==selected);
   if(inspectorGrid.RowDefinitions.Count==0)return;
   // With an object selected, the list and properties share the height by objectShare and the
   // splitter shows; otherwise the list takes all the space and the properties row sizes to its
   // content.
   inspectorGrid.RowDefinitions[0].Height=new GridLength(selectedObject?objectShare:1,GridUnitType.Star);
   inspectorGrid.RowDefinitions[1].Height=new GridLength(selectedObject?7:0);
   inspectorGrid.RowDefinitions[2].Height=selectedObject?new GridLength(1-objectShare,GridUnitType.Star):GridLength.Auto;
   if(inspectorSplitter!=null)inspectorSplitter.Visibility=selectedObject?Visibility.Visible:Visibility.Collapsed;
  }
  private void RefreshNumberingAccess()
  {
   // Custom numbering fields are editable only with registration and the AdvancedNumbering
   // feature; otherwise they are read-only and greyed.
   bool open=OutputPolicy.Registered&&FeatureAccess.Can("AdvancedNumbering");
   foreach(var key in new[]{"Start","End","Digits","Step","Skip","Prefix","Suffix"})
   {seq[key].IsReadOnly=!open;seq[key].Background=open?Brushes.White:Colour("#EEF2F5");
   seq[key].ToolTip=open?key+": configurable numbering.":"Unregistered numbering is fixed to plain 1–100, start 1, increment 1. Registered users can customise it. An older/custom project retains its saved values until you choose Use unregistered numbering.";}
   descending.IsEnabled=open;
   RefreshFeatureAccess();
   allowance.Text=open?"Registered: flexible numbering; current engine maximum 10,000 form impressions/run.":
    "Unregistered: plain numbers 1–100 · up to 8 named copies each (800 form copies). Across/down changes sheet layout only. To adapt an older custom-numbered project, choose Use unregistered numbering.";
  }
  private void UseUnregisteredNumbering()
  {
   if(ReviewInteraction.Show(this,"Use start 1, no leading zeros, increment 1, no prefix/suffix/skips/end limit, up to 100 unique forms and eight copies? Layout, data and copy names are retained. This is one undoable change.","Use unregistered numbering",MessageBoxButton.OKCancel)==MessageBoxResult.OK)
    Commit(OutputPolicy.Normalise);
  }
  private static FormDocument PrepareExample(FormDocument document)
  {
   // Unregistered use normalises example numbering before the document is loaded.
   if(!OutputPolicy.Registered)OutputPolicy.Normalise(document);
   return document;
  }
  /// <summary>
  /// Walks the logical tree depth-first and returns every match, including matches nested inside
  /// other matches.
  /// </summary>
  private static IEnumerable<T> Descendants<T>(DependencyObject root) where T:DependencyObject{foreach(var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()){if(child is T item)yield return item;foreach(var nested in Descendants<T>(child))yield return nested;}}
 }
}
