using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfG;

/// <summary>
/// Detect blank form areas (underlines, boxes) on a rendered page and propose
/// text fields for them. Conservative: only strong rectangular/line candidates
/// on a locally white background are proposed.
/// </summary>
public static class FormDetection
{
    public static List<NewFormField> Detect(PdfDocument doc, int page)
    {
        doc.RequireEditable();
        var bmp = new FormatConvertedBitmap(doc.Render(page, 2.0), PixelFormats.Gray8, null, 0);
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        var pix = new byte[w * h];
        bmp.CopyPixels(pix, w, 0);
        bool Ink(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && pix[y * w + x] < 140;

        // 1) Find horizontal line segments: runs of dark pixels on a row.
        //    Bitmap coords = cssPx * 2.
        var lines = new List<(int x0, int y, int x1)>();
        // Both loops stop at 4000 segments to bound the quadratic dedupe check on busy pages.
        for (int y = 2; y < h - 2 && lines.Count < 4000; y++)
        {
            for (int x = 2; x < w - 2 && lines.Count < 4000; x++)
            {
                if (!Ink(x, y)) continue;
                int start = x;
                while (x < w - 2 && Ink(x, y)) x++;
                int len = x - start;
                // Runs shorter than 14 bitmap pixels (7 css px) are text strokes; runs spanning
                // 90% of the width are page rules or borders.
                if (len < 14 || len >= w * 0.9) continue;
                // dedupe
                if (lines.Any(l => Math.Abs(l.y - y) < 4 && Math.Abs(l.x0 - start) < 4 && Math.Abs(l.x1 - x) < 4)) continue;
                lines.Add((start, y, x));
            }
        }

        // 2) Candidate boxes: a line with a matching line below joined by a left side,
        //    or a long underline on its own.
        var boxes = new List<Rect>();
        foreach (var a in lines)
        {
            // Look for a matching line below.
            var down = lines.FirstOrDefault(l => l.y > a.y + 12 && l.y < a.y + 180 &&
                Math.Abs(l.x0 - a.x0) < 4 && Math.Abs(l.x1 - a.x1) < 4);
            Rect box;
            // A box needs the left edge (allowing one pixel either side) inked for over 80% of the
            // gap between the two lines; otherwise the top line falls back to the underline rule.
            if (down != default && Enumerable.Range(a.y + 2, down.y - a.y - 3).Count(y => Ink(a.x0, y) || Ink(a.x0 + 1, y) || Ink(a.x0 - 1, y)) > (down.y - a.y) * 0.8)
            {
                // vertical sides (with tolerance on brittle 1px bitmap lines)
                box = new Rect(a.x0 / 2.0, a.y / 2.0, (a.x1 - a.x0) / 2.0, (down.y - a.y) / 2.0);
            }
            else if (a.x1 - a.x0 >= 90 && a.y > 40)
            {
                // Underline only — propose a field just above it (SIGN HERE).
                box = new Rect(a.x0 / 2.0, (a.y - 30) / 2.0, (a.x1 - a.x0) / 2.0, 15);
            }
            else continue;
            // PdfFormCreation.Create takes no field under 6 points wide or high, so none is proposed.
            if (doc.PageBounds(page, box) is { Width: < 6 } or { Height: < 6 }) continue;
            // Boxes are scanned in line order, so the first accepted box wins any overlap; later
            // overlapping candidates are dropped.
            if (boxes.Any(r => r.IntersectsWith(box))) continue;

            // Confirm the box interior is blank (ink ≤ 3.5%).
            int inside = 0, inked = 0;
            // Samples every second pixel, inset 4 pixels from each edge so the border lines
            // themselves are not counted.
            for (int by = (int)(box.Top * 2) + 4; by < box.Bottom * 2 - 4; by += 2)
                for (int bx = (int)(box.Left * 2) + 4; bx < box.Right * 2 - 4; bx += 2)
                {
                    inside++;
                    if (Ink(bx, by)) inked++;
                }
            // Fewer than 4 samples means the box is too small to judge blank, so it is skipped.
            if (inside < 4 || inked > inside * 0.035) continue;

            boxes.Add(box);
            if (boxes.Count >= 80) break;
        }

        // Returning early avoids querying the document's fields and text when nothing was found.
        if (boxes.Count == 0) return new();

        // 3) Skip boxes that already carry a field, and label from nearby text.
        var existing = doc.FormFields(page).Select(f => doc.DisplayBounds(page, f.Bounds)).ToArray();
        var texts = doc.TextSelections(page).Select(t => (t.Text, Bounds: doc.DisplayBounds(page, t.Bounds))).ToArray();
        var taken = doc.AllFormFields().Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        var result = new List<NewFormField>();
        foreach (var box in boxes.OrderBy(b => b.Top).ThenBy(b => b.Left))
        {
            if (existing.Any(r => r.IntersectsWith(box))) continue;
            var best = texts.Where(t =>
                    (t.Bounds.Right <= box.Left + 4 && Math.Abs(t.Bounds.Top - box.Top) < 18) ||
                    (t.Bounds.Bottom <= box.Top + 3 && box.Top - t.Bounds.Bottom < 24 && Math.Abs(t.Bounds.Left - box.Left) < 30))
                .OrderBy(t => Math.Abs(t.Bounds.Right - box.Left) + Math.Abs(t.Bounds.Top - box.Top)).FirstOrDefault();
            string label = string.IsNullOrWhiteSpace(best.Text) ? "Field" :
                new string(best.Text!.Trim().TrimEnd(':').Where(c => !char.IsControl(c) && c != '.').Take(70).ToArray());
            if (string.IsNullOrWhiteSpace(label)) label = "Field";
            string name = label;
            // Appends " 2", " 3"… until the name is new across the whole document; names are
            // compared ordinally.
            for (int n = 2; !taken.Add(name); n++) name = label + " " + n;

            bool multiline = box.Height > 32;
            // Roughly square boxes of at least 6 points (see above) and at most 25 css px become
            // checkboxes, taking precedence over the multiline test.
            bool checkbox = box.Width is >= 6 and <= 25 && box.Height is >= 6 and <= 25 && box.Width / box.Height is > 0.65 and < 1.5;
            result.Add(new NewFormField(page, name,
                checkbox ? NewFieldKind.CheckBox : multiline ? NewFieldKind.Multiline : NewFieldKind.Text,
                doc.PageBounds(page, box)));
        }
        return result;
    }
}
