/*
 * Turns barcode values into drawable geometry and decides which licence tier a form needs. Codes
 * validates a value, encodes it once into a cached module matrix, and turns each row's dark runs
 * into rectangles for drawing; Check rejects frames whose modules would be too narrow. It can also
 * read a QR or Code 128 value back from an image file. FeatureAccess maps feature names to minimum
 * tiers, derives the current tier from the licensing client, and CheckOutput scans a document for
 * every gated feature before output.
 */
namespace VectorForms;
using Store = FormStore;

using SharedRegistration;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Mail;
using System.Printing;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SysIO = System.IO;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

public static class Codes
{
    /// <summary>
    /// Shared across threads under the lock below; it is emptied wholesale once it reaches 512
    /// entries, so it never holds more.
    /// </summary>
    private static readonly Dictionary<string, BitMatrix> Cache = new();
    public static object DecodeFile(string path)
    {
        // The file bytes go through Images.Decode as Base64, then convert to four bytes per pixel
        // so the stride is width times 4.
        var bitmap = new FormatConvertedBitmap(Images.Decode(Convert.ToBase64String(File.ReadAllBytes(path))), PixelFormats.Bgra32, null, 0);
        int stride = bitmap.PixelWidth * 4; var pixels = new byte[stride * bitmap.PixelHeight]; bitmap.CopyPixels(pixels, stride, 0);
        var result = new BarcodeReaderGeneric { Options = new DecodingOptions { TryHarder = true,
            PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE, BarcodeFormat.CODE_128 } } }
            .Decode(new RGBLuminanceSource(pixels, bitmap.PixelWidth, bitmap.PixelHeight, RGBLuminanceSource.BitmapFormat.BGRA32));
        // When nothing decodes, both text and format are null rather than an exception.
        return new { text = result?.Text, format = result?.BarcodeFormat.ToString() };
    }

    public static BitMatrix Matrix(string kind, string value)
    {
        if (string.IsNullOrEmpty(value)) throw new InvalidDataException("Code content is empty. Supply a number, text or a populated merge field.");
        // Allows 1 to 200 characters from space to tilde; an empty value is already rejected
        // above.
        if (kind == "Code128" && (value.Length > 200 || value.Any(c => c < ' ' || c > '~')))
            throw new InvalidDataException("Code 128 supports 1–200 printable ASCII characters here. Use QR for international text.");
        if (kind == "QR" && Encoding.UTF8.GetByteCount(value) > 1000)
            throw new InvalidDataException("Keep each QR value below 1,000 UTF-8 bytes.");
        // Any kind other than "QR" is encoded as Code 128.
        string key = kind + "|" + value;
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
            var writer = new BarcodeWriterGeneric
            {
                Format = kind == "QR" ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = 0, Height = 0, Margin = kind == "QR" ? 4 : 10 }
            };
            writer.Options.Hints[EncodeHintType.CHARACTER_SET] = "UTF-8";
            var matrix = writer.Encode(value);
            if (Cache.Count >= 512) Cache.Clear();
            return Cache[key] = matrix;
        }
    }

    /// <summary>
    /// An iterator, so validation and encoding happen on first enumeration, not at the call.
    /// </summary>
    public static IEnumerable<Rect> Rectangles(Mark m)
    {
        var matrix = Matrix(m.Kind, m.Text);
        double width = m.W, height = m.H, x = m.X, y = m.Y;
        if (m.Kind == "QR")
        {
            // Keep true squares square; the quiet zone is included in the matrix.
            width = height = Math.Min(width, height);
            // Example: a 40 by 30 QR frame becomes a 30 square shifted 5 right and 0 down.
            x += (m.W - width) / 2; y += (m.H - height) / 2;
        }
        double cell = width / matrix.Width, cellHeight = height / matrix.Height;
        for (int row = 0; row < matrix.Height; row++)
        {
            for (int col = 0; col < matrix.Width;)
            {
                if (!matrix[col, row]) { col++; continue; }
                // Adjacent dark modules merge into one rectangle; dark columns 3 to 5 give one
                // rectangle at 3 cells, 3 cells wide.
                int start = col;
                while (col < matrix.Width && matrix[col, row]) col++;
                yield return new Rect(x + start * cell, y + row * cellHeight, (col - start) * cell, cellHeight);
            }
        }
    }

    public static void Check(Mark m)
    {
        var matrix = Matrix(m.Kind, m.Text);
        // Module size is the frame span divided by matrix width, quiet zone included; a version 1
        // QR is 21 plus 2×4, so 29 modules, and a 30 square gives about 1.03, above 0.25.
        double module = m.Kind == "QR" ? Math.Min(m.W, m.H) : m.W;
        double minimum = m.Kind == "QR" ? 0.25 : 0.15;
        if (module / matrix.Width < minimum)
            throw new InvalidDataException($"{m.Kind} content is too dense for this frame. Enlarge it or shorten the value (minimum module {minimum:0.##} mm).");
    }
}

public enum Experience { Easy, Business, Pro, ProPlus }

public sealed record LicenceAccess(Experience Maximum, string Description, bool Registered);

public static class FeatureAccess
{
    /// <summary>
    /// Unknown feature names fall to Easy and are always allowed.
    /// </summary>
    public static Experience Minimum(string feature) => feature switch
    {
        "Records" or "Calculations" or "AdvancedNumbering" => Experience.Business,
        "Precision" or "Pages" or "Fonts" => Experience.Pro,
        "Codes" or "PDF" or "Production" => Experience.ProPlus,
        _ => Experience.Easy
    };

    /// <summary>
    /// Every outcome except a signed edition yields ProPlus, and only the registered flag differs.
    /// Otherwise the cached lease's signature is checked against the configured public key, and the
    /// payload's "edition" field chooses the tier.
    /// </summary>
    public static LicenceAccess Current()
    {
        try
        {
            var lease = LicensingClient.Current();
            if (lease == null)
                return new LicenceAccess(Experience.ProPlus,
                    "Unregistered · full tools with the confirmed numbering allowance", false);
            if (lease.Kind is "trial7" or "trial30") return new LicenceAccess(Experience.ProPlus, "Active full-production trial", true);
            using var payload = JsonDocument.Parse(LicensingClient.VerifySignature(
                LicensingClient.ReadCache().Lease ?? throw new InvalidDataException("Missing signed licence."), LicensingClient.Configuration.PublicKeyPem));
            var root = payload.RootElement;
            string edition = root.TryGetProperty("edition", out var value) ? value.GetString() ?? "" : "";
            return edition.Length == 0
                ? new LicenceAccess(Experience.ProPlus, "Registered · existing full entitlement", true)
                : FromEdition(edition);
        }
        // Missing, expired, tampered, revoked or seat-limited licences stop at
        // the confirmed numbering cap.
        catch { return new LicenceAccess(Experience.ProPlus, "Registration needs attention · reduced numbering allowance", false); }
    }

    /// <summary>
    /// Removes case, spaces and hyphens, so "Pro Plus" and "PRO-PLUS" both become "proplus"; an
    /// unknown signed edition is still marked registered but limited to Easy.
    /// </summary>
    public static LicenceAccess FromEdition(string edition) => edition.ToLowerInvariant()
        .Replace(" ", "").Replace("-", "") switch
        {
            "easy" => new(Experience.Easy, "Easy licence", true),
            "business" => new(Experience.Business, "Business licence", true),
            "pro" => new(Experience.Pro, "Pro licence", true),
            "pro+" or "proplus" => new(Experience.ProPlus, "Pro+ licence", true),
            _ => new(Experience.Easy, "Unknown signed edition · check Registration", true)
        };

    /// <summary>
    /// Compares the enum values, so a higher level passes every lower minimum.
    /// </summary>
    public static bool Can(string feature, LicenceAccess? access = null) =>
        (access ?? Current()).Maximum >= Minimum(feature);

    public static void Require(string feature)
    {
        // Reads the licence again on every call.
        if (!Can(feature)) throw new InvalidDataException($"This feature requires a {Label(Minimum(feature))} licence or an active full-production trial. The control remains visible so you can inspect the workflow.");
    }

    public static string Label(Experience level) =>
        level == Experience.ProPlus ? "Pro+" : level.ToString();

    public static void CheckOutput(FormDocument d, LicenceAccess? access = null)
    {
        // Reading the licence once here keeps each Can call below from repeating it.
        var current = access ?? Current();
        var needs = new List<string>();
        // 320 by 450 in either orientation, within 0.1, needs Production; any other size than 210
        // by 297 portrait, landscape included, needs Precision.
        if ((Math.Abs(d.SheetWidth - 320) < .1 && Math.Abs(d.SheetHeight - 450) < .1) ||
            (Math.Abs(d.SheetWidth - 450) < .1 && Math.Abs(d.SheetHeight - 320) < .1))
            needs.Add("Production");
        else if (Math.Abs(d.SheetWidth - 210) > .1 || Math.Abs(d.SheetHeight - 297) > .1) needs.Add("Precision");
        // Any change from the plain 1, 2, 3 sequence with no prefix, suffix, end or skips counts
        // as advanced numbering.
        if (d.Numbering.Start != "1" || d.Numbering.End != "" || d.Numbering.Digits != 1 ||
            d.Numbering.Step != "1" || d.Numbering.Prefix != "" || d.Numbering.Suffix != "" ||
            d.Numbering.Skip != "" || d.Numbering.Descending)
            needs.Add("AdvancedNumbering");
        if (d.Filled) needs.Add("Calculations");
        if (d.UseRecords) needs.Add("Records");
        if (d.PageCount > 1) needs.Add("Pages");
        if (d.AllElements.Any(e => e.FontFamily != "Arial")) needs.Add("Fonts");
        if (d.AllElements.Any(e => e.Kind == "Pdf")) needs.Add("PDF");
        if (d.AllElements.Any(e => e.Kind is "QR" or "Code128")) needs.Add("Codes");
        if (d.Numbering.CutStack || Finishing.Enabled(d)) needs.Add("Production");
        // Only the first unmet feature, in the order added, is reported.
        string? missing = needs.FirstOrDefault(f => !Can(f, current));
        if (missing != null) throw new InvalidDataException($"This form uses {missing}, requiring {Label(Minimum(missing))}. Your saved project is preserved; use an appropriate signed licence or trial to produce it.");
    }
}
