using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace OfficeHost
{
    /// <summary>A sheet's shapes in z-order (the first is at the back).</summary>
    public sealed class ExcelShapes : OfficeCollection<ExcelShape>
    {
        private int _made;

        /// <summary>msoTextBox (17) "TextBox N".</summary>
        public ExcelShape AddTextbox(int Orientation, float Left, float Top, float Width, float Height) =>
            _add(new ExcelShape(this, 17, 1, "TextBox", Left, Top, Width, Height, true));

        /// <summary>msoLine (9) from one end point to the other; it has no text frame.</summary>
        public ExcelShape AddLine(float BeginX, float BeginY, float EndX, float EndY) =>
            _add(new ExcelShape(this, 9, 1, "Straight Connector", BeginX, BeginY, EndX - BeginX, EndY - BeginY, false));

        /// <summary>msoAutoShape (1) of the given msoAutoShapeType.</summary>
        public ExcelShape AddShape(int Type, float Left, float Top, float Width, float Height) =>
            _add(new ExcelShape(this, 1, Type, "AutoShape", Left, Top, Width, Height, true));

        private ExcelShape _add(ExcelShape shape)
        {
            shape.Name += " " + ++_made;
            return base.Add(shape);
        }

        /// <summary>Shape.ZOrder: msoBringToFront 0, msoSendToBack 1, msoBringForward 2, msoSendBackward 3.</summary>
        internal void Reorder(ExcelShape shape, int command)
        {
            int at = Items.IndexOf(shape);
            Items.Remove(shape);
            int to = command == 0 ? Items.Count : command == 1 ? 0 : command == 2 ? at + 1 : at - 1;
            Items.Insert(Math.Max(0, Math.Min(Items.Count, to)), shape);
        }

        internal void Remove(ExcelShape shape) => Items.Remove(shape);
    }

    /// <summary>A shape: kind, name, place and size (points), text, fill and line colour.</summary>
    public sealed class ExcelShape
    {
        private readonly ExcelShapes _parent;
        private readonly ExcelTextFrame2 _text;

        internal ExcelShape(ExcelShapes parent, int type, int autoShapeType, string name, float left, float top, float width, float height, bool hasText)
        {
            _parent = parent;
            Type = type;
            AutoShapeType = autoShapeType;
            Name = name;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            _text = hasText ? new ExcelTextFrame2() : null;
        }

        /// <summary>msoAutoShape 1, msoLine 9, msoTextBox 17.</summary>
        public int Type { get; }

        public int AutoShapeType { get; }

        public string Name { get; set; }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public ExcelTextFrame2 TextFrame2 => _text ?? throw new COMException("This shape has no text frame.", unchecked((int)0x80070057));

        public ExcelFillFormat Fill { get; } = new ExcelFillFormat();

        public ExcelFillFormat Line { get; } = new ExcelFillFormat();

        public int ZOrderPosition => _parent.Cast<ExcelShape>().ToList().IndexOf(this) + 1;

        public void ZOrder(int ZOrderCmd) => _parent.Reorder(this, ZOrderCmd);

        public void Delete() => _parent.Remove(this);
    }

    public sealed class ExcelTextFrame2
    {
        public ExcelTextRange2 TextRange { get; } = new ExcelTextRange2();
    }

    public sealed class ExcelTextRange2
    {
        public string Text { get; set; } = "";

        public ExcelFont2 Font { get; } = new ExcelFont2();
    }

    public sealed class ExcelFont2
    {
        public ExcelFillFormat Fill { get; } = new ExcelFillFormat();
    }

    /// <summary>A fill or line format: shown or not (msoTrue -1 / msoFalse 0) and its colour.</summary>
    public sealed class ExcelFillFormat
    {
        public int Visible { get; set; } = -1;

        public ExcelColorFormat ForeColor { get; } = new ExcelColorFormat();

        /// <summary>A solid fill is the only kind kept here.</summary>
        public void Solid()
        {
        }
    }

    public sealed class ExcelColorFormat
    {
        /// <summary>OLE colour (red + green*256 + blue*65536).</summary>
        public int RGB { get; set; }
    }
}
