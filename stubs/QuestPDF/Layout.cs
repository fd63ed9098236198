// Stand-in for QuestPDF on this machine (not QuestPDF): a plain layout engine behind the fluent calls.
// Every element answers Layout(..., draw): with draw false it only says how much of it fits in the box
// (all, part, or nothing), with draw true it paints that much through PDFsharp and remembers its progress.
// Columns, tables (by rows, header repeated) and text (by lines) continue on the next page; rows,
// images and lines move whole. Fonts are the DejaVu fonts of this machine.
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal enum Fit { Full, Partial, Wrap }

    internal readonly record struct Plan(Fit Fit, float Width, float Height)
    {
        public static readonly Plan Wrap = new(Fit.Wrap, 0, 0);
        public static readonly Plan Empty = new(Fit.Full, 0, 0);
    }

    // Per-document drawing state. Force is set when nothing fits on a fresh page: the first element
    // in reading order then takes the space anyway, so the layout always moves on.
    internal sealed class Context
    {
        public XGraphics Graphics = null!;
        public bool Force;
        private readonly Dictionary<(float, bool, bool), XFont> fonts = new();

        public XFont Font(float size, bool bold, bool italic)
        {
            if (!fonts.TryGetValue((size, bold, italic), out var font))
                fonts[(size, bold, italic)] = font = new XFont(DejaVuFonts.Family, size,
                    (bold ? XFontStyleEx.Bold : 0) | (italic ? XFontStyleEx.Italic : 0), new XPdfFontOptions(PdfFontEncoding.Unicode));
            return font;
        }
    }

    internal abstract class Element
    {
        public const float Eps = 0.01f, Unbounded = 1e6f;
        public abstract Plan Layout(Context c, float x, float y, float w, float h, bool draw);
        public Plan Measure(Context c, float w, float h) => Layout(c, 0, 0, w, h, false);
        // Drawing a measured child: a finished child gets its own height, a split one the whole box.
        public void Draw(Context c, Plan p, float x, float y, float w, float h) => Layout(c, x, y, w, p.Fit == Fit.Full ? p.Height : h, true);
        public virtual void Reset() { }
    }

    // A place for one child: what IContainer stands for.
    internal sealed class Slot : Element, ITableCellContainer
    {
        public Element? Child, Owner;
        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw) => Child?.Layout(c, x, y, w, h, draw) ?? Plan.Empty;
        public override void Reset() => Child?.Reset();
    }

    internal abstract class Wrapper : Element
    {
        public readonly Slot Inner = new();
        protected Wrapper() => Inner.Owner = this;
        public override void Reset() => Inner.Reset();
    }

    internal sealed class PaddingElement(float left, float top, float right, float bottom) : Wrapper
    {
        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            var inner = h - top - bottom;
            if (inner < -Eps && !c.Force) return Plan.Wrap;
            var p = Inner.Layout(c, x + left, y + top, Math.Max(0, w - left - right), Math.Max(0, inner), draw);
            return p.Fit == Fit.Wrap ? p : p with { Width = p.Width + left + right, Height = p.Height + top + bottom };
        }
    }

    internal sealed class BackgroundElement(XColor color) : Wrapper
    {
        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            if (draw) c.Graphics.DrawRectangle(new XSolidBrush(color), x, y, w, h);
            return Inner.Layout(c, x, y, w, h, draw);
        }
    }

    internal sealed class BorderElement(float left, float top, float right, float bottom) : Wrapper
    {
        public XColor Color = XColors.Black;

        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            var p = Inner.Layout(c, x, y, w, h, draw);
            if (!draw) return p;
            void Line(float width, float x1, float y1, float x2, float y2) { if (width > 0) c.Graphics.DrawLine(new XPen(Color, width), x1, y1, x2, y2); }
            Line(left, x, y, x, y + h);
            Line(top, x, y, x + w, y);
            Line(right, x + w, y, x + w, y + h);
            Line(bottom, x, y + h, x + w, y + h);
            return p;
        }
    }

    // Shrinks the child to its natural width and places it left (0), centred (0.5) or right (1).
    internal sealed class AlignElement(float position) : Wrapper
    {
        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            var p = Inner.Measure(c, w, h);
            if (p.Fit == Fit.Wrap) return p;
            var width = Math.Min(p.Width, w);
            if (draw) Inner.Layout(c, x + (w - width) * position, y, width, h, true);
            return p;
        }
    }

    // A fixed width and/or height; a fixed height forces its child into the box.
    internal sealed class SizeElement(float? width, float? height) : Wrapper
    {
        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            var ww = Math.Min(width ?? w, w);
            if (height is not { } fixedHeight)
            {
                var p = Inner.Layout(c, x, y, ww, h, draw);
                return p.Fit == Fit.Wrap || width is null ? p : p with { Width = ww };
            }
            if (fixedHeight > h + Eps && !c.Force) return Plan.Wrap;
            var hh = Math.Min(fixedHeight, h);
            var force = c.Force;
            c.Force = true;
            var q = Inner.Layout(c, x, y, ww, hh, draw);
            c.Force = force;
            return new(Fit.Full, width is null && q.Fit != Fit.Wrap ? q.Width : ww, hh);
        }
    }

    internal sealed class ShowOnceElement : Wrapper
    {
        private bool shown;

        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            if (shown) return Plan.Empty;
            var p = Inner.Layout(c, x, y, w, h, draw);
            shown |= draw;
            return p;
        }
    }

    internal sealed class ColumnElement : Element
    {
        public readonly List<Slot> Items = new();
        public float Spacing;
        private int next;

        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            float used = 0, width = 0;
            var placed = false;
            var force = c.Force;
            var i = next;
            var fit = Fit.Full;
            for (; i < Items.Count; i++)
            {
                var gap = placed ? Spacing : 0;
                var room = h - used - gap;
                if (room < -Eps) { fit = Fit.Partial; break; }
                var p = Items[i].Measure(c, w, Math.Max(0, room));
                if (p.Fit == Fit.Wrap) { fit = Fit.Partial; break; }
                if (draw) Items[i].Draw(c, p, x, y + used + gap, w, Math.Max(0, room));
                used += gap + p.Height;
                width = Math.Max(width, p.Width);
                placed = true;
                c.Force = false;
                if (p.Fit == Fit.Partial) { fit = Fit.Partial; break; }
            }
            c.Force = force;
            if (!placed && i < Items.Count) return Plan.Wrap;
            if (draw) next = i;
            return new(fit, width, used);
        }

        public override void Reset() { next = 0; Items.ForEach(s => s.Reset()); }
    }

    internal sealed class RowElement : Element
    {
        private readonly List<(float Size, bool Constant, Slot Slot)> items = new();

        public IContainer Add(float size, bool constant) { var slot = new Slot(); items.Add((size, constant, slot)); return slot; }

        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            var fixedWidth = items.Where(i => i.Constant).Sum(i => i.Size);
            var relative = items.Where(i => !i.Constant).Sum(i => i.Size);
            var free = Math.Max(0, w - fixedWidth);
            var widths = items.Select(i => i.Constant ? i.Size : relative > 0 ? free * i.Size / relative : 0).ToList();
            float height = 0;
            for (var k = 0; k < items.Count; k++)
            {
                var p = items[k].Slot.Measure(c, widths[k], h);
                // A row whose items do not all fit is moved whole to the next page, whereas in
                // QuestPDF a row can be split, with its items continuing on the next page.
                if (p.Fit != Fit.Full && !c.Force) return Plan.Wrap;
                height = Math.Max(height, p.Fit == Fit.Full ? p.Height : h);
            }
            var left = x;
            for (var k = 0; draw && k < items.Count; left += widths[k], k++)
                items[k].Slot.Layout(c, left, y, widths[k], height, true);
            return new(Fit.Full, relative > 0 ? w : Math.Min(w, fixedWidth), height);
        }

        public override void Reset() => items.ForEach(i => i.Slot.Reset());
    }

    // Cells fill the columns left to right, one row after another; header rows repeat on every page.
    internal sealed class TableElement : Element
    {
        public readonly List<(float Size, bool Constant)> Columns = new();
        public readonly List<Slot> HeaderCells = new(), Cells = new();
        private int nextRow;

        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            var n = Math.Max(1, Columns.Count);
            var fixedWidth = Columns.Where(i => i.Constant).Sum(i => i.Size);
            var relative = Columns.Where(i => !i.Constant).Sum(i => i.Size);
            var free = Math.Max(0, w - fixedWidth);
            var widths = Columns.Count == 0 ? new List<float> { w }
                : Columns.Select(i => i.Constant ? i.Size : relative > 0 ? free * i.Size / relative : 0).ToList();
            var header = HeaderCells.Chunk(n).ToList();
            var rows = Cells.Chunk(n).ToList();
            HeaderCells.ForEach(s => s.Reset());

            float RowHeight(Slot[] row) => row.Select((s, k) => s.Measure(c, widths[k], Unbounded).Height).DefaultIfEmpty(0).Max();
            var heights = header.Select(RowHeight).ToList();
            var used = heights.Sum();
            if (used > h + Eps && !c.Force) return Plan.Wrap;
            var last = nextRow;
            for (; last < rows.Count; last++)
            {
                var rh = RowHeight(rows[last]);
                if (used + rh > h + Eps && !(c.Force && last == nextRow)) break;
                heights.Add(rh);
                used += rh;
            }
            if (last == nextRow && last < rows.Count) return Plan.Wrap;
            if (draw)
            {
                var top = y;
                var drawn = header.Concat(rows.Skip(nextRow).Take(last - nextRow)).ToList();
                for (var r = 0; r < drawn.Count; top += heights[r], r++)
                {
                    var left = x;
                    for (var k = 0; k < drawn[r].Length; left += widths[k], k++)
                        drawn[r][k].Layout(c, left, top, widths[k], heights[r], true);
                }
                nextRow = last;
            }
            return new(last == rows.Count ? Fit.Full : Fit.Partial, w, used);
        }

        public override void Reset() { nextRow = 0; HeaderCells.ForEach(s => s.Reset()); Cells.ForEach(s => s.Reset()); }
    }

    internal sealed class TextElement(string text) : Element
    {
        public float Size = 12, Align = -1;
        public bool Bold, Italic;
        public XColor Color = XColors.Black;
        private int nextLine;
        private (XFont Font, float Width, List<string> Lines)? cache;

        // Word wrapping; a word wider than the line is cut by characters.
        private List<string> Lines(Context c, XFont font, float w)
        {
            if (cache is { } k && k.Font == font && Math.Abs(k.Width - w) < Eps) return k.Lines;
            double Width(string s) => c.Graphics.MeasureString(s, font).Width;
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n'))
            {
                string? line = null;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line is null ? word : line + " " + word;
                    if (line is null || Width(candidate) <= w + Eps) { line = candidate; continue; }
                    lines.Add(line);
                    line = word;
                }
                line ??= "";
                while (line.Length > 1 && Width(line) > w + Eps)
                {
                    var cut = line.Length - 1;
                    while (cut > 1 && Width(line[..cut]) > w + Eps) cut--;
                    lines.Add(line[..cut]);
                    line = line[cut..];
                }
                lines.Add(line);
            }
            cache = (font, w, lines);
            return lines;
        }

        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            var font = c.Font(Size, Bold, Italic);
            var lines = Lines(c, font, w);
            var lineHeight = (float)font.GetHeight();
            var remaining = lines.Count - nextLine;
            if (remaining <= 0) return Plan.Empty;
            var fits = (int)Math.Floor((h + Eps) / lineHeight);
            if (fits <= 0 && !c.Force) return Plan.Wrap;
            var count = Math.Clamp(fits, 1, remaining);
            var widths = lines.Skip(nextLine).Take(count).Select(l => (float)c.Graphics.MeasureString(l, font).Width).ToList();
            if (draw)
            {
                var brush = new XSolidBrush(Color);
                for (var i = 0; i < count; i++)
                    if (lines[nextLine + i].Length > 0)
                        c.Graphics.DrawString(lines[nextLine + i], font, brush, x + Math.Max(0, w - widths[i]) * Math.Max(0, Align), y + i * lineHeight, XStringFormats.TopLeft);
                nextLine += count;
            }
            return new(count == remaining ? Fit.Full : Fit.Partial, Align >= 0 ? w : Math.Min(w, widths.Max()), count * lineHeight);
        }

        public override void Reset() => nextLine = 0;
    }

    // Takes the full width (or, with FitArea, whatever fits the box). Bytes PDFsharp cannot read draw
    // nothing; a missing file fails where Image(path) is called.
    internal sealed class ImageElement(Func<byte[]> source) : Element
    {
        public bool FitArea;
        private XImage? image;
        private bool loaded;

        private XImage? Image()
        {
            if (loaded) return image;
            loaded = true;
            try { image = XImage.FromStream(new MemoryStream(source())); } catch { image = null; }
            return image;
        }

        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            if (Image() is not { } img || img.PointWidth <= 0 || img.PointHeight <= 0) return Plan.Empty;
            float iw = (float)img.PointWidth, ih = (float)img.PointHeight;
            float width = w, height = w * ih / iw;
            if (height > h + Eps)
            {
                if (!FitArea && !c.Force) return Plan.Wrap;
                (width, height) = (Math.Min(w, h * iw / ih), Math.Min(h, w * ih / iw));
            }
            if (draw)
            {
                var scale = Math.Min(w / iw, h / ih);
                c.Graphics.DrawImage(img, x, y, iw * scale, ih * scale);
            }
            return new(Fit.Full, width, height);
        }
    }

    internal sealed class LineElement(float thickness) : Element
    {
        public XColor Color = XColors.Black;

        public override Plan Layout(Context c, float x, float y, float w, float h, bool draw)
        {
            if (thickness > h + Eps && !c.Force) return Plan.Wrap;
            if (draw) c.Graphics.DrawLine(new XPen(Color, thickness), x, y + thickness / 2, x + w, y + thickness / 2);
            return new(Fit.Full, w, thickness);
        }
    }

    internal sealed class DocumentPages : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = new();
        public void Page(Action<PageDescriptor> handler) { var page = new PageDescriptor(); handler(page); Pages.Add(page); }
    }

    internal static class Renderer
    {
        private const int MaxPages = 5000;

        public static XColor ParseColor(string? color)
        {
            var hex = (color ?? "").Trim().TrimStart('#');
            if (hex.Length == 3) hex = string.Concat(hex.Select(ch => $"{ch}{ch}"));
            if (hex.Length == 6) hex = "FF" + hex;
            return hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb)
                ? XColor.FromArgb((int)argb) : XColors.Black;
        }

        // Header and footer are drawn afresh on every page; content continues where it stopped.
        public static void Render(List<PageDescriptor> pages, Stream stream)
        {
            DejaVuFonts.Register();
            using var pdf = new PdfDocument();
            var c = new Context();
            foreach (var page in pages)
            {
                var done = false;
                while (!done)
                {
                    if (pdf.PageCount >= MaxPages) throw new DocumentLayoutException($"The content did not fit in {MaxPages} pages.");
                    var pdfPage = pdf.AddPage();
                    pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
                    pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
                    using var g = XGraphics.FromPdfPage(pdfPage);
                    c.Graphics = g;
                    var m = page.MarginValue;
                    float x = m, y = m, w = page.PageSize.Width - 2 * m, h = page.PageSize.Height - 2 * m;
                    var headerHeight = Band(c, page.HeaderSlot, x, y, w, h, false);
                    var footerHeight = Band(c, page.FooterSlot, x, y + headerHeight, w, h - headerHeight, true);
                    if (page.ContentSlot is not { } content) break;
                    var room = Math.Max(0, h - headerHeight - footerHeight);
                    var plan = content.Measure(c, w, room);
                    // When nothing fits on an empty page, the content is forced onto it and
                    // overflows. QuestPDF instead stops with a DocumentLayoutException in that
                    // case.
                    if (plan.Fit == Fit.Wrap) { c.Force = true; plan = content.Measure(c, w, room); }
                    content.Layout(c, x, y + headerHeight, w, room, true);
                    c.Force = false;
                    done = plan.Fit == Fit.Full;
                }
            }
            if (pdf.PageCount == 0) pdf.AddPage();
            pdf.Save(stream, false);
        }

        private static float Band(Context c, Slot? band, float x, float y, float w, float h, bool bottom)
        {
            if (band is null) return 0;
            band.Reset();
            // Header and footer are forced onto every page and cut to the page height, whereas
            // QuestPDF raises a DocumentLayoutException when they cannot fit.
            c.Force = true;
            var plan = band.Measure(c, w, h);
            var height = Math.Min(plan.Height, h);
            band.Layout(c, x, bottom ? y + h - height : y, w, height, true);
            c.Force = false;
            return height;
        }
    }

    // PDFsharp font resolver for the DejaVu Sans faces of this machine; every family maps to them.
    internal sealed class DejaVuFonts : IFontResolver
    {
        public const string Family = "DejaVu Sans";
        private static readonly string[] Folders = { "/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF", "/usr/share/fonts" };
        private static readonly object Gate = new();
        private static readonly Dictionary<string, byte[]> Faces = new();

        public static void Register()
        {
            lock (Gate)
                if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new DejaVuFonts();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new(isBold ? isItalic ? "DejaVuSans-BoldOblique" : "DejaVuSans-Bold" : isItalic ? "DejaVuSans-Oblique" : "DejaVuSans");

        public byte[] GetFont(string faceName)
        {
            lock (Gate)
            {
                if (Faces.TryGetValue(faceName, out var bytes)) return bytes;
                var file = Folders.Where(Directory.Exists)
                    .Select(d => Directory.EnumerateFiles(d, faceName + ".ttf", SearchOption.AllDirectories).FirstOrDefault())
                    .FirstOrDefault(f => f is not null)
                    ?? throw new FileNotFoundException($"Font {faceName}.ttf not found; install the DejaVu fonts (apt-get install fonts-dejavu-core).");
                return Faces[faceName] = File.ReadAllBytes(file);
            }
        }
    }
}
