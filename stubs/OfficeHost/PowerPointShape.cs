/*
 * Keeps a slide's shapes in a list, back to front, and gives each added shape a running id and a
 * default name. Positions and sizes are only stored, so nothing is laid out or drawn as PowerPoint
 * would.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace OfficeHost
{
    /// <summary>The shapes of a slide, layout, master or notes page, back to front. New shapes are named after
    /// their kind and a number that counts up on this collection ("TextBox 3").</summary>
    public sealed class PowerPointShapes : OfficeCollection<PowerPointShape>
    {
        private int _lastId;

        public OfficeCollection<PowerPointShape> Placeholders
        {
            get
            {
                var placeholders = new OfficeCollection<PowerPointShape>();
                foreach (var shape in Items.Where(shape => shape.HasPlaceholder))
                    placeholders.Add(shape);
                return placeholders;
            }
        }

        /// <summary>
        /// This takes only an array of positions. PowerPoint's Range also accepts a name, an array
        /// of names, or no argument for all shapes.
        /// </summary>
        public PowerPointShapeRange Range(int[] index) =>
            new PowerPointShapeRange(this, index.Select(i => this[i]).ToArray());

        /// <summary>
        /// The orientation argument is ignored here, whereas PowerPoint sets the text frame's
        /// orientation from it.
        /// </summary>
        public PowerPointShape AddTextbox(int orientation, float left, float top, float width, float height) =>
            Put(new PowerPointShape(PowerPointShape.TextBox, "TextBox", left, top, width, height, text: true));

        public PowerPointShape AddShape(int type, float left, float top, float width, float height)
        {
            var shape = new PowerPointShape(PowerPointShape.AutoShape, "AutoShape", left, top, width, height, text: true);
            shape.AutoShapeType = type;
            return Put(shape);
        }

        /// <summary>
        /// Only the bounding box is kept, so which point was the begin is lost. PowerPoint keeps
        /// the line's direction by flipping it.
        /// </summary>
        public PowerPointShape AddLine(float beginX, float beginY, float endX, float endY) =>
            Put(_between(PowerPointShape.LineShape, "Straight Connector", beginX, beginY, endX, endY));

        public PowerPointShape AddConnector(int type, float beginX, float beginY, float endX, float endY)
        {
            var connector = _between(PowerPointShape.AutoShape, "Connector", beginX, beginY, endX, endY);
            connector.ConnectorData = new PowerPointConnectorFormat { Type = type };
            return Put(connector);
        }

        /// <summary>The picture is kept in the shape (SaveWithDocument); a width or height of -1 takes the
        /// picture's own size.</summary>
        public PowerPointShape AddPicture(string fileName, bool linkToFile, bool saveWithDocument, float left, float top, float width = -1, float height = -1)
        {
            // linkToFile and saveWithDocument are ignored, and the file is always read and
            // embedded. PowerPoint can keep only a link to the file instead.
            var data = File.ReadAllBytes(fileName);
            if (width < 0 || height < 0)
            {
                using (var image = Image.FromStream(new MemoryStream(data)))
                {
                    width = width < 0 ? image.Width * 72f / image.HorizontalResolution : width;
                    height = height < 0 ? image.Height * 72f / image.VerticalResolution : height;
                }
            }

            return Put(new PowerPointShape(PowerPointShape.Picture, "Picture", left, top, width, height, text: false) { PictureData = data });
        }

        public PowerPointShape AddTable(int numRows, int numColumns, float left, float top, float width, float height) =>
            Put(new PowerPointShape(PowerPointShape.TableShape, "Table", left, top, width, height, text: false)
                { TableData = new PowerPointTable(numRows, numColumns, width) });

        public PowerPointShape AddChart2(int style, int type, float left, float top, float width, float height) =>
            Put(new PowerPointShape(PowerPointShape.ChartShape, "Chart", left, top, width, height, text: false)
                { ChartData = new PowerPointChart { ChartType = type, ChartStyle = style } });

        internal PowerPointShape Put(PowerPointShape shape)
        {
            shape.Parent = this;
            shape.Id = ++_lastId;
            shape.Name = shape.Name ?? shape.Kind + " " + shape.Id;
            Add(shape);
            return shape;
        }

        internal void Remove(PowerPointShape shape) => Items.Remove(shape);

        /// <summary>msoBringToFront 0, msoSendToBack 1, msoBringForward 2, msoSendBackward 3.</summary>
        internal void ZOrder(PowerPointShape shape, int command)
        {
            int at = Items.IndexOf(shape);
            Items.RemoveAt(at);
            Items.Insert(command == 0 ? Items.Count : command == 1 ? 0 : command == 2 ? Math.Min(at + 1, Items.Count) : Math.Max(at - 1, 0), shape);
        }

        private static PowerPointShape _between(int type, string kind, float beginX, float beginY, float endX, float endY) =>
            new PowerPointShape(type, kind, Math.Min(beginX, endX), Math.Min(beginY, endY), Math.Abs(endX - beginX), Math.Abs(endY - beginY), text: false);
    }

    /// <summary>Shapes picked by index, to group.</summary>
    public sealed class PowerPointShapeRange
    {
        private readonly PowerPointShapes _shapes;
        private readonly PowerPointShape[] _items;

        internal PowerPointShapeRange(PowerPointShapes shapes, PowerPointShape[] items)
        {
            _shapes = shapes;
            _items = items;
        }

        /// <summary>The shapes leave the collection into one group shape that covers them all.</summary>
        public PowerPointShape Group()
        {
            float left = _items.Min(s => s.Left), top = _items.Min(s => s.Top);
            var group = new PowerPointShape(PowerPointShape.GroupShape, "Group", left, top,
                _items.Max(s => s.Left + s.Width) - left, _items.Max(s => s.Top + s.Height) - top, text: false);
            group.GroupData = new OfficeCollection<PowerPointShape>();
            foreach (var item in _items)
            {
                _shapes.Remove(item);
                group.GroupData.Add(item);
            }

            return _shapes.Put(group);
        }
    }

    /// <summary>A shape: the parts it has by kind (text frame, placeholder, table, chart, picture, group items,
    /// connector) and the fill, line and geometry every shape has. A part it lacks throws when read, as in
    /// PowerPoint.</summary>
    public sealed class PowerPointShape
    {
        // MsoShapeType values.
        internal const int AutoShape = 1, ChartShape = 3, GroupShape = 6, LineShape = 9, Picture = 13, PlaceholderShape = 14, TextBox = 17, TableShape = 19;

        private readonly PowerPointTextFrame _textFrame;

        internal PowerPointShape(int type, string kind, float left, float top, float width, float height, bool text)
        {
            Type = type;
            Kind = kind;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            _textFrame = text ? new PowerPointTextFrame() : null;
        }

        internal static PowerPointShape Placeholder(string name, int placeholderType, float left, float top, float width, float height, bool text) =>
            new PowerPointShape(PlaceholderShape, "Placeholder", left, top, width, height, text)
            {
                Name = name,
                PlaceholderData = new PowerPointPlaceholderFormat { Type = placeholderType },
            };

        internal PowerPointShapes Parent;
        internal string Kind;
        internal PowerPointPlaceholderFormat PlaceholderData;
        internal PowerPointTable TableData;
        internal PowerPointChart ChartData;
        internal OfficeCollection<PowerPointShape> GroupData;
        internal PowerPointConnectorFormat ConnectorData;
        internal byte[] PictureData;

        internal bool HasPlaceholder => PlaceholderData != null;

        public int Id { get; internal set; }

        public string Name { get; set; }

        public int Type { get; }

        public int AutoShapeType { get; set; }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public float Rotation { get; set; }

        /// <summary>MsoTriState: -1 true, 0 false.</summary>
        public int HasTextFrame => _textFrame != null ? -1 : 0;

        public PowerPointTextFrame TextFrame => _textFrame ?? throw _lacks("a text frame");

        public PowerPointPlaceholderFormat PlaceholderFormat => PlaceholderData ?? throw _lacks("a placeholder");

        public int HasTable => TableData != null ? -1 : 0;

        public PowerPointTable Table => TableData ?? throw _lacks("a table");

        public int HasChart => ChartData != null ? -1 : 0;

        public PowerPointChart Chart => ChartData ?? throw _lacks("a chart");

        public OfficeCollection<PowerPointShape> GroupItems => GroupData ?? throw _lacks("group items");

        public PowerPointConnectorFormat ConnectorFormat => ConnectorData ?? throw _lacks("a connector format");

        /// <summary>
        /// Every shape starts with a visible fill and line here, while a text box added in
        /// PowerPoint has neither.
        /// </summary>
        public PowerPointFillFormat Fill { get; } = new PowerPointFillFormat();

        public PowerPointLineFormat Line { get; } = new PowerPointLineFormat();

        public void Delete() => Parent.Remove(this);

        public void ZOrder(int zOrderCmd) => Parent.ZOrder(this, zOrderCmd);

        /// <summary>The group's items go back into the collection, after its other shapes.</summary>
        public void Ungroup()
        {
            // This returns nothing, whereas PowerPoint's Ungroup returns the freed shapes as a
            // ShapeRange.
            var items = GroupItems;
            Parent.Remove(this);
            foreach (PowerPointShape item in items)
                Parent.Add(item);
        }

        private static InvalidOperationException _lacks(string part) =>
            new InvalidOperationException("This shape does not have " + part + ".");
    }

    public sealed class PowerPointTextFrame
    {
        public PowerPointTextRange TextRange { get; } = new PowerPointTextRange();

        /// <summary>MsoTriState: -1 when there is text.</summary>
        public int HasText => string.IsNullOrEmpty(TextRange.Text) ? 0 : -1;
    }

    public sealed class PowerPointTextRange
    {
        public string Text { get; set; } = "";

        public PowerPointFont Font { get; } = new PowerPointFont();

        public PowerPointParagraphFormat ParagraphFormat { get; } = new PowerPointParagraphFormat();
    }

    public sealed class PowerPointFont
    {
        /// <summary>
        /// These starting values are fixed, whereas in PowerPoint new text takes its font from the
        /// presentation's theme.
        /// </summary>
        public string Name { get; set; } = "Calibri";

        /// <summary>Office takes any number for the size.</summary>
        public double Size { get; set; } = 18;

        /// <summary>MsoTriState.</summary>
        public int Bold { get; set; }

        public PowerPointColorFormat Color { get; } = new PowerPointColorFormat();
    }

    /// <summary>An OLE colour: red in the low byte.</summary>
    public sealed class PowerPointColorFormat
    {
        public int RGB { get; set; }
    }

    public sealed class PowerPointParagraphFormat
    {
        public PowerPointBulletFormat Bullet { get; } = new PowerPointBulletFormat();
    }

    public sealed class PowerPointBulletFormat
    {
        public int Type { get; set; }

        public int Visible { get; set; }
    }

    public sealed class PowerPointFillFormat
    {
        public int Visible { get; set; } = -1;

        /// <summary>MsoFillType: solid 1, background 5.</summary>
        public int Type { get; set; } = 1;

        public PowerPointColorFormat ForeColor { get; } = new PowerPointColorFormat();

        public void Solid() => Type = 1;

        public void Background() => Type = 5;
    }

    public sealed class PowerPointLineFormat
    {
        public int Visible { get; set; } = -1;

        public PowerPointColorFormat ForeColor { get; } = new PowerPointColorFormat();

        /// <summary>MsoArrowheadStyle: none 1.</summary>
        public int BeginArrowheadStyle { get; set; } = 1;

        public int EndArrowheadStyle { get; set; } = 1;
    }

    public sealed class PowerPointPlaceholderFormat
    {
        /// <summary>PpPlaceholderType: title 1, body 2, centerTitle 3, subtitle 4 …</summary>
        public int Type { get; set; }
    }

    /// <summary>Which shapes a connector's ends are glued to (the sites are numbers on those shapes). Office takes
    /// the shape late-bound, as any object.</summary>
    public sealed class PowerPointConnectorFormat
    {
        public int Type { get; set; }

        public object BeginConnectedShape { get; private set; }

        public int BeginConnectionSite { get; private set; }

        public object EndConnectedShape { get; private set; }

        public int EndConnectionSite { get; private set; }

        public void BeginConnect(object connectedShape, int connectionSite)
        {
            // Only the shape and site are recorded, with no check. PowerPoint also moves this end
            // of the connector onto the site.
            BeginConnectedShape = connectedShape;
            BeginConnectionSite = connectionSite;
        }

        public void EndConnect(object connectedShape, int connectionSite)
        {
            EndConnectedShape = connectedShape;
            EndConnectionSite = connectionSite;
        }
    }
}
