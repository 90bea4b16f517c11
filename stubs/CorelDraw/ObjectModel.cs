/*
 * Stand-in for CorelDRAW's automation object model, which can't run here. It holds only the members
 * that CorelBridge calls late-bound, and does their work on a plain drawing in memory: geometry is
 * kept in millimetres, every member converts to and from the document's unit (1 in, 3 mm, 4 cm,
 * 14 pt), and page coordinates point y up as in CorelDRAW. The SVG filter (1345) writes the
 * exported shapes in millimetres. No Corel.Interop types exist, so enum arguments arrive as ints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CorelDrawStandIn
{
    public sealed class Application
    {
        private static readonly Dictionary<int, double> MillimetresPerUnit = new Dictionary<int, double> { { 1, 25.4 }, { 3, 1.0 }, { 4, 10.0 }, { 14, 25.4 / 72.0 } };

        public Application()
        {
            ActiveWindow = new Window();
        }

        public Document ActiveDocument { get; internal set; }
        public ShapeRange ActiveSelectionRange { get { return ActiveDocument == null ? null : new ShapeRange(ActiveDocument.Selection); } }
        public Window ActiveWindow { get; private set; }
        /// <summary>
        /// Version, VersionMajor and VersionBuild return fixed values in this stub, whereas
        /// CorelDRAW reports the numbers of the release that is running.
        /// </summary>
        public string Version { get { return "1.0 (stand-in)"; } }
        public int VersionMajor { get { return 1; } }
        public int VersionBuild { get { return 0; } }

        public double ConvertUnits(double value, object fromUnit, object toUnit)
        {
            return value * Millimetres(fromUnit) / Millimetres(toUnit);
        }

        internal static double Millimetres(object unit)
        {
            double factor;
            // Only the four units in the table convert here, and any other unit value throws,
            // whereas CorelDRAW's ConvertUnits accepts its whole range of units.
            if (!MillimetresPerUnit.TryGetValue(Convert.ToInt32(unit, CultureInfo.InvariantCulture), out factor)) throw new ArgumentException("UNSUPPORTED_UNIT");
            return factor;
        }
    }

    public class Document
    {
        internal readonly List<Shape> Selection = new List<Shape>();
        private int _unit = 3;

        public Document(Application application)
        {
            Application = application;
            FullFileName = string.Empty;
            ActivePage = new Page(this);
        }

        public Application Application { get; private set; }
        public Page ActivePage { get; private set; }
        public string FullFileName { get; set; }
        public string FilePath { get { return string.IsNullOrEmpty(FullFileName) ? string.Empty : Path.GetDirectoryName(FullFileName); } }
        /// <summary>
        /// Dirty changes here only when it is set, so adding, moving or exporting shapes leaves it
        /// as it was, whereas CorelDRAW marks a document dirty when it is edited.
        /// </summary>
        public bool Dirty { get; set; }

        public object Unit
        {
            get { return _unit; }
            set { _unit = Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        }

        public void Activate()
        {
            Application.ActiveDocument = this;
        }

        public void Close()
        {
            if (Application.ActiveDocument == this) Application.ActiveDocument = null;
        }

        /// <summary>
        /// The file is written when the returned filter's Finish is called.
        /// </summary>
        public virtual ExportFilter ExportEx(string fileName, object filter, object range, object options, object palette)
        {
            // The options and palette arguments are ignored, and any filter but the SVG one
            // throws, whereas CorelDRAW applies the export options and offers many filters.
            return new ExportFilter(this, fileName, filter, range);
        }

        public virtual void Export(string fileName, object filter, object range, object options, object palette)
        {
            new ExportFilter(this, fileName, filter, range).Finish();
        }

        public void Export(string fileName, object filter, object range)
        {
            Export(fileName, filter, range, null, null);
        }

        /// <summary>
        /// Behind ShapeRange.CreateDocumentFrom: a new document in this one's unit holding copies of
        /// the shapes.
        /// </summary>
        protected internal virtual Document CopyShapes(IEnumerable<Shape> shapes)
        {
            var copy = new Document(Application) { Unit = Unit };
            foreach (Shape shape in shapes) copy.ActivePage.Layers.Item(1).Add(shape.Copy());
            return copy;
        }

        internal double ToMm(double value)
        {
            return value * Application.Millimetres(_unit);
        }

        internal double FromMm(double millimetres)
        {
            return millimetres / Application.Millimetres(_unit);
        }

        /// <summary>
        /// Range 2 exports the selection with the viewBox over its bounds; range 1 exports the
        /// shapes of the page's exportable layers with the viewBox over the page.
        /// </summary>
        internal void WriteSvg(string fileName, int range)
        {
            List<Shape> shapes;
            double[] box;
            if (range == 2)
            {
                shapes = Selection.ToList();
                box = Shape.Union(shapes);
            }
            else if (range == 1)
            {
                shapes = ActivePage.Layers.Items.Where(layer => layer.Exportable).SelectMany(layer => layer.Shapes).ToList();
                box = new[] { 0.0, 0.0, ActivePage.WidthMm, ActivePage.HeightMm };
            }
            else
            {
                throw new ArgumentException("UNSUPPORTED_EXPORT_RANGE");
            }
            if (shapes.Count == 0) throw new InvalidOperationException("NOTHING_TO_EXPORT");
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
            {
                writer.WriteStartElement("svg", "http://www.w3.org/2000/svg");
                writer.WriteAttributeString("width", Shape.Number(box[2] - box[0]) + "mm");
                writer.WriteAttributeString("height", Shape.Number(box[3] - box[1]) + "mm");
                writer.WriteAttributeString("viewBox", "0 0 " + Shape.Number(box[2] - box[0]) + " " + Shape.Number(box[3] - box[1]));
                foreach (Shape shape in shapes) shape.WriteSvg(writer, box[0], box[3]);
                writer.WriteEndElement();
            }
        }
    }

    public sealed class ExportFilter
    {
        private readonly Document _document;
        private readonly string _fileName;
        private readonly int _range;

        internal ExportFilter(Document document, string fileName, object filter, object range)
        {
            if (Convert.ToInt32(filter, CultureInfo.InvariantCulture) != 1345) throw new ArgumentException("UNSUPPORTED_FILTER");
            _document = document;
            _fileName = fileName;
            _range = Convert.ToInt32(range, CultureInfo.InvariantCulture);
        }

        public void Finish()
        {
            _document.WriteSvg(_fileName, _range);
        }
    }

    public sealed class Page
    {
        private readonly Document _document;

        internal Page(Document document)
        {
            _document = document;
            WidthMm = 297.0;
            HeightMm = 210.0;
            Layers = new Layers();
            Layers.Items.Add(new Layer(this, "Layer 1"));
        }

        internal double WidthMm { get; private set; }
        internal double HeightMm { get; private set; }
        internal Document Document { get { return _document; } }
        public object Unit { get { return _document.Unit; } }
        public Layers Layers { get; private set; }
        public ShapeRange Shapes { get { return new ShapeRange(Layers.Items.SelectMany(layer => layer.Shapes)); } }
        public double CenterX { get { return _document.FromMm(WidthMm / 2.0); } }
        public double CenterY { get { return _document.FromMm(HeightMm / 2.0); } }

        public void SetSize(double width, double height)
        {
            WidthMm = _document.ToMm(width);
            HeightMm = _document.ToMm(height);
        }

        public Layer CreateLayer(string name)
        {
            var layer = new Layer(this, name);
            Layers.Items.Add(layer);
            return layer;
        }
    }

    public sealed class Layers
    {
        internal readonly List<Layer> Items = new List<Layer>();

        public int Count { get { return Items.Count; } }

        public Layer Item(int index)
        {
            return Items[index - 1];
        }
    }

    public sealed class Layer
    {
        internal readonly List<Shape> Shapes = new List<Shape>();
        private readonly Page _page;

        internal Layer(Page page, string name)
        {
            _page = page;
            Name = name;
            Printable = Exportable = Editable = true;
        }

        public string Name { get; private set; }
        public bool Printable { get; set; }
        public bool Exportable { get; set; }
        public bool Editable { get; set; }
        internal Document Document { get { return _page.Document; } }

        public Shape CreateEllipse2(double centerX, double centerY, double radius)
        {
            double r = Document.ToMm(radius);
            return Add(new Shape(ShapeKind.Ellipse, Document.ToMm(centerX) - r, Document.ToMm(centerY) - r, 2 * r, 2 * r));
        }

        public Shape CreateArtisticText(double left, double bottom, string text)
        {
            return Add(Shape.TextAt(Document.ToMm(left), Document.ToMm(bottom), text));
        }

        public void Delete()
        {
            _page.Layers.Items.Remove(this);
            Document.Selection.RemoveAll(shape => Shapes.Contains(shape));
        }

        internal Shape Add(Shape shape)
        {
            shape.Layer = this;
            Shapes.Add(shape);
            return shape;
        }
    }

    public sealed class ShapeRange
    {
        private readonly List<Shape> _shapes;

        internal ShapeRange(IEnumerable<Shape> shapes)
        {
            _shapes = shapes.ToList();
        }

        public int Count { get { return _shapes.Count; } }
        public ShapeRange All { get { return this; } }

        public double CenterX
        {
            get { double[] box = Shape.Union(_shapes); return Document.FromMm((box[0] + box[2]) / 2.0); }
            set { Move(Document.ToMm(value) - Document.ToMm(CenterX), 0.0); }
        }

        public double CenterY
        {
            get { double[] box = Shape.Union(_shapes); return Document.FromMm((box[1] + box[3]) / 2.0); }
            set { Move(0.0, Document.ToMm(value) - Document.ToMm(CenterY)); }
        }

        private Document Document { get { return _shapes[0].Layer.Document; } }

        public Shape Item(int index)
        {
            return _shapes[index - 1];
        }

        /// <summary>
        /// x and y are the lower-left corner of the range's geometric bounds, in the document's unit.
        /// </summary>
        public void GetBoundingBox(ref double x, ref double y, ref double width, ref double height, bool useOutline)
        {
            // The useOutline argument is ignored, so the box never includes outline width, whereas
            // CorelDRAW widens the bounds by the outline when useOutline is true.
            double[] box = Shape.Union(_shapes);
            x = Document.FromMm(box[0]);
            y = Document.FromMm(box[1]);
            width = Document.FromMm(box[2] - box[0]);
            height = Document.FromMm(box[3] - box[1]);
        }

        public Document CreateDocumentFrom(bool temporary)
        {
            return Document.CopyShapes(_shapes);
        }

        public void CreateSelection()
        {
            Document document = Document;
            document.Selection.Clear();
            document.Selection.AddRange(_shapes);
        }

        private void Move(double dx, double dy)
        {
            foreach (Shape shape in _shapes) shape.Move(dx, dy);
        }
    }

    public enum ShapeKind { Rectangle = 1, Ellipse = 2, Curve = 3, Text = 6 }

    public sealed class Shape
    {
        private static int _nextStaticId;
        private readonly List<double[]> _nodes;
        private double _x, _y, _width, _height;

        internal Shape(ShapeKind kind, double x, double y, double width, double height)
            : this(kind, null, false, null)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        internal Shape(ShapeKind kind, List<double[]> nodes, bool closed, string text)
        {
            Kind = kind;
            _nodes = nodes;
            Closed = closed;
            Text = text;
            Visible = true;
            StaticID = ++_nextStaticId;
            Fill = new Fill();
            Outline = new Outline();
        }

        internal ShapeKind Kind { get; private set; }
        internal bool Closed { get; private set; }
        internal string Text { get; private set; }
        internal Layer Layer { get; set; }
        public int Type { get { return (int)Kind; } }
        public bool Visible { get; set; }
        public string Name { get; set; }
        public int StaticID { get; private set; }
        public Fill Fill { get; private set; }
        public Outline Outline { get; private set; }
        public Curve Curve { get { return Kind == ShapeKind.Curve ? new Curve(this) : null; } }
        public double PositionX { get { return Layer.Document.FromMm(Bounds()[0]); } }
        public double PositionY { get { return Layer.Document.FromMm(Bounds()[3]); } }
        public double SizeWidth { get { double[] box = Bounds(); return Layer.Document.FromMm(box[2] - box[0]); } }
        public double SizeHeight { get { double[] box = Bounds(); return Layer.Document.FromMm(box[3] - box[1]); } }
        /// <summary>
        /// RotationAngle is always 0 in this stub, which has no way to rotate a shape, whereas
        /// CorelDRAW reports each shape's actual rotation.
        /// </summary>
        public double RotationAngle { get { return 0.0; } }
        internal IList<double[]> Nodes { get { return _nodes; } }

        /// <summary>
        /// Artistic text 4 mm high, each character 0.6 of the height wide.
        /// </summary>
        internal static Shape TextAt(double x, double y, string text)
        {
            return new Shape(ShapeKind.Text, null, false, text) { _x = x, _y = y, _width = 2.4 * text.Length, _height = 4.0 };
        }

        /// <summary>
        /// Millimetres: left, bottom, right, top.
        /// </summary>
        internal double[] Bounds()
        {
            if (_nodes == null) return new[] { _x, _y, _x + _width, _y + _height };
            return new[] { _nodes.Min(n => n[0]), _nodes.Min(n => n[1]), _nodes.Max(n => n[0]), _nodes.Max(n => n[1]) };
        }

        internal static double[] Union(IEnumerable<Shape> shapes)
        {
            List<double[]> boxes = shapes.Select(shape => shape.Bounds()).ToList();
            return new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Max(b => b[2]), boxes.Max(b => b[3]) };
        }

        internal void Move(double dx, double dy)
        {
            _x += dx;
            _y += dy;
            if (_nodes != null) foreach (double[] node in _nodes) { node[0] += dx; node[1] += dy; }
        }

        internal Shape Copy()
        {
            return new Shape(Kind, _nodes == null ? null : _nodes.Select(n => (double[])n.Clone()).ToList(), Closed, Text) { _x = _x, _y = _y, _width = _width, _height = _height, Visible = Visible };
        }

        internal static string Number(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// SVG user units are millimetres from the box's left and top edges, with y pointing down.
        /// </summary>
        internal void WriteSvg(XmlWriter writer, double left, double top)
        {
            double[] box = Bounds();
            switch (Kind)
            {
                case ShapeKind.Rectangle:
                    writer.WriteStartElement("rect");
                    Attribute(writer, "x", box[0] - left);
                    Attribute(writer, "y", top - box[3]);
                    Attribute(writer, "width", box[2] - box[0]);
                    Attribute(writer, "height", box[3] - box[1]);
                    break;
                case ShapeKind.Ellipse:
                    writer.WriteStartElement("ellipse");
                    Attribute(writer, "cx", (box[0] + box[2]) / 2.0 - left);
                    Attribute(writer, "cy", top - (box[1] + box[3]) / 2.0);
                    Attribute(writer, "rx", (box[2] - box[0]) / 2.0);
                    Attribute(writer, "ry", (box[3] - box[1]) / 2.0);
                    break;
                case ShapeKind.Curve:
                    writer.WriteStartElement("path");
                    writer.WriteAttributeString("d", "M" + string.Join(" L", _nodes.Select(n => Number(n[0] - left) + " " + Number(top - n[1]))) + (Closed ? " Z" : string.Empty));
                    break;
                default:
                    writer.WriteStartElement("text");
                    Attribute(writer, "x", box[0] - left);
                    Attribute(writer, "y", top - box[1]);
                    Attribute(writer, "font-size", box[3] - box[1]);
                    break;
            }
            if (!Visible) writer.WriteAttributeString("display", "none");
            if (Kind == ShapeKind.Text) writer.WriteString(Text);
            writer.WriteEndElement();
        }

        private static void Attribute(XmlWriter writer, string name, double value)
        {
            writer.WriteAttributeString(name, Number(value));
        }
    }

    public sealed class Curve
    {
        private readonly Shape _shape;

        internal Curve(Shape shape)
        {
            _shape = shape;
        }

        public IList<double[]> Nodes { get { return _shape.Nodes; } }

        public double Length
        {
            get
            {
                IList<double[]> nodes = _shape.Nodes;
                int segments = _shape.Closed ? nodes.Count : nodes.Count - 1;
                double length = 0.0;
                for (int index = 0; index < segments; index++)
                {
                    double[] a = nodes[index], b = nodes[(index + 1) % nodes.Count];
                    length += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
                }
                return _shape.Layer.Document.FromMm(length);
            }
        }
    }

    public sealed class Fill
    {
        public Fill()
        {
            UniformColor = new Color();
        }

        public Color UniformColor { get; private set; }

        public void ApplyUniformFill(int red, int green, int blue)
        {
            UniformColor.RGBAssign(red, green, blue);
        }
    }

    public sealed class Outline
    {
        public Outline()
        {
            Color = new Color();
        }

        public Color Color { get; private set; }
    }

    public sealed class Color
    {
        public int Red { get; private set; }
        public int Green { get; private set; }
        public int Blue { get; private set; }

        public void RGBAssign(int red, int green, int blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }
    }

    public sealed class Window
    {
        public Window()
        {
            ActiveView = new View();
        }

        public View ActiveView { get; private set; }
    }

    /// <summary>
    /// Keeps the point and zoom that the view was last centred on.
    /// </summary>
    public sealed class View
    {
        public double OriginX { get; private set; }
        public double OriginY { get; private set; }
        public double Zoom { get; private set; }

        public void SetViewPoint(double x, double y, double zoom)
        {
            OriginX = x;
            OriginY = y;
            Zoom = zoom;
        }
    }
}
