/*
 * Drives a MainWindow through a scripted series of selection gestures, context-menu commands and
 * object-list edits, and checks each result against the window's History document, revision
 * counter and SelectedObjects. Run seeds a page with four elements, then sends every check through
 * Require, which records a PASS line or throws on the first failure. The steps depend on their
 * order: each Undo restores the seeded layout that later gesture coordinates assume, and the
 * clamped move leaves the group at the page's right edge for the cancel, tiny-resize and
 * stale-gesture steps. Find walks the live visual tree to reach the page view, object list and
 * text blocks, and Capture renders the window to a PNG beside the saved document and PDF.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VectorForms;

public static class SelectionVerification
{
    public static IEnumerable<string> Run(MainWindow w, string folder)
    {
        // The 1e-5 tolerance absorbs floating-point drift from scaling, while exact == is used
        // where a value must stay untouched.
        bool Near(double a, double b) => Math.Abs(a - b) < 0.00001;
        var checks = new List<string>();
        void Require(bool good, string label)
        {
            if (!good) throw new Exception(label);
            checks.Add("PASS " + label);
        }
        // Any exception counts as the expected failure, and a call that returns normally makes
        // Require throw.
        void Throws(Action a, string label)
        { bool failed = false; try { a(); } catch { failed = true; } Require(failed, label); }
        // Clicks the real Undo entry of the page's context menu; Single throws unless there is
        // exactly one page view and one Undo item.
        void Undo() => Find<PageView>(w).Single().ContextMenu!.Items.OfType<MenuItem>().Single(i => i.Header?.ToString() == "Undo").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The union of a, b and c0 spans x 20–90 and y 30–65, and outside sits at 130,130 beyond
        // that box, so it is the control object that group edits must leave alone.
        var a = new Element { Kind = "Box", Text = "Frame", X = 20, Y = 30, W = 30, H = 20 };
        var b = Templates.Text("Alpha", 60, 40, 30, 10, 10, false);
        var c0 = new Element { Kind = "Line", Text = "Rule", X = 20, Y = 65, W = 70, H = 0 };
        var outside = Templates.Text("Outside", 130, 130, 50, 10, 10, false);
        string[] ids = [a.Id, b.Id, c0.Id];
        w.Commit(d => { d.Elements = [a, b, c0, outside]; d.Width = 210; d.Height = 297; d.Name = "Selection test"; d.Numbering = new Sequence { Count = 1 }; });
        w.SetSelection([]);
        long r = w.History.Revision;
        // The marquee from (10,20) to (100,80) starts on empty page area and fully encloses a, b
        // and c0 but not outside.
        w.BeginSelectionGesture(new(10, 20), false); w.ContinueSelectionGesture(new(100, 80));
        Require(w.History.Revision == r, "marquee preview is not a document edit");
        w.FinishSelectionGesture(new(100, 80));
        Require(w.SelectedObjects.ToHashSet().SetEquals(ids), "mouse marquee fully encloses three mixed vector objects");
        var list = Find<ListBox>(w).Single(x => x.DisplayMemberPath == "DisplayLabel");
        Require(list.SelectionMode == SelectionMode.Extended && list.SelectedItems.Count == 3, "canvas multi-selection is mirrored in extended object list");
        // The press at (25,30) lands on a's top-left corner, so it grabs the selection instead of
        // starting a marquee; the drag delta (10,15) should give a.X 30, b.Y 55 and c0.Y 80.
        w.BeginSelectionGesture(new(25, 30), false); w.ContinueSelectionGesture(new(35, 45));
        Require(w.History.Document.Elements[0].X == 20 && w.History.Revision == r, "group move preview leaves the model unchanged");
        w.FinishSelectionGesture(new(35, 45));
        Require(w.History.Revision == r + 1 && Near(w.History.Document.Elements[0].X, 30) && Near(w.History.Document.Elements[1].Y, 55) && Near(w.History.Document.Elements[2].Y, 80) && w.History.Document.Elements[3].X == 130, "drag moves the selected objects together in one revision and leaves others untouched");
        Undo();
        Require(w.History.Document.Elements[0].X == 20 && w.History.Document.Elements[1].Y == 40 && w.History.Document.Elements[2].Y == 65, "one Undo restores the whole mixed-object move");

        w.SetSelection([]);
        w.BeginSelectionGesture(new(100, 80), false); w.FinishSelectionGesture(new(10, 20));
        Require(w.SelectedObjects.ToHashSet().SetEquals(ids), "reverse-direction marquee selects the same enclosed objects");
        // (140,134) falls inside outside's box, which spans 130–180 by 130–140.
        w.BeginSelectionGesture(new(140, 134), true); w.FinishSelectionGesture(new(140, 134));
        Require(w.SelectedObjects.Count == 4, "Shift-click adds another object");
        // (40,65) lies on the horizontal line c0.
        w.BeginSelectionGesture(new(40, 65), true); w.FinishSelectionGesture(new(40, 65));
        Require(w.SelectedObjects.Count == 3 && !w.SelectedObjects.Contains(c0.Id), "Shift-click removes just the clicked selected object");

        w.SetSelection(ids); r = w.History.Revision;
        // (90,65) is the union's bottom-right corner, and dragging it to (160,100) doubles the 70
        // by 35 box about its fixed 20,30 origin: a becomes 60 by 40, b.X goes to 20+40*2=100 and
        // b's font goes from 10 to 20.
        w.BeginSelectionGesture(new(90, 65), false); w.ContinueSelectionGesture(new(160, 100)); w.FinishSelectionGesture(new(160, 100));
        var cur = w.History.Document.Elements;
        Require(w.History.Revision == r + 1 && Near(cur[0].W, 60) && Near(cur[0].H, 40) && Near(cur[1].X, 100) && Near(cur[1].FontSize, 20) && Near(cur[2].Stroke, .5) && cur[3].FontSize == 10, "corner handle scales geometry/text/line width proportionally as one edit");
        Undo();
        w.SetSelection(ids);
        // (90,47.5) is the midpoint of the union's right side, and moving it to 125 widens 70 to
        // 105, a factor of 1.5, so a.W goes from 30 to 45 while heights and font size stay the
        // same.
        w.BeginSelectionGesture(new(90, 47.5), false); w.FinishSelectionGesture(new(125, 47.5));
        Require(Near(w.History.Document.Elements[0].W, 45) && Near(w.History.Document.Elements[0].H, 20) && Near(w.History.Document.Elements[1].FontSize, 10), "side handle stretches group width while preserving group height");
        Undo();
        w.SetSelection(ids);
        // The requested dx of 975 is cut back so the union's right edge meets the 210 page width,
        // which leaves a at x 140 and b at 180. This clamped position stays in the document for
        // the steps that follow.
        w.BeginSelectionGesture(new(25, 30), false);
        w.FinishSelectionGesture(new(1000, 30));
        var union = SelectionGeometry.Bounds(w.History.Document.Elements.Where(e => ids.Contains(e.Id)));
        Require(Near(union.Right, 210) && Near(w.History.Document.Elements[1].X - w.History.Document.Elements[0].X, 40), "group movement clamps at the page edge without changing spacing");
        r = w.History.Revision;
        // (145,30) is on a at its clamped position, and cancelling must put back both the model
        // and the selection.
        w.BeginSelectionGesture(new(145, 30), false); w.ContinueSelectionGesture(new(145, 50)); w.CancelSelectionGesture(true);
        Require(w.History.Revision == r && Near(w.History.Document.Elements[0].Y, 30) && w.SelectedObjects.ToHashSet().SetEquals(ids), "Escape/cancel restores the model and selection with no Undo entry");
        // (210,65) is the union's bottom-right corner after the clamp; finishing at (143.5,31.75)
        // shrinks 70 by 35 to 3.5 by 1.75, a factor of 0.05 that would make b's font 0.5.
        w.BeginSelectionGesture(new(210, 65), false);
        Throws(() => w.FinishSelectionGesture(new(143.5, 31.75)), "invalid tiny resize is rejected instead of making unreadable text");
        Require(w.History.Revision == r && Near(w.History.Document.Elements[1].FontSize, 10), "failed resize preserves the full previous model and revision");
        w.BeginSelectionGesture(new(145, 30), false);
        // Committing between begin and finish raises the revision under the open gesture, so
        // finishing has to detect that the document it started from is outdated.
        w.Commit(d => d.Name = "Concurrent edit"); r = w.History.Revision;
        Throws(() => w.FinishSelectionGesture(new(145, 50)), "stale drag cannot overwrite a concurrent document edit");
        Require(w.History.Revision == r && w.History.Document.Name == "Concurrent edit" && w.History.Document.Elements[0].Y == 30, "stale gesture retains the newer document");

        w.SetSelection(ids);
        var page = Find<PageView>(w).Single();
        // Deletion goes through the menu item's Click event rather than a window method, so the
        // menu wiring is covered too.
        var delete = page.ContextMenu!.Items.OfType<MenuItem>().Single(i => i.Header?.ToString() == "Delete selected");
        r = w.History.Revision; delete.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Require(w.History.Document.Elements.Count == 1 && w.History.Document.Elements[0].Id == outside.Id && w.History.Revision == r + 1, "actual context Delete removes the entire selected group once");
        Undo();
        Require(w.History.Document.Elements.Count == 4, "one Undo restores every deleted object");
        w.SetSelection(ids);
        var duplicate = page.ContextMenu!.Items.OfType<MenuItem>().Single(i => i.Header?.ToString() == "Duplicate selected");
        duplicate.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Three copies join the four originals, and the selection moves to the copies, none of
        // which share an id with the originals.
        Require(w.History.Document.Elements.Count == 7 && w.SelectedObjects.Count == 3 && !w.SelectedObjects.Any(ids.Contains), "context Duplicate creates and selects an independent copy of the whole group");
        Undo();
        w.SetSelection(ids);
        // After the Undo the first two elements are a and b, and selecting only them in the list
        // should narrow the canvas selection from three to two.
        list.SelectedItems.Clear(); list.SelectedItems.Add(w.History.Document.Elements[0]); list.SelectedItems.Add(w.History.Document.Elements[1]);
        Require(w.SelectedObjects.Count == 2 && w.SelectedObjects.Contains(a.Id) && w.SelectedObjects.Contains(b.Id), "object list multiple selection updates canvas selection");
        w.SelectAllObjects(); Require(w.SelectedObjects.Count == 4, "Select all includes all editable objects");
        w.SetSelection(ids);
        // Forces a layout pass so the page view and properties panel reflect the new selection
        // before the visual tree is searched and captured.
        w.UpdateLayout();
        Require(page.SelectedIds.Count == 3 && Find<TextBlock>(w).Any(t => t.Text == "3 OBJECTS SELECTED"), "actual canvas and properties show the multi-object selection");
        Capture(w, Path.Combine(folder, "multi-selection.png"));
        Store.Save(Path.Combine(folder, "selection-result.vform"), w.History.Document);
        Layout.Pdf(Path.Combine(folder, "selection-result.pdf"), w.History.Document);
        Require(w.SelectedObjects.Count == 3, "PDF export does not disturb selection");
        // A lone zero-width line dragged by its SE handle from bottom 40 to 70 on a 210 by 297
        // page doubles its height to 60, and its zero width must not produce a non-finite scale.
        var tiny = SelectionGeometry.Resize([new() { Kind = "Line", X = 10, Y = 10, W = 0, H = 30 }], "SE", new(10, 70), 210, 297)[0];
        Require(Near(tiny.W, 0) && Near(tiny.H, 60) && double.IsFinite(tiny.FontSize), "zero-width line can resize without invalid arithmetic");
        // Reached only when every Require passed, so the list holds one PASS entry per check.
        return checks;
    }
    static void Capture(Window w, string path)
    {
        // The bitmap size truncates the window's laid-out ActualWidth and ActualHeight to whole
        // pixels at 96 dpi.
        var bmp = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(w); var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path); enc.Save(fs);
    }
    /// <summary>
    /// Lazily yields the root when it matches and then every matching descendant, depth-first,
    /// following only visual children.
    /// </summary>
    static IEnumerable<T> Find<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T exact) yield return exact;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++) foreach (var child in Find<T>(VisualTreeHelper.GetChild(root, i))) yield return child;
    }
}
