/*
 * Draws a page sized in millimetres with optional guides, its marks and a selection overlay, and
 * supplies the geometry for editing the selection. PageView keeps all its state in millimetres and
 * converts to WPF units only while drawing. Callers set the marks, page size and selection, then
 * call Refresh. SelectionGeometry works only in millimetres on Element values. Resize turns a
 * dragged handle into a target rectangle and hands it to Transform, which scales copies of the
 * elements, while Move shifts copies. All three throw InvalidDataException for locked elements and
 * return new objects rather than changing their inputs.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace VectorForms;

public sealed class PageView : FrameworkElement
{
    /// <summary>
    /// Converts millimetres to WPF units, so a 210 mm page becomes about 793.7 units wide.
    /// </summary>
    const double MmToWpfPixelScale = Layout.Dip;
    public List<Mark> Marks { get; set; } = new();
    public double PageWidth { get; set; } = 210;
    public double PageHeight { get; set; } = 297;
    /// <summary>
    /// Read only when SelectedIds is empty; an empty string selects nothing.
    /// </summary>
    public string SelectedId { get; set; } = "";
    public bool Guides { get; set; } = true;
    public HashSet<string> SelectedIds { get; set; } = new();
    public double UiScale { get; set; } = 1;
    public Rect? Marquee { get; set; }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Brushes.White,null,new Rect(0,0,PageWidth*MmToWpfPixelScale,PageHeight*MmToWpfPixelScale));
        // Guides start at 10 mm and stop before the edge, so a 210 mm page gets 20 vertical lines
        // and none on its border.
        if (Guides)
        {
            Pen p = new(new SolidColorBrush(Color.FromRgb(235, 239, 243)), 0.4);
            for (double x = 10; x < PageWidth; x += 10) dc.DrawLine(p, new Point(x * MmToWpfPixelScale, 0), new Point(x * MmToWpfPixelScale, PageHeight * MmToWpfPixelScale));
            for (double y = 10; y < PageHeight; y += 10) dc.DrawLine(p, new Point(0, y * MmToWpfPixelScale), new Point(PageWidth * MmToWpfPixelScale, y * MmToWpfPixelScale));
        }
        // Marks are passed after the sheet and guides and before the selection, so the outline and
        // handles are painted over them.
        Layout.Wpf(dc, Marks);
        PaintSelection(dc);
    }
    /// <summary>
    /// OnRender never sizes the element, so this must follow any change to PageWidth or PageHeight
    /// for layout to match the drawn sheet.
    /// </summary>
    public void Refresh() { Width = PageWidth * MmToWpfPixelScale; Height = PageHeight * MmToWpfPixelScale; InvalidateVisual(); }

    void PaintSelection(DrawingContext dc)
    {
        // A non-empty SelectedIds wins; otherwise a non-empty SelectedId forms a one-element set,
        // else only the marquee can be drawn.
        HashSet<string> ids=SelectedIds.Count>0?SelectedIds:[.. SelectedId.Length>0 ? new[]{SelectedId} : Array.Empty<string>()];
        var selected=Marks.Where(m=>ids.Contains(m.Id)).ToList();
        if(selected.Count>0)
        {
            Pen item=new(Brushes.DodgerBlue,.65/UiScale){DashStyle=DashStyles.Dash};Rect aggregate=Rect.Empty;
            // Aggregate gathers every selected mark's box; per-mark dashed outlines, pushed out by
            // 1/UiScale, appear only when more than one mark is selected.
            foreach(var m in selected){var b=new Rect(m.X*MmToWpfPixelScale,m.Y*MmToWpfPixelScale,m.W*MmToWpfPixelScale,m.H*MmToWpfPixelScale);aggregate.Union(b);if(selected.Count>1){b.Inflate(1/UiScale,1/UiScale);dc.DrawRectangle(null,item,b);}}
            dc.DrawRectangle(null,new Pen(Brushes.DodgerBlue,1/UiScale),aggregate);double s=8/UiScale;
            // Each handle is a square 8/UiScale wide, centred on its point around the aggregate
            // box; at UiScale 2 it is 4 units wide.
            foreach(string h in SelectionGeometry.Handles){var p=SelectionGeometry.Handle(aggregate,h);dc.DrawRectangle(Brushes.White,new Pen(Brushes.DodgerBlue,1/UiScale),new Rect(p.X-s/2,p.Y-s/2,s,s));}
        }
        if(Marquee is{} r)dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(24,30,125,230)),new Pen(Brushes.DodgerBlue,1/UiScale){DashStyle=DashStyles.Dash},new Rect(r.X*MmToWpfPixelScale,r.Y*MmToWpfPixelScale,r.Width*MmToWpfPixelScale,r.Height*MmToWpfPixelScale));
    }
}

public static class SelectionGeometry
{
    /// <summary>
    /// Returns Rect.Empty only for no elements; zero-width or zero-height elements still extend it.
    /// </summary>
    public static Rect Bounds(IEnumerable<Element> elements){var b=Rect.Empty;foreach(var e in elements)b.Union(new Rect(e.X,e.Y,e.W,e.H));return b;}
    /// <summary>
    /// Properties not listed here are lost in the copies that Move, Transform and Resize return.
    /// </summary>
    public static Element Copy(Element e)=>new(){Id=e.Id,Kind=e.Kind,Text=e.Text,X=e.X,Y=e.Y,W=e.W,H=e.H,FontSize=e.FontSize,Stroke=e.Stroke,Opacity=e.Opacity,Colour=e.Colour,Bold=e.Bold,ImageData=e.ImageData,FontFamily=e.FontFamily,Locked=e.Locked,PdfData=e.PdfData,PdfPage=e.PdfPage};
    /// <summary>
    /// W or E picks the left or right edge and N or S the top or bottom, otherwise the midpoint, so
    /// "N" gives the centre of the top edge.
    /// </summary>
    public static Point Handle(Rect b,string h)=>new(h.Contains('W')?b.Left:h.Contains('E')?b.Right:b.Left+b.Width/2,h.Contains('N')?b.Top:h.Contains('S')?b.Bottom:b.Top+b.Height/2);
    public static bool Hit(Element e,Point p,double tolerance)
    {
        // A line runs from (X,Y) by (W,H). The point is projected onto it with t clamped to 0..1,
        // and a zero-length line is measured from its start.
        if(e.Kind=="Line"){var a=new Point(e.X,e.Y);var v=new Vector(e.W,e.H);var t=v.LengthSquared==0?0:Math.Clamp(Vector.Multiply(p-a,v)/v.LengthSquared,0,1);return (p-(a+v*t)).Length<=tolerance;}
        var b=new Rect(e.X,e.Y,e.W,e.H);
        // Boxes hit only within tolerance of their border; a box no more than twice the tolerance
        // wide or tall hits anywhere inside the inflated area.
        if(e.Kind=="Box"){var outer=b;outer.Inflate(tolerance,tolerance);if(!outer.Contains(p))return false;var inner=b;if(b.Width>2*tolerance&&b.Height>2*tolerance){inner.Inflate(-tolerance,-tolerance);return !inner.Contains(p);}return true;}
        // Other kinds hit anywhere inside, with half the tolerance as margin.
        b.Inflate(tolerance/2,tolerance/2);return b.Contains(p);
    }
    public static List<Element> Move(IEnumerable<Element> source,double dx,double dy,double pageWidth,double pageHeight)
    {
        var s=source.ToList();if(s.Any(e=>e.Locked))throw new InvalidDataException("Unlock the selected objects in Properties before moving or resizing them.");var b=Bounds(s);if(b.IsEmpty)return new();
        // Keeps the whole selection on the page: with bounds 5..200 on a 210 mm page, dx is
        // limited to -5..10.
        dx=Math.Clamp(dx,-b.Left,pageWidth-b.Right);dy=Math.Clamp(dy,-b.Top,pageHeight-b.Bottom);
        return s.Select(e=>{var n=Copy(e);n.X+=dx;n.Y+=dy;return n;}).ToList();
    }
    public static List<Element> Transform(IEnumerable<Element> source,Rect target,double pageWidth,double pageHeight)
    {
        var s=source.ToList();if(s.Any(e=>e.Locked))throw new InvalidDataException("Unlock the selected objects in Properties before moving or resizing them.");var b=Bounds(s);
        if(b.IsEmpty)return new();
        // The 1e-6 slack lets a target computed in floating point touch the page edge.
        if(target.IsEmpty||!new[]{target.X,target.Y,target.Width,target.Height}.All(double.IsFinite)||target.Left<0||target.Top<0||target.Right>pageWidth+1e-6||target.Bottom>pageHeight+1e-6)throw new InvalidDataException("Keep the complete selection inside the page.");
        if(b.Width==0&&target.Width>0||b.Height==0&&target.Height>0)throw new InvalidDataException("This selection has no extent in that direction. Use individual Properties to change a line's direction.");
        // Scale is the single factor for font size and stroke: the smaller axis factor, or the
        // only one for a flat selection. Bounds 100×50 resized to 50×50 give sx 0.5, sy 1 and
        // scale 0.5.
        double sx=b.Width==0?1:target.Width/b.Width,sy=b.Height==0?1:target.Height/b.Height,scale=b.Width==0?sy:b.Height==0?sx:Math.Min(sx,sy);
        if((b.Width>0&&sx<=0)||(b.Height>0&&sy<=0))throw new InvalidDataException("Selection size must remain positive. Drag towards the opposite handle without crossing it.");
        // Each copy keeps its offset from the bounds origin, scaled per axis; only Text fonts and
        // Line or Box strokes use the uniform scale.
        var resized=s.Select(e=>{var n=Copy(e);n.X=target.X+(e.X-b.X)*sx;n.Y=target.Y+(e.Y-b.Y)*sy;n.W=e.W*sx;n.H=e.H*sy;if(e.Kind=="Text")n.FontSize*=scale;if(e.Kind is"Line" or"Box")n.Stroke*=scale;return n;}).ToList();
        // All copies are checked before returning, so a failing resize returns nothing.
        if(resized.Any(e=>e.FontSize<4||e.FontSize>100||e.Stroke<.05||e.Stroke>5))throw new InvalidDataException("That resize exceeds the supported text (4–100 pt) or line-width (0.05–5 mm) range. Choose a smaller size change.");
        return resized;
    }
    public static List<Element> Resize(IEnumerable<Element> source,string handle,Point pointer,double pageWidth,double pageHeight)
    {
        var s=source.ToList();if(s.Any(e=>e.Locked))throw new InvalidDataException("Unlock the selected objects in Properties before moving or resizing them.");
        // A selection of zero width and height has no axis to drag, so unchanged copies are
        // returned.
        var current=Bounds(s);if(current.IsEmpty||(current.Width==0&&current.Height==0))return s.Select(Copy).ToList();
        double left=current.Left,top=current.Top,right=current.Right,bottom=current.Bottom;
        // Each dragged edge stays on the page and at least 0.25 mm from the opposite edge; an axis
        // with zero extent is never moved.
        if(handle.Contains('W')&&current.Width>0)left=Math.Clamp(pointer.X,0,Math.Max(0,right-.25));
        if(handle.Contains('E')&&current.Width>0)right=Math.Clamp(pointer.X,Math.Min(pageWidth,left+.25),pageWidth);
        if(handle.Contains('N')&&current.Height>0)top=Math.Clamp(pointer.Y,0,Math.Max(0,bottom-.25));
        if(handle.Contains('S')&&current.Height>0)bottom=Math.Clamp(pointer.Y,Math.Min(pageHeight,top+.25),pageHeight);
        // Corner handles keep proportions by taking the smaller ratio, anchored at the opposite
        // corner. Bounds (10,10,100,50) dragged SE to (130,80) give ratios 1.2 and 1.4, so the
        // result is 120×60 ending at (130,70).
        if(handle.Length==2){double ratio=Math.Min(current.Width==0?double.PositiveInfinity:(right-left)/current.Width,current.Height==0?double.PositiveInfinity:(bottom-top)/current.Height);double spanW=current.Width*ratio,spanH=current.Height*ratio;left=handle.Contains('W')?current.Right-spanW:current.Left;right=left+spanW;top=handle.Contains('N')?current.Bottom-spanH:current.Top;bottom=top+spanH;}
        var after=new Rect(left,top,Math.Max(0,right-left),Math.Max(0,bottom-top));
        // Transform applies the page-fit, positive-size and font and stroke range checks.
        return Transform(s,after,pageWidth,pageHeight);
    }
    /// <summary>
    /// Corners come first, then edge midpoints; PaintSelection draws the handles in this order.
    /// </summary>
    public static readonly string[] Handles=["NW","NE","SE","SW","N","E","S","W"];
}
