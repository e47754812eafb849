using System;

namespace OfficeHost
{
    /// <summary>A cell's comment: its text, and the cell it is on.</summary>
    public sealed class ExcelComment
    {
        private readonly ExcelWorksheet _sheet;
        private readonly ExcelCell _cell;
        private string _text;

        internal ExcelComment(ExcelWorksheet sheet, ExcelCell cell, string text)
        {
            _sheet = sheet;
            _cell = cell;
            _text = text;
        }

        public ExcelRange Parent => new ExcelRange(_sheet, _cell.Row, _cell.Column, _cell.Row, _cell.Column);

        /// <summary>Text() reads the text; Text("…") replaces it.</summary>
        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            if (Text != null)
                _text = Convert.ToString(Text);
            return _text;
        }

        public void Delete() => _cell.Comment = null;
    }
}
