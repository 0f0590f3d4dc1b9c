/*
 * Turns raw PDF bytes into checked page records with rendered preview images, then installs the
 * chosen pages as locked, full-page background elements of a FormDocument. InspectAsync runs
 * first; Apply takes its page list together with the same bytes and embeds the whole file in every
 * element beside that element's page index. VerifySource later reopens the embedded data to
 * confirm the stored index still exists in it.
 */
using Windows.Storage.Streams;
using Pdf = PdfSharp.Pdf;
using WinPdf = Windows.Data.Pdf;

namespace VectorForms;

public sealed record PdfAssetPage(int Index, double Width, double Height, string Preview);

public static class PdfAssets
{
    public static async Task<List<PdfAssetPage>> InspectAsync(byte[] bytes, CancellationToken cancellation = default)
    {
        if (bytes.Length > 20_971_520) throw new InvalidDataException("Use a PDF below 20 MB; simplify or split large source files first.");
        using MemoryStream input = new MemoryStream(bytes);
        WinPdf.PdfDocument source = await WinPdf.PdfDocument.LoadFromStreamAsync(input.AsRandomAccessStream());
        if (source.PageCount is < 1 or > 20) throw new InvalidDataException("Import up to 20 PDF pages at a time. Split larger documents first.");
        var pages = new List<PdfAssetPage>();
        for (uint i = 0; i < source.PageCount; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            using var page = source.GetPage(i);
            // Page size is in device-independent pixels at 96 per inch, so dividing by 96 and
            // multiplying by 25.4 gives millimetres; a width of 794 becomes about 210 mm.
            double width = page.Size.Width * 25.4 / 96, height = page.Size.Height * 25.4 / 96;
            if (width is < 50 or > 500 || height is < 50 or > 500) throw new InvalidDataException("PDF page dimensions must be 50–500 mm.");
            using InMemoryRandomAccessStream image = new InMemoryRandomAccessStream();
            // Preview width targets 240 pixels per inch of page width, clamped to 480–4000; a 210
            // mm page gives 210 / 25.4 × 240 ≈ 1984 pixels.
            uint pixels = (uint)Math.Clamp(width / 25.4 * 240, 480, 4000);
            await page.RenderToStreamAsync(image, new WinPdf.PdfPageRenderOptions { DestinationWidth = pixels });
            // Rewinds so the copy reads the rendered image from its start.
            image.Seek(0);
            using Stream png = image.AsStreamForRead();
            using MemoryStream buffer = new MemoryStream();
            await png.CopyToAsync(buffer, cancellation);
            pages.Add(new PdfAssetPage((int)i, width, height, Convert.ToBase64String(buffer.ToArray())));
        }
        return pages;
    }

    public static void Apply(FormDocument d, byte[] bytes, List<PdfAssetPage> pages, bool all)
    {
        string data = Convert.ToBase64String(bytes);
        // When all is false, only the first page is imported.
        List<PdfAssetPage> chosen = all ? pages : pages.Take(1).ToList();
        // Every page must match the first within 0.1 mm, because the document holds a single page
        // size.
        if (chosen.Any(p => Math.Abs(p.Width - chosen[0].Width) > 0.1 || Math.Abs(p.Height - chosen[0].Height) > 0.1))
            throw new InvalidDataException("This form uses equal-size design pages. Import a source with matching page dimensions.");
        d.Width = chosen[0].Width; d.Height = chosen[0].Height; d.EditorPage = 0;
        // Replacing both lists discards the whole previous design rather than merging into it.
        d.PrimaryElements = new List<Element>(); d.ExtraPages = new List<DesignPage>();
        foreach (PdfAssetPage source in chosen)
        {
            var element = new Element { Kind = "Pdf", Text = $"Imported PDF page {source.Index + 1}", X = 0, Y = 0,
                W = d.Width, H = d.Height, PdfData = data, PdfPage = source.Index, ImageData = source.Preview, Locked = true };
            // The first chosen page fills the primary page; each other page becomes its own design
            // page holding one element.
            if (source == chosen[0]) d.PrimaryElements.Add(element);
            else d.ExtraPages.Add(new DesignPage { Name = $"PDF page {source.Index + 1}", Elements = { element } });
        }
        d.Validate();
    }

    public static void VerifySource(Element e)
    {
        using MemoryStream input = new MemoryStream(Convert.FromBase64String(e.PdfData));
        using Pdf.PdfDocument document = Pdf.IO.PdfReader.Open(input, Pdf.IO.PdfDocumentOpenMode.Import);
        // Only an index past the last page is rejected here.
        if (e.PdfPage >= document.PageCount) throw new InvalidDataException("An embedded PDF page index is invalid.");
    }
}

public sealed class DesignPage { public string Name { get; set; } = "Continuation"; public List<Element> Elements { get; set; } = new(); }
