/*
 * Runs a release self-check and supplies the size-limited picture handling and element record used
 * elsewhere. Run walks three business templates through validation, saving, reloading and PDF
 * export, then checks the packaged tool schema file and the help windows, opened through the live
 * main window's menu items. It finishes with 120 invalid History edits. Each check either adds a
 * PASS line or throws, so the first failure stops the run. Images turns base64 picture data into
 * frozen bitmaps within fixed byte and pixel limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace VectorForms;
public static class ReleaseVerification
{
    /// <summary>
    /// Writes a .vform and a .pdf per template into folder. It returns the list only when every
    /// check passed, because a failing Assert throws with its label.
    /// </summary>
    public static IEnumerable<string> Run(MainWindow window, string folder)
    {
        var checks = new List<string>();
        void Assert(bool value, string label) {
            if(!value) throw new Exception(label);
            checks.Add("PASS public API/templates: " + label);
        }
        foreach(var (name, doc) in new[]{("Delivery-note",BusinessTemplates.Delivery()),("Quotation",BusinessTemplates.Quotation()),("Job-sheet",BusinessTemplates.JobSheet())}) {
            doc.Validate(); Assert(Layout.Findings(doc).Count==0, name + " has no text/geometry findings");
            OutputPolicy.Validate(doc,false); Assert(true, name + " works within free numbering allowance");
            // The round trip is judged only by the element count of the reloaded document.
            string file=Path.Combine(folder,name+".vform"); Store.Save(file,doc); Assert(Store.Read(file).Elements.Count==doc.Elements.Count, name + " editable project round trip");
            Layout.Pdf(Path.Combine(folder,name+".pdf"),doc); string shipped=Path.Combine(AppContext.BaseDirectory,"Examples",name+".vform");
            Assert(File.Exists(shipped), name + " is included in the shipped templates");
        }
        using var api=System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"API-TOOLS.json")));
        // The schema file must have ok set to true and exactly eleven entries in tools.
        Assert(api.RootElement.GetProperty("ok").GetBoolean() && api.RootElement.GetProperty("tools").GetArrayLength()==11,"generated public schemas contain all eleven implemented tools");
        var menuItems=Find<MenuItem>(window).ToArray(); Assert(menuItems.Any(m=>m.Header?.ToString()=="Developer API & integrations"),"developer reference is reachable through Help");
        foreach (var (label,title,needle) in new[]{("API reference","Developer API reference","expectedRevision"),("Tool schemas (JSON)","API tool schemas","edit_elements"),("Desktop AI prompt examples","Desktop AI prompt examples","EXAMPLE 3")}) {
            // Raising ClickEvent directly runs the menu handler without pointer input. The opened
            // window is then found by its exact title.
            menuItems.Single(m=>m.Header?.ToString()==label).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            var view=Application.Current.Windows.OfType<Window>().Single(w=>w.Title=="Vector Form Designer · "+title); view.UpdateLayout();
            Assert(view.IsVisible && Find<TextBox>(view).Any(t=>t.IsReadOnly && t.Text.Contains(needle)),label+" opens actual packaged content");
            // After resizing to 1000 by 800, at least one read-only text box must be wider than
            // 100 pixels.
            view.Width=1000;view.Height=800;view.UpdateLayout();Assert(Find<TextBox>(view).Any(t=>t.IsReadOnly&&t.ActualWidth>100),label+" remains readable after resizing");view.Close();
        }
        // The template picker is recognised by having exactly eight items and by the text of its
        // first item.
        var templateBox=Find<ComboBox>(window).Single(c=>c.Items.Count==8&&c.Items[0]?.ToString()=="Invoice · blank / calculated");
        Assert(templateBox.Items.Cast<object>().Select(x=>x.ToString()).Contains("Job sheet · two copies"),"new templates are selectable in the actual interface");
        var rng=new Random(26062026);
        // i%4 picks one of four invalid edits, for example i=5 gives case 1, a Repeat of 101 to
        // 1100. A check passes only if Edit throws, Revision stays 0 and the serialized document
        // is unchanged.
        for(int i=0;i<120;i++) { var atomic=new History();var before=JsonSerializer.Serialize(atomic.Document,Store.Json);bool rejected=false;try{atomic.Edit(d=>{if(i%4==0)d.Elements[0].X=-1-rng.Next(500);else if(i%4==1)d.Numbering.Repeat=101+rng.Next(1000);else if(i%4==2)d.Elements[0].Colour="#invalid";else d.Elements[0].Text=new string('X',4001+rng.Next(500));});}catch{rejected=true;}Assert(rejected&&atomic.Revision==0&&JsonSerializer.Serialize(atomic.Document,Store.Json)==before,"invalid mutation "+i+" is atomic and preserves work");}
        return checks;
    }
    /// <summary>
    /// Depth-first and lazy, yielding the root before its logical children.
    /// </summary>
    static System.Collections.Generic.IEnumerable<T> Find<T>(DependencyObject root) where T:DependencyObject { if(root is T v) yield return v; foreach(var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) foreach(var f in Find<T>(child))yield return f; }
}
public static class Images
{
    public static BitmapSource Decode(string data)
    {
        var bytes=Convert.FromBase64String(data);
        if(bytes.Length>10*1024*1024) throw new InvalidDataException("Image must be below 10 MB.");
        // OnLoad caching reads the pixels before the stream is disposed, and only the first frame
        // is kept.
        using var s=new MemoryStream(bytes); var decoder=BitmapDecoder.Create(s,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad); var frame=decoder.Frames[0];
        // The long product avoids int overflow. 8000 by 6000 is 48,000,000 pixels, so it is
        // rejected although both sides are below 10,000.
        if(frame.PixelWidth>10_000||frame.PixelHeight>10_000||(long)frame.PixelWidth*frame.PixelHeight>40_000_000) throw new InvalidDataException("Image exceeds 40 megapixels or 10,000 pixels per side.");
        // Freezing makes the bitmap read-only so it can be shared across threads.
        frame.Freeze(); return frame;
    }
    public static void Check(string data) { if(data.Length==0) throw new InvalidDataException("Image data is missing."); Decode(data); }
    /// <summary>
    /// The file length is checked before reading, so oversized files are never loaded into memory.
    /// </summary>
    public static string Import(string path)
    { if(new FileInfo(path).Length>10*1024*1024) throw new InvalidDataException("Use a PNG/JPEG/BMP image below 10 MB."); var data=Convert.ToBase64String(File.ReadAllBytes(path)); Check(data); return data; }
    public static byte[] Png(string data,double opacity)
    {
        // Drawn at the source's pixel size, so the opacity ends up in the PNG's alpha channel.
        var src=Decode(data); var vis=new DrawingVisual(); using(var dc=vis.RenderOpen()){dc.PushOpacity(opacity);dc.DrawImage(src,new Rect(0,0,src.PixelWidth,src.PixelHeight));dc.Pop();}
        var bmp=new RenderTargetBitmap(src.PixelWidth,src.PixelHeight,96,96,PixelFormats.Pbgra32);bmp.Render(vis);
        var enc=new PngBitmapEncoder();enc.Frames.Add(BitmapFrame.Create(bmp));using var ms=new MemoryStream();enc.Save(ms);return ms.ToArray();
    }
}
public sealed record Mark(string Kind,string Id,double X,double Y,double W,double H,string Text,double FontSize,bool Bold,string Colour,double Stroke,double Opacity,string ImageData,
    string FontFamily="Arial",string PdfData="",int PdfPage=0);
