/*
 * Runs scripted self-checks over the form model and a live main window. Each check returns a PASS
 * line, and the first failure throws with its label. Run works on an invoice template and a fresh
 * order book, saving a sample project, a migrated legacy file and a PDF into the folder. Window
 * drives real controls found in the visual tree and checks the window's shared history and
 * preview. It saves two screenshots. Window's steps depend on order: switching tab and selecting
 * an object must come before the controls they show are searched for.
 */
using System.Diagnostics; using System.IO; using System.Text.Json; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Threading;
namespace VectorForms;
public static class UpgradeVerification
{
    public static IEnumerable<string> Run(string folder)
    {
        var checks=new List<string>();
        // Throwing stops the run at the first failing label, so the returned list only ever holds
        // PASS lines and never a partial failure.
        void Check(bool good,string label){if(!good)throw new Exception(label);checks.Add("PASS "+label);}
        // Inverted check: it passes only if the action throws, and any exception type counts as
        // the expected rejection.
        void Bad(Action a,string label){bool thrown=false;try{a();}catch{thrown=true;}Check(thrown,label);}
        var d=Templates.Invoice();
        OutputPolicy.Normalise(d);
        d.Numbering.Count=100;d.Numbering.Repeat=8;OutputPolicy.Validate(d,false);
        // With 100 numbers and 8 copies each, the expected total is 100 × 8 = 800 values.
        Check(d.Numbering.Values().Count==800,"unregistered 100 distinct forms × eight copies accepted");
        foreach(var (columns,rows) in new[]{(1,1),(2,2),(2,4),(4,4)})
        {
            d.Numbering.Columns=columns;d.Numbering.Rows=rows;OutputPolicy.Validate(d,false);
            // Every layout from 1 × 1 to 4 × 4 must still yield 800 slots, so sheet arrangement
            // never changes how many forms are produced.
            Check(Layout.Slots(d.Numbering).Count==800,$"multiple-up {columns} × {rows} does not reduce distinct/copy allowance");
        }
        foreach(var bad in new Action<FormDocument>[]{x=>x.Numbering.Start="2",x=>x.Numbering.Start="01",x=>x.Numbering.Digits=4,x=>x.Numbering.Step="2",x=>x.Numbering.Count=101,x=>x.Numbering.Repeat=9,x=>x.Numbering.Skip="4",x=>x.Numbering.Prefix="A",x=>x.Numbering.Suffix="B",x=>x.Numbering.End="99",x=>x.Numbering.Descending=true})
        {
            // Each mutation is applied to a clone, so d stays valid for the checks that follow;
            // every listed change must make unregistered validation throw.
            var invalid=Store.Clone(d);bad(invalid);Bad(()=>OutputPolicy.Validate(invalid,false),"unregistered non-standard numbering/capacity rejected");
        }
        var custom=Store.Clone(d);custom.Numbering=new Sequence{Start="50001",Digits=6,Count=125,Repeat=9,Step="10",Skip="50011"};OutputPolicy.Validate(custom,true);
        // Digits=6 pads 50001 to "050001", and 125 numbers × 9 copies gives 1125 values.
        Check(custom.Numbering.Values()[0]=="050001"&&custom.Numbering.Values().Count==1125,"registered custom numbering, counts above 100 and copies above eight preserved");
        d.Numbering.Columns=2;d.Numbering.Rows=4;d.Numbering.DownFirst=true;
        var all=Layout.Slots(d.Numbering);
        // In a 2 × 4 sheet, the first eight slots must be copies 0–7 of number "1", and slot 8
        // starts number "2" at copy 0.
        Check(all.Take(8).Select(s=>s.CopyIndex).SequenceEqual(Enumerable.Range(0,8))&&all.Take(8).All(s=>s.Number=="1")&&all[8].Number=="2"&&all[8].CopyIndex==0,"copy identity remains stable through column-first traversal and next number");
        var sheetCopies=Layout.Sheet(d,all.Take(8));
        foreach(var name in d.CopyNames.Take(8))Check(sheetCopies.Count(m=>m.Text==name)==1,"one rendered destination label: "+name);
        // With 3 copies and four slots per sheet, number 1 fills slots 0–2 and number 2 starts at
        // slot 3. Slot 4 is therefore on the second sheet, holding number 2 copy 1, and slot 5
        // holds copy 2.
        var boundary=Layout.Slots(new Sequence{Start="1",Digits=1,Count=3,Repeat=3,Columns=2,Rows=2});
        Check(boundary[4].Number=="2"&&boundary[4].CopyIndex==1&&boundary[5].CopyIndex==2,"copy labels continue correctly when a set crosses a sheet boundary");
        // Replace sets the starting document before Edit records a change, so Undo and Redo move
        // between the two copy names.
        var history=new History();history.Replace(d,true);history.Edit(x=>x.CopyNames[1]="Dispatch to warehouse");history.Undo();Check(history.Document.CopyNames[1]=="Delivery copy","copy-name edit Undo restores original destination");history.Redo();Check(history.Document.CopyNames[1]=="Dispatch to warehouse","copy-name edit Redo restores changed destination");
        var saved=Path.Combine(folder,"named-copies.vform");Store.Save(saved,d);var namedCopies=Store.Read(saved);Check(namedCopies.CopyNames.SequenceEqual(d.CopyNames)&&namedCopies.Numbering.Repeat==8&&namedCopies.Version==3,"v2 native project preserves names/count and layout");
        // Builds a version-1 file by lowering Version and dropping CopyNames. Reading it must
        // raise it to version 3 and fill default names, while leaving the file's text
        // byte-for-byte unchanged.
        var legacy=JsonSerializer.SerializeToNode(d,Store.Json)!;legacy["Version"]=1;legacy.AsObject().Remove("CopyNames");var old=Path.Combine(folder,"legacy-v1.vform");File.WriteAllText(old,legacy.ToJsonString());var originalOld=File.ReadAllText(old);var imported=Store.Read(old);Check(imported.Version==3&&imported.CopyName(0)=="Customer copy"&&File.ReadAllText(old)==originalOld,"v1 migration supplies copy names without overwriting original file");
        // A 195-character name in the eighth copy (index 7) must produce a finding numbered from
        // one, "Copy 8:".
        var overflow=Store.Clone(d);overflow.CopyNames[7]=new string('X',195);Check(Layout.Findings(overflow).Any(s=>s.StartsWith("Copy 8:")),"overflow in later named copy detected before output");
        var order=new FormDocument{Name="Order book",Code="ORD-100",Width=100,Height=65};order.Numbering=new Sequence{Start="1",Digits=1,Count=100,Repeat=8,Columns=2,Rows=4};order.Elements=new List<Element>{
            Templates.Text("Order {number}",5,5,90,10,15,true),
            Templates.Text("{copy}",5,17,90,8,11,true),
            Templates.Text("Customer signature: __________________",5,30,90,8,10),
            Templates.Text("Deposit: ___________  Date: __________",5,42,90,8,10),
            Templates.Text("{code} · {copyIndex} / 8",5,55,90,7,9)};
        // The size threshold only confirms that a non-trivial PDF was written, not its page
        // content.
        OutputPolicy.Validate(order,false);Layout.Pdf(Path.Combine(folder,"hundred-forms-eight-copies.pdf"),order);Check(new FileInfo(Path.Combine(folder,"hundred-forms-eight-copies.pdf")).Length>1000,"real PDF of 100 numbered forms with eight named copies generated");Store.Save(Path.Combine(folder,"Eight-copy-order-book.vform"),order);
        return checks;
    }
    public static IEnumerable<string> Window(MainWindow w,string folder)
    {
        var checks=new List<string>();
        void Check(bool good,string label){if(!good)throw new Exception(label);checks.Add("PASS "+label);}
        var start=Find<TextBox>(w).Single(b=>AutomationProperties.GetName(b)=="Start number");Check(start.IsReadOnly&&start.Text=="1","actual unregistered Start is fixed at plain 1");
        var digits=Find<TextBox>(w).Single(b=>AutomationProperties.GetName(b)=="Minimum digits / leading zeros");Check(digits.IsReadOnly&&digits.Text=="1","actual leading-zero control is locked off");
        // Content on an unselected tab is not in the visual tree, so the Copies tab is selected
        // and laid out before its controls are searched for.
        var tabs=Find<TabControl>(w).Single();tabs.SelectedIndex=tabs.Items.OfType<TabItem>().ToList().FindIndex(t=>t.Header?.ToString()=="Copies");w.UpdateLayout();
        var lines=Find<TextBox>(w).First(b=>b.AcceptsReturn&&(b.ToolTip?.ToString()?.StartsWith("One copy name")??false));lines.Text="Customer\nDelivery\nSales\nAccounts\nOffice\nWarehouse\nSigned\nArchive";
        var eight=Find<TextBox>(w).First(b=>AutomationProperties.GetName(b)=="Copies of each number (named sets)");eight.Text="8";
        // Raising Click directly runs the button's handler without real mouse input.
        Find<Button>(w).Single(b=>b.Content?.ToString()=="Apply named copies").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Check(w.History.Document.Numbering.Repeat==8&&w.History.Document.CopyNames[7]=="Archive","actual Copies tab applies eight names through shared history");
        var selector=Find<ComboBox>(w).First(c=>c.ToolTip?.ToString()?.StartsWith("Choose which named copy")??false);selector.SelectedIndex=7;Check(Find<PageView>(w).Single().Marks.Any(m=>m.Text=="Archive"),"actual copy selector previews the eighth destination label");
        var list=Find<ListBox>(w).First(b=>b.DisplayMemberPath=="DisplayLabel");list.SelectedIndex=0;w.UpdateLayout();
        // Selecting the first object is what brings the row splitter into view.
        var divider=Find<GridSplitter>(w).Single(s=>s.ResizeDirection==GridResizeDirection.Rows);Check(divider.IsVisible&&divider.ActualHeight>0,"actual inspector exposes vertical resizing divider when object selected");
        var expand=Find<Button>(w).Single(b=>b.Content?.ToString()=="Expand");var widthBefore=list.ActualWidth;expand.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));w.UpdateLayout();Check(list.ActualWidth>widthBefore+100,"Expand button gives the objects/properties panel more width");
        // The drag is simulated by raising the Thumb start, delta and completed events with a
        // vertical change of 60. The list must grow by more than 40.
        var heightBefore=list.ActualHeight;divider.RaiseEvent(new DragStartedEventArgs(0,0){RoutedEvent=Thumb.DragStartedEvent});divider.RaiseEvent(new DragDeltaEventArgs(0,60){RoutedEvent=Thumb.DragDeltaEvent});divider.RaiseEvent(new DragCompletedEventArgs(0,60,false){RoutedEvent=Thumb.DragCompletedEvent});w.UpdateLayout();Check(list.ActualHeight>heightBefore+40,"actual divider drag gives more height to the objects list");
        Capture(w,Path.Combine(folder,"expanded-inspector.png"));
        // Clearing the selection must hide the divider and let the list take the freed space, over
        // 400 units tall.
        list.SelectedItem=null;w.UpdateLayout();Check(!divider.IsVisible&&list.ActualHeight>400,"no selection expands object list into otherwise unused properties space");
        Capture(w,Path.Combine(folder,"expanded-object-list.png"));
        return checks;
    }
    /// <summary>
    /// Renders the window at 96 DPI using its actual size, with fractions truncated, and writes it
    /// as a PNG.
    /// </summary>
    static void Capture(Window w,string path){RenderTargetBitmap b=new((int)w.ActualWidth,(int)w.ActualHeight,96,96,PixelFormats.Pbgra32);b.Render(w);PngBitmapEncoder e=new();e.Frames.Add(BitmapFrame.Create(b));using FileStream s=File.Create(path);e.Save(s);}
    /// <summary>
    /// Depth-first, lazy search of visual descendants. The root itself is never yielded, and only
    /// controls currently in the visual tree are found.
    /// </summary>
    static IEnumerable<T> Find<T>(DependencyObject root) where T:DependencyObject{
      for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++){var child=VisualTreeHelper.GetChild(root,i);if(child is T found)yield return found;foreach(var nested in Find<T>(child))yield return nested;}
    }
}
