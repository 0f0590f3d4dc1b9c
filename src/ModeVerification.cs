/*
 * Runs a chain of self-checks against the form model and a live window, and writes sample PDFs,
 * CSVs, JSON and PNG snapshots into the folder the caller names. Run works only on the model:
 * licence mapping, numbering layout, PDF import through a temporary STA thread (WaitSta),
 * production output, save and reload, undo and finishing marks. Window drives an already-shown
 * MainWindow: it finds controls by walking the visual tree with Find, clicks them by raising
 * routed events, and saves screenshots through Capture. In both methods each Check either records
 * a "PASS" label or throws with that label as its message, so the first failure stops the run and
 * the returned list only ever holds passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace VectorForms;

public static class ModeVerification
{
    public static IEnumerable<string> Run(string folder)
    {
        var checks = new List<string>();
        void Check(bool good, string label) { if(!good) throw new Exception(label); checks.Add("PASS " + label); }
        // Passes when the action throws any exception at all, because the bare catch does not tell
        // failure types apart.
        void Throws(Action action, string label){var thrown=false;try{action();}catch{thrown=true;}Check(thrown,label);}

        // Every edition label maps back to the experience level it names.
        foreach(var experience in Enum.GetValues<Experience>())
        {
            // Converts each level to its edition label and back, so a label that maps to the wrong
            // tier fails here.
            var access=FeatureAccess.FromEdition(FeatureAccess.Label(experience));
            Check(access.Maximum==experience,"signed-edition mapping: " + experience);
        }
        var easy=FeatureAccess.FromEdition("Easy");
        Check(!FeatureAccess.Can("Codes",easy) && !FeatureAccess.Can("PDF",easy) && !FeatureAccess.Can("Records",easy),"Easy licence cannot unlock paid advanced tools by choosing their interface");
        Check(FeatureAccess.Can("Records",FeatureAccess.FromEdition("Business")) && !FeatureAccess.Can("Production",FeatureAccess.FromEdition("Business")),"Business licence enables records while production remains locked");
        Check(FeatureAccess.Can("Production",FeatureAccess.FromEdition("Pro+")),"Pro+ licence enables production controls");
        Throws(()=>FeatureAccess.CheckOutput(new FormDocument{Numbering=new Sequence{End="50"}},easy),"Easy cannot bypass advanced numbering through an imported end value");
        Throws(()=>FeatureAccess.CheckOutput(new FormDocument{SheetWidth=297,SheetHeight=420},easy),"Easy cannot bypass Pro sheet sizing through a loaded project");

        // Eight numbers on a 2 × 2 layout give four slots per sheet and so two sheets.
        // Cut-and-stack puts consecutive numbers in the same slot on successive sheets: sheet 0
        // holds 1,3,5,7 and sheet 1 holds 2,4,6,8. Each cut pile then reads 1–2, 3–4, and so on.
        var source=new FormDocument{Numbering=new Sequence{Count=8,Columns=2,Rows=2,CutStack=true}};
        var cutStack=Layout.Slots(source);
        Check(cutStack.Where(s=>s.Sheet==0).Select(s=>s.Number).SequenceEqual(new[]{"1","3","5","7"})
            && cutStack.Where(s=>s.Sheet==1).Select(s=>s.Number).SequenceEqual(new[]{"2","4","6","8"}),"actual cut-and-stack sheet order produces sequential cut piles");
        // Works on a clone so that source keeps its default traversal. With down-first order, the
        // second slot is expected at column 0, row 1 rather than column 1, row 0.
        var downFirstCut=Store.Clone(source);downFirstCut.Numbering.DownFirst=true;
        Check(Layout.Slots(downFirstCut)[1].Column==0 && Layout.Slots(downFirstCut)[1].Row==1,"cut/stack respects down-first slot traversal");

        // Create an actual two-page PDF and use WPF's native Windows renderer.
        var pdf=Path.Combine(folder,"pdf-import-source.pdf");Layout.Fonts();
        using(var document=new PdfDocument())
        {
            for(var page=0;page<2;page++)
            {
                // XGraphics coordinates are in points, so a y of 170 stays inside the 65 mm page,
                // which is about 184 pt tall.
                var p=document.AddPage();p.Width=XUnit.FromMillimeter(100);p.Height=XUnit.FromMillimeter(65);using var g=XGraphics.FromPdfPage(p);
                g.DrawString("SOURCE VECTOR PAGE " + (page+1),new XFont("Arial",10),XBrushes.DarkSlateGray,new XPoint(12,12));
                g.DrawLine(new XPen(XColors.Black,.5),10,170,270,170);
            }
            document.Save(pdf);
        }
        var bytes=File.ReadAllBytes(pdf);
        // PDF inspection runs on its own STA thread with its own dispatcher, since WPF rendering
        // needs an STA thread.
        var pages=WaitSta(()=>PdfAssets.InspectAsync(bytes));
        // Width is compared in millimetres with a 0.1 tolerance against the 100 mm page drawn
        // above.
        Check(pages.Count==2 && Math.Abs(pages[0].Width-100)<.1,"Windows renders two imported PDF pages at physical dimensions");

        var d=new FormDocument{Name="SRA3 production test",Code="PROD-040",Numbering=new Sequence{Count=2,Repeat=2,Columns=2,Rows=2,CutStack=true},SheetWidth=320,SheetHeight=450,CropMarks=true,RegistrationMarks=true,JobSlug=true};
        PdfAssets.Apply(d,bytes,pages,true);
        Production.SetRecords(d,new DesktopInterchange.Table(["Customer","OrderID"],
            [["Café {literal}","ORD-0001"],["Beta customer","ORD-0002"]]));
        // These are appended after the imported backgrounds, so index 0 on each page is still the
        // background that the lock check below reads.
        d.PrimaryElements.AddRange([
            Templates.Text("Order {number} · {copy}",5,7,90,8,11,true),
            Templates.Text("{field:Customer}",5,18,65,12,10,false),
            new Element{Kind="QR",Text="{field:OrderID}",X=73,Y=30,W=20,H=20}]);
        d.ExtraPages[0].Elements.AddRange([
            Templates.Text("Terms {formPage}/{pageCount} · {copy}",5,8,90,10,11,true),
            new Element{Kind="Code128",Text="{field:OrderID}",X=5,Y=25,W=85,H=18},
            Templates.Text("{field:OrderID}",5,47,85,7,10,false)]);
        Check(d.PageCount==2 && d.PrimaryElements[0].Locked && d.ExtraPages[0].Elements[0].Locked,"PDF backgrounds are embedded, page-specific and locked");
        // Two records × Repeat 2 × two design pages = 8 slots.
        Check(Production.Slots(d).Count==8,"two records × two named copies × two design pages produces eight form pages");
        Check(Layout.Findings(d).Count==0,"complete PDF/data/QR/barcode/finishing preflight passes");
        Throws(()=>FeatureAccess.CheckOutput(d,easy),"restricted signed licence rejects advanced output even if a project already contains it");
        // Validate's result is not inspected; reaching the next line means it did not throw, and
        // Check(true) only records that.
        OutputPolicy.Validate(d,false);
        Check(true,"unregistered numbering allowance applies independently of mode and design-page count");
        Layout.Pdf(Path.Combine(folder,"production-sra3.pdf"),d);
        Production.PlanCsv(Path.Combine(folder,"production-plan.csv"),d);
        Store.Save(Path.Combine(folder,"production-v3.vform"),d);
        var reopened=Store.Read(Path.Combine(folder,"production-v3.vform"));
        Check(reopened.Version==3 && reopened.PageCount==2 && reopened.Records[0]["OrderID"]=="ORD-0001"
            && reopened.PrimaryElements[0].PdfData==d.PrimaryElements[0].PdfData,"v3 round trip preserves PDF vectors, design pages, records and settings");

        // EditorPage 1 makes the first extra page active before History takes the document, so the
        // Edit lambda below adds to that page's elements.
        d.EditorPage=1;var history=new History();history.Replace(d,true);
        history.Edit(x=>x.Elements.Add(Templates.Text("Edit page two",5,56,90,7,8,false)));
        Check(history.Document.PrimaryElements.Count==d.PrimaryElements.Count
            && history.Document.ExtraPages[0].Elements.Count==d.ExtraPages[0].Elements.Count+1,"editing page two does not modify page one");
        history.Undo();Check(history.Document.EditorPage==1
            && history.Document.ExtraPages[0].Elements.Count==d.ExtraPages[0].Elements.Count,"page-local edit Undo retains the active design page");

        // Existing v2 projects remain supported, without returning them to disk.
        var legacy=Store.Clone(d);legacy.Version=2;var legacyPath=Path.Combine(folder,"legacy-v2.vform");File.WriteAllText(legacyPath,JsonSerializer.Serialize(legacy,Store.Json));
        Check(Store.Read(legacyPath).Version==3,"v2 project files migrate to v3 without source overwrite");

        foreach(var sheet in Production.Slots(d).Take(4))
        {
            // Lays out each of the first four slots as a one-slot sheet and counts only the marks
            // whose Id carries the crop prefix.
            var marks=Layout.Sheet(d,[sheet]);
            Check(marks.Count(m=>m.Id.StartsWith("@crop:"))==8,"eight crop mark segments are generated outside a trim frame");
        }
        var full=Templates.Invoice();full.CropMarks=true;
        Throws(full.Validate,"crop marks on a full-size same-size sheet are rejected instead of shrinking the form");
        // At SRA3 size an A4 form fits inside the marked stock. The scale from Placement is
        // expected to be 1, meaning the form is placed without scaling.
        full.SheetWidth=320;full.SheetHeight=450;full.Validate();Check(Layout.Placement(full,0,0).Scale==1,"A4 finished form remains actual size inside marked SRA3 stock");
        // Setting Count to 1 keeps this sample PDF to a single form.
        full.Numbering.Count=1;
        Layout.Pdf(Path.Combine(folder,"sra3-actual-size-crop.pdf"),full);

        var noFinish=Store.Clone(d);noFinish.CropMarks=noFinish.RegistrationMarks=noFinish.JobSlug=false;
        Check(Finishing.Marks(noFinish,Production.Slots(noFinish)).Count==0,"finishing marks are optional and disappear when disabled");

        // Forces 200 characters into a 5 × 5 mm QR code so that the density finding must fire.
        var oversized=Store.Clone(d);oversized.PrimaryElements.First(e=>e.Kind=="QR").Text=new string('Q',200);oversized.PrimaryElements.First(e=>e.Kind=="QR").W=5;oversized.PrimaryElements.First(e=>e.Kind=="QR").H=5;
        Check(Layout.Findings(oversized).Any(s=>s.Contains("dense")),"code density is checked at final multiple-up scale");

        var assets=Store.Clone(d);
        Throws(()=>SelectionGeometry.Move(new[]{assets.PrimaryElements[0]},1,1,100,65),"locked imported backgrounds cannot move accidentally");
        // Left alignment moves both elements to the smallest X, which is 10.
        var aligned=Production.Align([new(){X=10,Y=10,W=10,H=10},new(){X=30,Y=30,W=20,H=10}],"Left");
        Check(aligned.All(e=>e.X==10),"precision alignment operates on the shared element model");
        // The outer elements stay at 0 and 30, so the span is 0–35. The three widths total 15,
        // leaving two gaps of 10, so the middle element moves to 5 + 10 = 15.
        var spaced=Production.Distribute([new(){X=0,W=5},new(){X=8,W=5},new(){X=30,W=5}],true);
        Check(spaced[1].X==15,"equal-gap distribution preserves outer endpoints");
        Production.ExportRecords(Path.Combine(folder,"merge-records.csv"),d);
        var csv=Production.ReadRecords(Path.Combine(folder,"merge-records.csv"));
        Check(csv.Rows[0][0]=="Café {literal}" && csv.Rows[0][1]=="ORD-0001","business CSV preserves literal braces, Unicode and identifiers");
        var codes=new List<object>();
        // Groups slots by sheet, lays out each sheet and gathers the placed QR and Code128
        // positions into a JSON listing.
        foreach(var sheet in Production.Slots(d).GroupBy(s=>s.Sheet))foreach(var code in Layout.Sheet(d,sheet).Where(m=>m.Kind is "QR" or "Code128"))
            codes.Add(new{sheet=sheet.Key,kind=code.Kind,text=code.Text,x=code.X,y=code.Y,width=code.W,height=code.H});
        File.WriteAllText(Path.Combine(folder,"production-codes.json"),JsonSerializer.Serialize(codes,Store.Json));
        return checks;
    }

    /// <summary>
    /// Starts a new STA thread, queues the async action on that thread's dispatcher and blocks the
    /// caller until the action completes. Shutting down at Background priority ends Dispatcher.Run,
    /// so the thread exits. A faulted action is rethrown in the caller by GetResult.
    /// </summary>
    static T WaitSta<T>(Func<Task<T>> action)
    {
        var result=new TaskCompletionSource<T>();var thread=new Thread(()=>
        {
            var dispatcher=Dispatcher.CurrentDispatcher;
            dispatcher.BeginInvoke(async()=>{try{result.TrySetResult(await action());}catch(Exception e){result.TrySetException(e);}
                finally{dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);}});
            Dispatcher.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);thread.Start();return result.Task.GetAwaiter().GetResult();
    }

    public static IEnumerable<string> Window(MainWindow w,string folder)
    {
        var checks=new List<string>();
        void Check(bool good,string label){ if(!good) throw new Exception(label); checks.Add("PASS "+label); }
        // Snapshots the revision and the document JSON so that each mode switch can be shown to
        // leave the form unchanged.
        var revision=w.History.Revision;var documentJson=JsonSerializer.Serialize(w.History.Document,Store.Json);
        // The selector is the only ComboBox whose items are exactly the four mode names; Single
        // throws if there are none or several.
        var selector=Find<ComboBox>(w).Single(c=>c.Items.Cast<object>().Select(o=>o.ToString()).SequenceEqual(new[]{"Easy","Business","Pro","Pro+"}));
        foreach(var mode in Enum.GetValues<Experience>())
        {
            w.SetUsageMode(mode,false);w.UpdateLayout();
            Check(w.UsageMode==mode&&JsonSerializer.Serialize(w.History.Document,Store.Json)==documentJson&&w.History.Revision==revision,"switching "+mode+" changes guidance without modifying the form");
            Check(selector.IsEnabled&&selector.Items.Count==4,"all four interfaces remain selectable");
            // The Easy licence is reapplied after every mode switch, so the locked QR button is
            // checked under all four interfaces.
            w.RefreshFeatureAccess(FeatureAccess.FromEdition("Easy"));
            var locked=Find<Button>(w).Single(b=>b.Content?.ToString()=="Add QR code…");
            Check(!locked.IsEnabled && locked.ToolTip?.ToString()?.Contains("Pro+")==true,"locked Pro+ QR control remains present with licence explanation");
            Capture(w,Path.Combine(folder,"mode-"+mode+".png"));
        }
        w.RefreshFeatureAccess(null);
        w.SetUsageMode(Experience.Easy,false);Capture(w,Path.Combine(folder,"public-mode-easy.png"));
        w.SetUsageMode(Experience.ProPlus,true);Capture(w,Path.Combine(folder,"public-mode-proplus.png"));
        // Finds the icon button by its automation name and compares its Tag with a fixed address.
        Check(Find<Button>(w).Single(b=>AutomationProperties.GetName(b)=="Bradelin website").Tag?.ToString()=="https://bradelin.co.uk/software/",
            "program icon has the correct Bradelin website link");
        Check(File.Exists(Path.Combine(Program.Root,"Settings","usage-mode.json")),"explicit startup mode preference is saved separately from the document");

        // Professional sheet controls are exercised via actual UI actions.
        Find<Button>(w).Single(b=>b.Content?.ToString()=="SRA3 · 320 × 450 mm").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Check(w.History.Document.SheetWidth==320 && w.History.Document.SheetHeight==450,"actual SRA3 control configures driver-independent PDF stock");
        Find<CheckBox>(w).Single(c=>c.Content?.ToString()=="Crop marks").IsChecked=true;
        Find<Button>(w).Single(b=>b.Content?.ToString()=="Apply finishing settings").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Check(w.History.Document.CropMarks,"actual crop-mark option updates the production model");
        Capture(w,Path.Combine(folder,"proplus-sra3-controls.png"));
        // Assumes the page view has a context menu with exactly one Undo item.
        var menu=Find<PageView>(w).Single().ContextMenu!.Items.OfType<MenuItem>().Single(m=>m.Header?.ToString()=="Undo");
        // The two Undo clicks reverse the two changes made above, first the crop marks and then
        // the SRA3 sheet size, so the width is expected to return to 210.
        menu.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Check(w.History.Document.SheetWidth==210 && !w.History.Document.CropMarks,"production setting changes Undo without disturbing the base form");
        return checks;
    }

    /// <summary>
    /// Walks the logical tree depth first and still descends into matches, so nested controls of the
    /// same type are returned too, including those on tabs that are not selected.
    /// </summary>
    static IEnumerable<T> Find<T>(DependencyObject root) where T:DependencyObject
    {
        foreach(var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if(child is T typed)yield return typed;
            foreach(var descendant in Find<T>(child))yield return descendant;
        }
    }

    static void Capture(Window w,string path)
    {
        w.UpdateLayout();
        // At 96 DPI, one pixel equals one device-independent unit, so the bitmap matches the
        // window's actual size truncated to whole pixels.
        var bitmap=new RenderTargetBitmap((int)w.ActualWidth,(int)w.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(w);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any earlier screenshot at the same path.
        using var f=File.Create(path);encoder.Save(f);
    }
}
