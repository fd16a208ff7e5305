/*
 * Stand-in for CorelDRAW's automation objects, in their names, with only the members that the
 * panel's CdrDoc calls (plus Application.CreateDocument to set up a drawing) and plain behaviour.
 * Coordinates are points with y up, as CorelDRAW's; a page runs from (0, 0) to its size. A layer
 * keeps its shapes back to front. Undo and Redo take back and redo the Visible changes of the last
 * command group. Export paints a white PNG with each visible shape's box in its fill colour, or
 * its image for a bitmap, and fails when no visible shape lies in the area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CorelDRAW
{
    public class Application
    {
        internal readonly List<Document> docs = new List<Document>();
        internal int lastId;
        /// <summary>
        /// The version is fixed at 24.0 in this stub, whereas CorelDRAW reports the release that is
        /// running.
        /// </summary>
        public int VersionMajor { get { return 24; } }
        public int VersionMinor { get { return 0; } }
        public Documents Documents { get { return new Documents(docs.Count); } }
        public Document ActiveDocument { get; internal set; }
        public Shape ActiveShape { get; internal set; }
        public OutlineStyles OutlineStyles { get; } = new OutlineStyles();

        public Document CreateDocument(double width = 595, double height = 842)
        {
            var doc = new Document(this, width, height);
            docs.Add(doc);
            return ActiveDocument = doc;
        }
        public ShapeRange CreateShapeRange() { return new ShapeRange(); }
        public Color CreateRGBColor(int r, int g, int b) { return new Color { RGB = System.Drawing.Color.FromArgb(r, g, b) }; }
        public Rect CreateRect(double x, double y, double w, double h) { return new Rect { x = x, y = y, Width = w, Height = h }; }
        public StructExportOptions CreateStructExportOptions() { return new StructExportOptions(); }
        public StructImportOptions CreateStructImportOptions() { return new StructImportOptions(); }
        public StructPaletteOptions CreateStructPaletteOptions() { return new StructPaletteOptions(); }
    }

    public class Documents { internal Documents(int count) { Count = count; } public int Count { get; private set; } }
    /// <summary>
    /// Item returns the index itself in this stub, while CorelDRAW's OutlineStyles.Item returns an
    /// outline style object.
    /// </summary>
    public class OutlineStyles { public object Item(int index) { return index; } }
    public class Rect { public double x, y, Width, Height; }
    public class StructImportOptions { }
    public class StructPaletteOptions { }
    public class StructExportOptions
    {
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int ResolutionX { get; set; }
        public int ResolutionY { get; set; }
        public int AntiAliasingType { get; set; }
        public int ImageType { get; set; }
        public bool Transparent { get; set; }
        public bool Overwrite { get; set; }
        public bool MaintainAspect { get; set; }
        public Rect ExportArea { get; set; }
    }

    public class Color
    {
        internal System.Drawing.Color RGB;
        public void RGBAssign(int r, int g, int b) { RGB = System.Drawing.Color.FromArgb(r, g, b); }
    }

    public class Document
    {
        internal readonly Application app;
        readonly List<Page> pages = new List<Page>();
        internal List<Shape> selection = new List<Shape>();
        List<Action[]> group;                                   // each change: undo, redo
        readonly List<List<Action[]>> undo = new List<List<Action[]>>(), redo = new List<List<Action[]>>();
        readonly string title;
        bool closed;

        internal Document(Application app, double width, double height)
        {
            this.app = app;
            title = "未命名-" + (app.docs.Count + 1);
            pages.Add(new Page(this, width, height));
        }

        internal void Check() { if (closed) throw new COMException("The object invoked has disconnected from its clients.", unchecked((int)0x80010108)); }
        public int Unit { get; set; } = 3;
        public string Title { get { Check(); return title; } }
        public int Index { get { Check(); return app.docs.IndexOf(this) + 1; } }
        public bool Dirty { get; set; }
        public Page ActivePage { get { Check(); return pages[0]; } }
        public Layer ActiveLayer { get { return ActivePage.layers[0]; } }
        public IEnumerable Pages { get { return pages.ToList(); } }
        public ShapeRange SelectionRange { get { Check(); return new ShapeRange(selection); } }
        public void Activate() { Check(); app.ActiveDocument = this; }
        public void ClearSelection() { selection.Clear(); }
        public void CreateSelection(Shape shape) { selection = new List<Shape> { shape }; }
        public void BeginCommandGroup(string name) { group = new List<Action[]>(); }
        public void EndCommandGroup() { if (group != null) { undo.Add(group); redo.Clear(); } group = null; }
        internal void Record(Action back, Action again) { if (group != null) group.Add(new[] { back, again }); }

        public void Undo(int levels) { Move(undo, redo, 0, levels); }
        public void Redo(int levels) { Move(redo, undo, 1, levels); }
        void Move(List<List<Action[]>> from, List<List<Action[]>> to, int which, int levels)
        {
            for (; levels > 0 && from.Count > 0; levels--)
            {
                var last = from[from.Count - 1];
                from.RemoveAt(from.Count - 1);
                foreach (var change in which == 0 ? Enumerable.Reverse(last) : last) change[which]();
                to.Add(last);
            }
        }

        /// <summary>
        /// The filter, range and palette arguments are ignored here and Finish always writes a PNG,
        /// whereas CorelDRAW writes the format the filter names.
        /// </summary>
        public ExportFilter ExportEx(string file, int filter, int range, StructExportOptions options, StructPaletteOptions palette)
        {
            Check();
            // As CorelDRAW's, an export of an area that holds no visible shape fails.
            var a = options.ExportArea;
            if (!ActivePage.layers.Any(layer => layer.Visible && layer.shapes.Any(s => s.Visible && s.LeftX < a.x + a.Width && s.RightX > a.x && s.BottomY < a.y + a.Height && s.TopY > a.y)))
                throw new COMException("Export failed.", unchecked((int)0x80004005));
            return new ExportFilter(this, file, options);
        }

        public void Close()
        {
            closed = true;
            app.docs.Remove(this);
            if (app.ActiveDocument == this) app.ActiveDocument = app.docs.LastOrDefault();
        }
    }

    public class ExportFilter
    {
        readonly Document doc;
        readonly string file;
        readonly StructExportOptions o;
        internal ExportFilter(Document doc, string file, StructExportOptions options) { this.doc = doc; this.file = file; o = options; }

        public void Finish()
        {
            var area = o.ExportArea;
            using (var bmp = new System.Drawing.Bitmap(o.SizeX, o.SizeY))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                foreach (var layer in doc.ActivePage.layers)
                    if (layer.Visible) foreach (var s in layer.shapes) Paint(g, s, area);
                bmp.Save(file, ImageFormat.Png);
            }
        }

        void Paint(Graphics g, Shape s, Rect area)
        {
            if (!s.Visible) return;
            foreach (var child in s.members) Paint(g, child, area);
            if (s.Type == 7) return;
            var box = RectangleF.FromLTRB(
                (float)((s.LeftX - area.x) / area.Width * o.SizeX), (float)((area.y + area.Height - s.TopY) / area.Height * o.SizeY),
                (float)((s.RightX - area.x) / area.Width * o.SizeX), (float)((area.y + area.Height - s.BottomY) / area.Height * o.SizeY));
            // Only the fill colour or the image is drawn; outlines are never painted here, unlike
            // CorelDRAW, which renders a shape's outline in its export.
            if (s.image != null) g.DrawImage(s.image, box);
            else if (s.Fill.color != null) using (var brush = new SolidBrush(s.Fill.color.Value)) g.FillRectangle(brush, box);
        }
    }

    public class Page
    {
        internal readonly List<Layer> layers = new List<Layer>();
        internal Page(Document doc, double width, double height)
        {
            SizeWidth = width;
            SizeHeight = height;
            layers.Add(new Layer(doc));
        }
        public double SizeWidth { get; private set; }
        public double SizeHeight { get; private set; }
        public double LeftX { get { return 0; } }
        public double BottomY { get { return 0; } }
        public double RightX { get { return SizeWidth; } }
        public double TopY { get { return SizeHeight; } }
        public IEnumerable Layers { get { return layers.ToList(); } }
        public ShapeRange Shapes { get { return new ShapeRange(layers.SelectMany(l => l.shapes)); } }
    }

    public class Layer
    {
        internal readonly Document doc;
        internal readonly List<Shape> shapes = new List<Shape>();
        internal Layer(Document doc) { this.doc = doc; }
        public bool Visible { get; set; } = true;
        public bool Editable { get; set; } = true;
        public ShapeRange Shapes { get { return new ShapeRange(shapes); } }

        public Shape CreateRectangle2(double x, double y, double width, double height)
        {
            var s = new Shape(this, 1, null);
            s.SetBoundingBox(x, y, width, height, false);
            shapes.Add(s);
            return s;
        }

        public ImportFilter ImportEx(string file, int filter, StructImportOptions options) { return new ImportFilter(this, file); }
    }

    public class ImportFilter
    {
        readonly Layer layer;
        readonly string file;
        internal ImportFilter(Layer layer, string file) { this.layer = layer; this.file = file; }

        // Adds the image as a bitmap shape at the page's origin, sized by its resolution.
        public void Finish()
        {
            Image image;
            using (var read = Image.FromFile(file)) image = new System.Drawing.Bitmap(read);
            var s = new Shape(layer, 5, image);
            s.SetBoundingBox(0, 0, image.Width * 72.0 / image.HorizontalResolution, image.Height * 72.0 / image.VerticalResolution, false);
            layer.shapes.Add(s);
            layer.doc.app.ActiveShape = s;
        }
    }

    public class Shape
    {
        internal Layer layer;
        internal List<Shape> owner;                              // the list that holds this shape
        internal readonly List<Shape> members = new List<Shape>();
        internal readonly Image image;
        double left, bottom, right, top;
        bool visible = true;

        internal Shape(Layer layer, int type, Image image)
        {
            this.layer = layer;
            owner = layer.shapes;
            Type = type;
            this.image = image;
            StaticID = ++layer.doc.app.lastId;
            Fill.color = type == 1 ? System.Drawing.Color.Gray : (System.Drawing.Color?)null;
        }

        public int Type { get; private set; }
        public int StaticID { get; private set; }
        public string Name { get; set; } = "";
        public Layer Layer { get { return layer; } }
        public ShapeRange Shapes { get { return new ShapeRange(members); } }
        public Fill Fill { get; } = new Fill();
        public Outline Outline { get; } = new Outline();
        public Transparency Transparency { get; } = new Transparency();
        public Bitmap Bitmap { get { return image == null ? null : new Bitmap(this); } }

        public bool Visible
        {
            get { return visible; }
            set
            {
                bool was = visible;
                visible = value;
                layer.doc.Record(() => visible = was, () => visible = value);
            }
        }

        bool Grouped { get { return Type == 7 && members.Count > 0; } }
        public double LeftX { get { return Grouped ? members.Min(m => m.LeftX) : left; } }
        public double RightX { get { return Grouped ? members.Max(m => m.RightX) : right; } }
        public double BottomY { get { return Grouped ? members.Min(m => m.BottomY) : bottom; } }
        public double TopY { get { return Grouped ? members.Max(m => m.TopY) : top; } }
        public double SizeWidth { get { return RightX - LeftX; } }
        public double SizeHeight { get { return TopY - BottomY; } }

        /// <summary>
        /// keepAspect is ignored in this stub, while CorelDRAW keeps the shape's proportions when
        /// it is true.
        /// </summary>
        public void SetBoundingBox(double x, double y, double width, double height, bool keepAspect)
        {
            left = x; bottom = y; right = x + width; top = y + height;
        }

        public void OrderFrontOf(Shape other)
        {
            owner.Remove(this);
            owner = other.owner;
            layer = other.layer;
            owner.Insert(owner.IndexOf(other) + 1, this);
        }

        public void CreateSelection() { layer.doc.CreateSelection(this); }

        public void Delete()
        {
            owner.Remove(this);
            layer.doc.selection.Remove(this);
        }

        internal Shape Copy(Layer to, List<Shape> into)
        {
            var s = new Shape(to, Type, image) { owner = into, Name = Name, visible = visible, left = left, bottom = bottom, right = right, top = top };
            s.Fill.color = Fill.color;
            foreach (var m in members) s.members.Add(m.Copy(to, s.members));
            into.Add(s);
            return s;
        }

        internal static Shape Group(IList<Shape> shapes)
        {
            var first = shapes[0];
            var g = new Shape(first.layer, 7, null);
            var at = first.owner.IndexOf(first);
            first.owner.Insert(at, g);
            g.owner = first.owner;
            foreach (var s in shapes)
            {
                s.owner.Remove(s);
                s.owner = g.members;
                g.members.Add(s);
            }
            return g;
        }
    }

    public class Fill
    {
        internal System.Drawing.Color? color;
        public void ApplyUniformFill(Color c) { color = c.RGB; }
        public void ApplyNoFill() { color = null; }
    }

    public class Outline
    {
        public Color Color { get; } = new Color();
        /// <summary>
        /// SetNoOutline does nothing in this stub, whereas CorelDRAW removes the outline.
        /// </summary>
        public void SetNoOutline() { }
        /// <summary>
        /// Width and style are ignored here and only the colour is kept, whereas CorelDRAW applies
        /// all three.
        /// </summary>
        public void SetProperties(double width, object style, Color color) { Color.RGB = color.RGB; }
    }

    /// <summary>
    /// The body is empty here, whereas CorelDRAW removes the shape's transparency.
    /// </summary>
    public class Transparency { public void ApplyNoTransparency() { } }

    public class Bitmap
    {
        readonly Shape shape;
        internal Bitmap(Shape shape) { this.shape = shape; }
        public int ResolutionX { get { return (int)Math.Round(shape.image.Width / (shape.SizeWidth / 72)); } }
        /// <summary>
        /// The trace type is ignored in this stub; CorelDRAW's Trace chooses its tracing method
        /// from it.
        /// </summary>
        public TraceObject Trace(int type) { return new TraceObject(shape); }
    }

    public class TraceObject
    {
        readonly Shape shape;
        internal TraceObject(Shape shape) { this.shape = shape; }
        public bool RemoveBackground { get; set; }
        public bool DeleteOriginalObject { get; set; } = true;

        // One curve a colour of the image, over the part of the bitmap's box where that colour lies.
        public ShapeRange Finish()
        {
            var img = (System.Drawing.Bitmap)shape.image;
            var boxes = new Dictionary<int, System.Drawing.Rectangle>();
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    var c = img.GetPixel(x, y);
                    if (c.A == 0 || (RemoveBackground && c.ToArgb() == System.Drawing.Color.White.ToArgb())) continue;
                    System.Drawing.Rectangle r;
                    boxes[c.ToArgb()] = boxes.TryGetValue(c.ToArgb(), out r)
                        ? System.Drawing.Rectangle.Union(r, new System.Drawing.Rectangle(x, y, 1, 1)) : new System.Drawing.Rectangle(x, y, 1, 1);
                }
            var curves = new ShapeRange();
            double kx = shape.SizeWidth / img.Width, ky = shape.SizeHeight / img.Height;
            foreach (var box in boxes)
            {
                var s = new Shape(shape.layer, 3, null) { owner = shape.owner };
                s.SetBoundingBox(shape.LeftX + box.Value.Left * kx, shape.TopY - box.Value.Bottom * ky, box.Value.Width * kx, box.Value.Height * ky, false);
                s.Fill.color = System.Drawing.Color.FromArgb(box.Key);
                shape.owner.Insert(shape.owner.IndexOf(shape) + 1, s);
                curves.Add(s);
            }
            if (DeleteOriginalObject) shape.Delete();
            return curves;
        }
    }

    public class ShapeRange : IEnumerable
    {
        readonly List<Shape> shapes;
        public ShapeRange() { shapes = new List<Shape>(); }
        internal ShapeRange(IEnumerable<Shape> shapes) { this.shapes = shapes.ToList(); }
        public int Count { get { return shapes.Count; } }
        public Shape Item(int index) { return shapes[index - 1]; }
        public void Add(Shape shape) { shapes.Add(shape); }
        public Shape Group() { return Shape.Group(shapes); }
        public void CreateSelection() { if (shapes.Count > 0) shapes[0].layer.doc.selection = shapes.ToList(); }
        public IEnumerator GetEnumerator() { return shapes.GetEnumerator(); }

        // A new document, made active, holding copies of the shapes at the same places.
        public Document CreateDocumentFrom(bool copy)
        {
            var from = shapes[0].layer.doc;
            var doc = from.app.CreateDocument(from.ActivePage.SizeWidth, from.ActivePage.SizeHeight);
            foreach (var s in shapes) s.Copy(doc.ActiveLayer, doc.ActiveLayer.shapes);
            return doc;
        }
    }
}
