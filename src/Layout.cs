/*
 * Turns a form document into positioned marks, lays them out on printed sheets, and sends them to
 * a PDF file or a WPF preview. Slots decide which form, copy, page and record goes in each
 * position on each sheet. Form resolves placeholder text, Placement fits each form into its slot,
 * and Sheet joins the two and adds finishing marks. Findings renders every slot to check
 * placeholders, text fit and barcodes. Pdf runs Findings and refuses to write if anything is
 * reported. Geometry is in millimetres and is converted by Pt for PDF and by Dip for WPF.
 */
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace VectorForms;
public static class Layout
{
	/// <summary>
	/// Millimetres to PDF points (about 2.835 per mm) and to WPF device-independent pixels (about
	/// 3.780 per mm).
	/// </summary>
	public const double Pt = 72.0 / 25.4, Dip = 96.0 / 25.4;
	static bool fonts;
	/// <summary>
	/// Must run before any PDFsharp XFont is created, so Lines and Pdf both call it first.
	/// </summary>
	public static void Fonts()
	{
		if (fonts)
			return;
		PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
		PdfSharp.Fonts.GlobalFontSettings.FontResolver = new InstalledFonts();
		fonts = true;
	}
	/// <summary>
	/// Hands PDFsharp the font file that WPF draws the canvas with, so every installed family is
	/// measured and embedded as shown. The face name is the file's path; a face WPF cannot find is
	/// left to the Windows resolver.
	/// </summary>
	sealed class InstalledFonts : PdfSharp.Fonts.IFontResolver
	{
		public PdfSharp.Fonts.FontResolverInfo? ResolveTypeface(string family, bool bold, bool italic) =>
			new Typeface(new FontFamily(family), italic ? FontStyles.Italic : FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out var face)
				? new(face.FontUri.LocalPath, face.StyleSimulations.HasFlag(StyleSimulations.BoldSimulation), face.StyleSimulations.HasFlag(StyleSimulations.ItalicSimulation)) : null;
		public byte[]? GetFont(string face) => File.ReadAllBytes(face);
	}
	/// <summary>
	/// Wraps the sequence in an otherwise default document, so only numbering settings affect the
	/// slots.
	/// </summary>
	public static List<SheetSlot> Slots(Sequence s) => Production.Slots(new FormDocument { Numbering = s });
	public static List<SheetSlot> Slots(FormDocument d) => Production.Slots(d);
	/// <summary>
	/// Replaces {item:i:field} with invariant-culture values, so the decimal separator is always a
	/// dot: rate 12.5 gives "12.50", and quantity 3 gives "3". An unfilled document or an index
	/// past the last item gives an empty string.
	/// </summary>
	public static string ItemText(FormDocument d, string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\{item:(\d+):(number|description|quantity|rate|amount)\}",
		m => { var i = int.Parse(m.Groups[1].Value); if (!d.Filled || i>=d.Items.Count) return ""; var it = d.Items[i];
			return m.Groups[2].Value switch { "number"=>it.Number, "description"=>it.Description, "quantity"=>it.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), "rate"=>it.Rate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), _=>it.Amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) }; });
	/// <summary>
	/// Substitution order matters: copy and page tokens are replaced first, then d.Resolve with the
	/// number and page, then item text, then CSV fields for the record. Zero-based indexes are
	/// shown one-based, so copyIndex 0 becomes "1".
	/// </summary>
	public static List<Mark> Form(FormDocument d, string number, int page, int copyIndex = 0, int pageIndex = 0, int recordIndex = 0) => d.GetElements(pageIndex).Select(e => new Mark(e.Kind, e.Id, e.X, e.Y, e.W, e.H,
		Production.ResolveFields(d, ItemText(d, d.Resolve(e.Text.Replace("{copy}", d.CopyName(copyIndex)).Replace("{copyIndex}", (copyIndex+1).ToString()).Replace("{formPage}", (pageIndex+1).ToString()).Replace("{pageCount}", d.PageCount.ToString()), number, page)), recordIndex),
		e.FontSize, e.Bold, e.Colour, e.Stroke, e.Opacity, e.ImageData, e.FontFamily, e.PdfData, e.PdfPage)).ToList();
	/// <summary>
	/// One-up with finishing marks keeps full size and centres the form, failing if the form plus
	/// the reserve on each side exceeds the sheet. One-up without marks shrinks to fit at the
	/// origin but never enlarges. Multi-up fits each form into equal cells and can scale up.
	/// Example: a 297 mm sheet, 2 columns, 10 mm margin and 5 mm gutter give cells (297-20-5)/2 =
	/// 136 mm wide.
	/// </summary>
	public static (double Scale, double X, double Y) Placement(FormDocument d, int col, int row)
	{
		int cols = d.Numbering.Columns, rows = d.Numbering.Rows;
		double reserve = Finishing.Reserve(d);
		if (cols == 1 && rows == 1)
		{
			if (reserve > 0)
			{
				if (d.Width + 2 * reserve > d.SheetWidth + .001 || d.Height + 2 * reserve > d.SheetHeight + .001)
					throw new InvalidDataException("Finishing marks need space outside the finished form. Choose larger output stock, such as SRA3, or reduce the form size; crop marks do not silently shrink a one-up form.");
				return (1, (d.SheetWidth - d.Width) / 2, (d.SheetHeight - d.Height) / 2);
			}
			return (Math.Min(1, Math.Min(d.SheetWidth / d.Width, d.SheetHeight / d.Height)), 0, 0);
		}
		// With finishing marks, the gap is at least twice the reserve plus 1 mm, so neighbouring
		// forms' marks have room between them.
		double m = Math.Max(d.MultiUpMargin, reserve), gap = Math.Max(d.Gutter, reserve > 0 ? 2 * reserve + 1 : 0);
		double cw = (d.SheetWidth - 2 * m - (cols - 1) * gap) / cols, ch = (d.SheetHeight - 2 * m - (rows - 1) * gap) / rows;
		if (cw <= 0 || ch <= 0) throw new InvalidDataException("Too many slots or too much gutter for the sheet. Reduce rows/columns or use a larger sheet.");
		double scale = Math.Min(cw / d.Width, ch / d.Height);
		return (scale, m + col * (cw + gap) + (cw - d.Width * scale) / 2, m + row * (ch + gap) + (ch - d.Height * scale) / 2);
	}
	/// <summary>
	/// Form returns unscaled form coordinates, so font size and stroke are scaled here together
	/// with position. Finishing marks are added last, so they draw on top. The slots are enumerated
	/// twice, so the sequence passed in must be repeatable.
	/// </summary>
	public static List<Mark> Sheet(FormDocument d, IEnumerable<SheetSlot> slots)
	{
		var output = new List<Mark>();
		foreach (var slot in slots)
		{
			var placement = Placement(d, slot.Column, slot.Row);
			output.AddRange(Form(d, slot.Number, slot.Sheet + 1, slot.CopyIndex, slot.PageIndex, slot.RecordIndex).Select(m => m with { X = placement.X + m.X * placement.Scale, Y = placement.Y + m.Y * placement.Scale, W = m.W * placement.Scale, H = m.H * placement.Scale, FontSize = m.FontSize * placement.Scale, Stroke = m.Stroke * placement.Scale }));
		}
		output.AddRange(Finishing.Marks(d, slots));
		return output;
	}
	/// <summary>
	/// Greedy word wrap measured with PDFsharp against the frame width in points. The PDF and WPF
	/// output both use it, so line breaks match. Example: if only "Net 30 da" fits from "Net 30
	/// days", the break moves back to the space, giving "Net 30" and then "days".
	/// </summary>
	public static List<string> Lines(Mark m)
	{
		Fonts();
		var font = new PdfSharp.Drawing.XFont(Production.ResolveFont(m.FontFamily), Math.Max(.1, m.FontSize), m.Bold ? PdfSharp.Drawing.XFontStyleEx.Bold : PdfSharp.Drawing.XFontStyleEx.Regular);
		using var measure = PdfSharp.Drawing.XGraphics.CreateMeasureContext(new PdfSharp.Drawing.XSize(1000, 1000), PdfSharp.Drawing.XGraphicsUnit.Point, PdfSharp.Drawing.XPageDirection.Downwards);
		var lines = new List<string>();
		foreach (var paragraph in m.Text.Replace("\r", "").Split('\n'))
		{
			var text = paragraph;
			while (text.Length > 0)
			{
				int take = text.Length;
				while (take > 1 && measure.MeasureString(text[..take], font).Width > m.W * Pt) take--;
				if (take < text.Length)
				{
					// Searches the whole measured prefix backwards. A space at index 0 is ignored
					// because breaking there would emit an empty line and consume nothing.
					int space = text.LastIndexOf(' ', Math.Max(0, take - 1), take);
					if (space > 0) take = space;
				}
				lines.Add(text[..take]); text = text[take..].TrimStart();
			}
			// Only empty paragraphs add a blank line; a paragraph that was wrapped already added
			// its lines.
			if (paragraph.Length == 0) lines.Add("");
		}
		return lines;
	}
	/// <summary>
	/// Returns distinct messages, capped at 100, and checks cancellation once per slot.
	/// </summary>
	public static List<string> Findings(FormDocument d, CancellationToken cancellation = default)
	{
		d.Validate();
		var findings = new List<string>();
		var checkedMarks = new HashSet<(string Kind, string Text, double Width, double Height, double FontSize, bool Bold, string Font)>();
		var itemIndexes = d.AllElements.SelectMany(e => System.Text.RegularExpressions.Regex.Matches(e.Text, @"\{item:(\d+):").Select(m => int.Parse(m.Groups[1].Value))).ToList();
		// The highest item index plus one is the number of item rows: placeholders 0 to 4 give 5
		// rows, so 7 items are reported.
		if (itemIndexes.Count > 0 && d.Items.Count > itemIndexes.Max() + 1) findings.Add("The form has fewer item placeholders than supplied items. Add continuation rows/pages or reduce items.");
		foreach (var e in d.AllElements)
		{
			// Known tokens are removed first, so any braces left over are an unknown placeholder.
			var withoutKnown = System.Text.RegularExpressions.Regex.Replace(e.Text, @"\{(number|form|code|page|copy|copyIndex|formPage|pageCount|subtotal|tax|total|item:\d+:(number|description|quantity|rate|amount)|field:[^{}]+)\}", "");
			if (System.Text.RegularExpressions.Regex.IsMatch(withoutKnown, @"\{[^}]+\}")) findings.Add("Unrecognised placeholder: " + e.Text);
			if (!d.UseRecords && e.Text.Contains("{field:")) findings.Add("Enable CSV records or remove merge-field placeholders before output.");
			foreach (System.Text.RegularExpressions.Match field in System.Text.RegularExpressions.Regex.Matches(e.Text, @"\{field:([^{}]+)\}"))
				if (!d.RecordHeaders.Contains(field.Groups[1].Value)) findings.Add("CSV column not supplied: " + field.Groups[1].Value);
		}
		foreach (var slot in Production.Slots(d))
		{
			cancellation.ThrowIfCancellationRequested();
			foreach (var m in Form(d, slot.Number, slot.Sheet + 1, slot.CopyIndex, slot.PageIndex, slot.RecordIndex).Where(m => m.Kind is "Text" or "QR" or "Code128"))
			{
				// Identical resolved marks give identical results, so each combination is measured
				// or checked only once across all slots.
				if (!checkedMarks.Add((m.Kind, m.Text, m.W, m.H, m.FontSize, m.Bold, m.FontFamily))) continue;
				if (m.Kind == "Text")
				{
					// A resolved name that differs from the requested name means the requested
					// font was substituted.
					if (Production.ResolveFont(m.FontFamily) != m.FontFamily) findings.Add($"Font is not installed: {m.FontFamily}. Choose an available font in Properties.");
					// Uses the same 1.2 line spacing as drawing, comparing lines times font size
					// in points with the frame height in points.
					if (Lines(m).Count * m.FontSize * 1.2 > m.H * Pt + .01) findings.Add($"Copy {slot.CopyIndex + 1}: text does not fit: {m.Text[..Math.Min(55, m.Text.Length)]}. Increase the frame or reduce the font size.");
				}
				else
				{
					try
					{
						// Barcodes are checked at their placed size, because Form returns marks
						// before slot scaling.
						var scale = Placement(d, slot.Column, slot.Row).Scale;
						Codes.Check(m with { W = m.W * scale, H = m.H * scale });
					}
					catch (Exception ex)
					{
						findings.Add($"Form {slot.Number}, page {slot.PageIndex+1}: {ex.Message}");
					}
				}
				if (findings.Count >= 100) return findings.Distinct().ToList();
			}
		}
		return findings.Distinct().ToList();
	}
	/// <summary>
	/// Nothing is written if validation reports findings, all of which are thrown as one message,
	/// or if cancellation is requested before the save. Each sheet number becomes one page sized in
	/// millimetres, and progress reports pages done and the total after each page.
	/// </summary>
	public static void Pdf(string path, FormDocument d, Action<int,int>? progress = null, CancellationToken cancellation = default)
	{
		d.Validate();
		var assessment = Findings(d, cancellation);
		if (assessment.Count > 0) throw new InvalidDataException(string.Join("\n", assessment));
		Fonts();
		var groups = Slots(d).GroupBy(s => s.Sheet).ToArray();
		using var doc = new PdfSharp.Pdf.PdfDocument(); doc.Info.Title = d.Name; doc.Info.Creator = "Vector Form Designer " + Program.Version;
		// Shared across all pages, so each embedded PDF page and image is decoded once per export.
		using var assets = new PdfDrawAssets();
		int rendered = 0;
		foreach (var group in groups)
		{
			cancellation.ThrowIfCancellationRequested();
			var page = doc.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromMillimeter(d.SheetWidth); page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(d.SheetHeight);
			using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
			foreach (var m in Sheet(d, group)) DrawPdf(g, m, assets);
			progress?.Invoke(++rendered, groups.Length);
		}
		cancellation.ThrowIfCancellationRequested();
		DesktopInterchange.Tabular.AtomicWrite(path, stream => doc.Save(stream), cancellation);
	}
	/// <summary>
	/// Opacity becomes the alpha channel: 0.5 gives Math.Round(127.5) = 128.
	/// </summary>
	static PdfSharp.Drawing.XColor Colour(Mark m)
	{
		var c = (Color)ColorConverter.ConvertFromString(m.Colour);
		return PdfSharp.Drawing.XColor.FromArgb((int)Math.Round(m.Opacity * 255), c.R, c.G, c.B);
	}
	sealed class PdfDrawAssets : IDisposable
	{
		/// <summary>
		/// Keyed by string reference rather than content, then by source page, so every page of one
		/// embedded PDF string shares an outer entry.
		/// </summary>
		readonly Dictionary<string, Dictionary<int,(MemoryStream Stream, PdfSharp.Drawing.XPdfForm Form)>> pdf = new(ReferenceEqualityComparer.Instance);
		/// <summary>
		/// The key includes opacity because Images.Png uses it when producing the PNG, so the same
		/// image at two opacities needs two entries.
		/// </summary>
		readonly Dictionary<string, (MemoryStream Stream, PdfSharp.Drawing.XImage Image)> images = new(StringComparer.Ordinal);
		public PdfSharp.Drawing.XPdfForm Pdf(Mark m)
		{
			if (!pdf.TryGetValue(m.PdfData, out var pages)) pdf[m.PdfData] = pages = new Dictionary<int,(MemoryStream,PdfSharp.Drawing.XPdfForm)>();
			if (!pages.TryGetValue(m.PdfPage, out var asset)) {
				var stream = new MemoryStream(Convert.FromBase64String(m.PdfData));
				// XPdfForm page numbers are one-based, while PdfPage is zero-based.
				var form = PdfSharp.Drawing.XPdfForm.FromStream(stream); form.PageNumber = m.PdfPage + 1;
				asset = pages[m.PdfPage] = (stream, form);
			}
			return asset.Form;
		}
		public PdfSharp.Drawing.XImage Image(Mark m)
		{
			var key = m.ImageData + "|" + m.Opacity.ToString(System.Globalization.CultureInfo.InvariantCulture);
			if (!images.TryGetValue(key, out var asset)) {
				var stream = new MemoryStream(Images.Png(m.ImageData, m.Opacity));
				var image = PdfSharp.Drawing.XImage.FromStream(stream);
				asset = images[key] = (stream, image);
			}
			return asset.Image;
		}
		/// <summary>
		/// Each form or image is disposed together with the memory stream it was read from.
		/// </summary>
		public void Dispose()
		{
			foreach (var asset in pdf.Values.SelectMany(x => x.Values)) {
				asset.Form.Dispose();
				asset.Stream.Dispose();
			}
			foreach (var asset in images.Values) {
				asset.Image.Dispose();
				asset.Stream.Dispose();
			}
		}
	}
	/// <summary>
	/// Line ends at (x+w, y+h), so W and H act as offsets and can describe any direction. Codes are
	/// drawn on a white background before their module rectangles. Text is clipped to its frame,
	/// the first baseline sits one font size below the top, and the graphics state is restored so
	/// the clip does not affect later marks.
	/// </summary>
	static void DrawPdf(PdfSharp.Drawing.XGraphics g, Mark m, PdfDrawAssets assets)
	{
		double x=m.X*Pt, y=m.Y*Pt, w=m.W*Pt, h=m.H*Pt;
		var pen = new PdfSharp.Drawing.XPen(Colour(m), m.Stroke * Pt);
		if (m.Kind == "Line") g.DrawLine(pen, x,y,x+w,y+h);
		else if (m.Kind == "Box") g.DrawRectangle(pen, x,y,w,h);
		else if (m.Kind == "Pdf") g.DrawImage(assets.Pdf(m), x,y,w,h);
		else if (m.Kind is "Image")
		{
			g.DrawImage(assets.Image(m), x,y,w,h);
		}
		else if (m.Kind is "QR" or "Code128") { g.DrawRectangle(PdfSharp.Drawing.XBrushes.White,x,y,w,h); foreach(var r in Codes.Rectangles(m)) g.DrawRectangle(new PdfSharp.Drawing.XSolidBrush(Colour(m)),r.X*Pt,r.Y*Pt,r.Width*Pt,r.Height*Pt); }
		else { var state=g.Save(); g.IntersectClip(new PdfSharp.Drawing.XRect(x,y,w,h)); var f=new PdfSharp.Drawing.XFont(Production.ResolveFont(m.FontFamily),Math.Max(.1,m.FontSize),m.Bold?PdfSharp.Drawing.XFontStyleEx.Bold:PdfSharp.Drawing.XFontStyleEx.Regular); int n=0; foreach(var s in Lines(m)) g.DrawString(s,f,new PdfSharp.Drawing.XSolidBrush(Colour(m)),new PdfSharp.Drawing.XPoint(x,y+m.FontSize+(n++)*m.FontSize*1.2)); g.Restore(state); }
	}
	/// <summary>
	/// Preview drawing in DIPs. Each mark's opacity is pushed and popped by the Pop at the end of
	/// the loop. Image and Pdf marks are both drawn from ImageData. A code that cannot be built
	/// gets a red outline so the preview still draws. Font size is converted from points to DIPs,
	/// and lines are placed by their top edge with 1.2 spacing.
	/// </summary>
	public static void Wpf(DrawingContext dc, IEnumerable<Mark> marks)
	{
		foreach (var m in marks)
		{
			var brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.Colour)); var pen=new Pen(brush,m.Stroke*Dip);
			double x=m.X*Dip,y=m.Y*Dip,w=m.W*Dip,h=m.H*Dip; dc.PushOpacity(m.Opacity);
			if(m.Kind=="Line") dc.DrawLine(pen,new Point(x,y),new Point(x+w,y+h));
			else if(m.Kind=="Box") dc.DrawRectangle(null,pen,new Rect(x,y,w,h));
			else if(m.Kind is "Image" or "Pdf")
			{
				dc.DrawImage(Images.Decode(m.ImageData), new Rect(x,y,w,h));
			}
			else if(m.Kind is "QR" or "Code128") {
				dc.DrawRectangle(Brushes.White,null,new Rect(x,y,w,h));
				try{foreach(var r in Codes.Rectangles(m)) dc.DrawRectangle(brush,null,new Rect(r.X*Dip,r.Y*Dip,r.Width*Dip,r.Height*Dip));}
				catch{dc.DrawRectangle(null,new Pen(Brushes.Red,1),new Rect(x,y,w,h));}
			}
			else { dc.PushClip(new RectangleGeometry(new Rect(x,y,w,h))); int n=0; foreach(var s in Lines(m)) { var f=new FormattedText(s,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily(Production.ResolveFont(m.FontFamily)),FontStyles.Normal,m.Bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal),Math.Max(.1,m.FontSize)*96/72,brush,1); dc.DrawText(f,new Point(x,y+(n++)*m.FontSize*1.2*96/72)); } dc.Pop(); }
			dc.Pop();
		}
	}
}
