/*
 * Builds the optional pre-press marks for one output sheet: corner crop marks around every placed
 * form, two registration crosses centred on the top and bottom edges, and a one-line job slug near
 * the bottom. Reserve gives the margin these marks need. Marks returns them as ordinary Line and
 * Text marks with ids starting "@", and it rejects the whole set if any mark falls off the sheet.
 */
using System.Windows;

namespace VectorForms;

/// Optional pre-press outputs.
public static class Finishing
{
    public static bool Enabled(FormDocument d) => d.CropMarks || d.RegistrationMarks || d.JobSlug;
    /// <summary>
    /// The result is zero when no mark is enabled and never below 4 otherwise. For example, length
    /// 3 and offset 2 give 5.
    /// </summary>
    public static double Reserve(FormDocument d) => Enabled(d) ? Math.Max(4, d.MarkLength + d.MarkOffset) : 0;

    /// <summary>
    /// A rule with height 0 is horizontal and a rule with width 0 is vertical, drawn with the given
    /// stroke.
    /// </summary>
    private static Mark Rule(string id, double x, double y, double w, double h, double stroke)
        => new("Line", id, x, y, w, h, "", 8, false, "#000000", stroke, 1, "", "Arial", "", 0);

    public static List<Mark> Marks(FormDocument d, IEnumerable<SheetSlot> slots)
    {
        var result = new List<Mark>();
        var all = slots.ToList();
        if (d.CropMarks)
            foreach (var s in all)
            {
                var (scale, l, t) = Layout.Placement(d, s.Column, s.Row);
                // Placement returns a scale and the form's origin, so the right and bottom edges
                // are the size times the scale.
                var r = l + d.Width * scale;
                var b = t + d.Height * scale;
                var length = d.MarkLength;
                var o = d.MarkOffset;
                var prefix = "@crop:" + s.Index;
                // Each corner gets one horizontal and one vertical rule, each starting o away from
                // the form's edge. For example, l=10, o=2 and length=3 give a horizontal rule from
                // 5 to 8.
                result.AddRange([
                    Rule(prefix + "a", l - o - length, t, length, 0, d.MarkStroke), Rule(prefix + "b", l, t - o - length, 0, length, d.MarkStroke),
                    Rule(prefix + "c", r + o, t, length, 0, d.MarkStroke), Rule(prefix + "d", r, t - o - length, 0, length, d.MarkStroke),
                    Rule(prefix + "e", l - o - length, b, length, 0, d.MarkStroke), Rule(prefix + "f", l, b + o, 0, length, d.MarkStroke),
                    Rule(prefix + "g", r + o, b, length, 0, d.MarkStroke), Rule(prefix + "h", r, b + o, 0, length, d.MarkStroke),
                ]);
            }
        if (d.RegistrationMarks)
        {
            // Each cross is 2 wide and 2 tall and sits half the reserve in from the top or bottom
            // edge.
            var reserved = Reserve(d) / 2;
            foreach (var p in new[] { new Point(d.SheetWidth / 2, reserved), new Point(d.SheetWidth / 2, d.SheetHeight - reserved) })
            {
                result.Add(Rule("@registration", p.X - 1, p.Y, 2, 0, .1));
                result.Add(Rule("@registration", p.X, p.Y - 1, 0, 2, .1));
            }
        }
        if (d.JobSlug && all.Count > 0)
        {
            // The sheet number comes from the first slot and is shown one-based, and the text is
            // cut to 110 characters.
            var text = $"{d.Code} · {d.Name} · sheet {all[0].Sheet + 1} · {d.SheetWidth:0.#} × {d.SheetHeight:0.#} mm";
            result.Add(new Mark("Text", "@job-slug", 5, d.SheetHeight - 3.3, d.SheetWidth - 10, 3, text.Length > 110 ? text[..110] : text, 6, false, "#000000", 0.1, 1, "", "Arial", "", 0));
        }
        // With a tolerance of 1e-3, one stray mark throws and no marks are returned.
        foreach (var m in result)
            if (m.X < -1e-3 || m.Y < -1e-3 || m.X + m.W > d.SheetWidth + 1e-3 || m.Y + m.H > d.SheetHeight + 1e-3)
                throw new InvalidDataException("Finishing marks fall outside the output sheet. Use a larger sheet or increase the margins.");
        return result;
    }
}
