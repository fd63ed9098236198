// Stand-in for QuestPDF on this machine (not QuestPDF): the public members the app calls, nothing more.
// The layout itself is in Layout.cs; it writes a real PDF through PDFsharp 6.2.4.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        // Recorded only; no licence is checked.
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }
    public interface IContainer { }
    public interface ITableCellContainer : IContainer { }
    public interface IDocument { }
    public interface IDocumentContainer { void Page(Action<Fluent.PageDescriptor> handler); }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
    }
}

namespace QuestPDF.Drawing
{
    // Thrown when the content cannot be laid out (for instance, it never ends).
    public sealed class DocumentLayoutException(string message) : Exception(message);
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocument
    {
        internal readonly Action<IDocumentContainer> Compose;
        private Document(Action<IDocumentContainer> compose) => Compose = compose;
        public static Document Create(Action<IDocumentContainer> handler) => new(handler);
    }

    public static class GenerateExtensions
    {
        public static byte[] GeneratePdf(this IDocument document)
        {
            using var stream = new MemoryStream();
            document.GeneratePdf(stream);
            return stream.ToArray();
        }

        // The compose lambdas run here, as in the real library.
        public static void GeneratePdf(this IDocument document, Stream stream)
        {
            // Only documents made by Document.Create can be rendered here: any other IDocument
            // fails the cast below with InvalidCastException, whereas QuestPDF renders any
            // IDocument through its own Compose method.
            var pages = new DocumentPages();
            ((Document)document).Compose(pages);
            Renderer.Render(pages.Pages, stream);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginValue;
        internal Slot? HeaderSlot, ContentSlot, FooterSlot;
        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginValue = value;
        public IContainer Header() => HeaderSlot = new Slot();
        public IContainer Content() => ContentSlot = new Slot();
        public IContainer Footer() => FooterSlot = new Slot();
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();
        public IContainer Item() { var slot = new Slot(); Element.Items.Add(slot); return slot; }
        public void Spacing(float value) => Element.Spacing = value;
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Element = new();
        public IContainer RelativeItem(float size = 1) => Element.Add(size, false);
        public IContainer ConstantItem(float size) => Element.Add(size, true);
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement Element = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new(Element));
        public void Header(Action<TableCellDescriptor> handler) => handler(new(Element.HeaderCells));
        public ITableCellContainer Cell() { var slot = new Slot(); Element.Cells.Add(slot); return slot; }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement table;
        internal TableColumnsDefinitionDescriptor(TableElement table) => this.table = table;
        public void RelativeColumn(float size = 1) => table.Columns.Add((size, false));
        public void ConstantColumn(float size) => table.Columns.Add((size, true));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<Slot> cells;
        internal TableCellDescriptor(List<Slot> cells) => this.cells = cells;
        public ITableCellContainer Cell() { var slot = new Slot(); cells.Add(slot); return slot; }
    }

    public sealed class TextBlockDescriptor
    {
        private readonly TextElement text;
        internal TextBlockDescriptor(TextElement text) => this.text = text;
        public TextBlockDescriptor FontSize(float value) { text.Size = value; return this; }
        public TextBlockDescriptor Bold() { text.Bold = true; return this; }
        public TextBlockDescriptor Italic() { text.Italic = true; return this; }
        public TextBlockDescriptor FontColor(string color) { text.Color = Renderer.ParseColor(color); return this; }
        public TextBlockDescriptor AlignCenter() { text.Align = 0.5f; return this; }
    }

    public sealed class ImageDescriptor
    {
        private readonly ImageElement image;
        internal ImageDescriptor(ImageElement image) => this.image = image;
        public ImageDescriptor FitArea() { image.FitArea = true; return this; }
    }

    public sealed class LineDescriptor
    {
        private readonly LineElement line;
        internal LineDescriptor(LineElement line) => this.line = line;
        public LineDescriptor LineColor(string color) { line.Color = Renderer.ParseColor(color); return this; }
    }

    public static class ContainerExtensions
    {
        private static IContainer Wrap(IContainer container, Wrapper element) { Put(container, element); return element.Inner; }
        private static T Put<T>(IContainer container, T element) where T : Element { ((Slot)container).Child = element; return element; }

        public static IContainer Padding(this IContainer c, float value) => Wrap(c, new PaddingElement(value, value, value, value));
        public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new PaddingElement(0, value, 0, 0));
        public static IContainer PaddingLeft(this IContainer c, float value) => Wrap(c, new PaddingElement(value, 0, 0, 0));
        public static IContainer PaddingRight(this IContainer c, float value) => Wrap(c, new PaddingElement(0, 0, value, 0));
        public static IContainer PaddingVertical(this IContainer c, float value) => Wrap(c, new PaddingElement(0, value, 0, value));
        public static IContainer PaddingHorizontal(this IContainer c, float value) => Wrap(c, new PaddingElement(value, 0, value, 0));
        public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundElement(Renderer.ParseColor(color)));
        public static IContainer Border(this IContainer c, float value) => Wrap(c, new BorderElement(value, value, value, value));
        public static IContainer BorderRight(this IContainer c, float value) => Wrap(c, new BorderElement(0, 0, value, 0));

        // Colours the border element this container belongs to; elsewhere it does nothing.
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (((Slot)c).Owner is BorderElement border) border.Color = Renderer.ParseColor(color);
            return c;
        }

        public static IContainer AlignLeft(this IContainer c) => Wrap(c, new AlignElement(0));
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignElement(0.5f));
        public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignElement(1));
        public static IContainer Width(this IContainer c, float value) => Wrap(c, new SizeElement(value, null));
        public static IContainer Height(this IContainer c, float value) => Wrap(c, new SizeElement(null, value));
        public static IContainer ShowOnce(this IContainer c) => Wrap(c, new ShowOnceElement());

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); handler(d); Put(c, d.Element); }
        public static void Row(this IContainer c, Action<RowDescriptor> handler) { var d = new RowDescriptor(); handler(d); Put(c, d.Element); }
        public static void Table(this IContainer c, Action<TableDescriptor> handler) { var d = new TableDescriptor(); handler(d); Put(c, d.Element); }

        // A null text prints as nothing.
        public static TextBlockDescriptor Text(this IContainer c, string? text) => new(Put(c, new TextElement(text ?? "")));
        public static ImageDescriptor Image(this IContainer c, string filePath) => File.Exists(filePath)
            ? new(Put(c, new ImageElement(() => File.ReadAllBytes(filePath))))
            : throw new FileNotFoundException($"Cannot load the image: the file '{filePath}' is not found.", filePath);
        public static ImageDescriptor Image(this IContainer c, byte[] imageData) => new(Put(c, new ImageElement(() => imageData)));
        public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(Put(c, new LineElement(thickness)));
    }
}
