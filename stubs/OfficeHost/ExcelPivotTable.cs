using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace OfficeHost
{
    /// <summary>Workbook.PivotCaches(): Create(xlDatabase, source) gives a cache that makes pivot tables.</summary>
    public sealed class ExcelPivotCaches
    {
        internal ExcelPivotCaches()
        {
        }

        public ExcelPivotCache Create(object SourceType, object SourceData, object Version = null) => new ExcelPivotCache((ExcelRange)SourceData);
    }

    public sealed class ExcelPivotCache
    {
        private readonly ExcelRange _source;

        internal ExcelPivotCache(ExcelRange source) => _source = source;

        /// <summary>A pivot table on the destination's sheet; its fields are the source's header cells.</summary>
        public ExcelPivotTable CreatePivotTable(object TableDestination, object TableName = null)
        {
            var destination = (ExcelRange)TableDestination;
            var table = new ExcelPivotTable(_source, destination, Convert.ToString(TableName));
            destination.Worksheet.PivotTableList.Add(table);
            return table;
        }
    }

    public sealed class ExcelPivotTables : OfficeCollection<ExcelPivotTable>
    {
        internal ExcelPivotTable Find(object index) => index is string name
            ? Items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new COMException("Invalid index.", unchecked((int)0x8002000B))
            : Item(Convert.ToInt32(index));
    }

    /// <summary>
    /// A pivot table as defined: name, source, place and where each field goes. Pivoting the data is Excel's work: no
    /// cells are written.
    /// </summary>
    public sealed class ExcelPivotTable
    {
        private readonly ExcelRange _source;

        internal ExcelPivotTable(ExcelRange source, ExcelRange destination, string name)
        {
            _source = source;
            Name = name;
            Location = destination.Worksheet.Name + "!" + destination.Address;
            RefreshTable();
        }

        public string Name { get; set; }

        /// <summary>The source's sheet-qualified address.</summary>
        public string SourceData => _source.Worksheet.Name + "!" + _source.Address;

        public string Location { get; }

        public OfficeCollection<ExcelPivotField> Fields { get; private set; }

        public DateTime RefreshDate { get; private set; }

        public ExcelPivotField PivotFields(object Index) => Index is string name
            ? Fields.Cast<ExcelPivotField>().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new COMException("Unable to get the PivotFields property.", unchecked((int)0x800A03EC))
            : Fields.Item(Convert.ToInt32(Index));

        /// <summary>Reads the source's header cells again as the fields; a field still there keeps its place.</summary>
        public bool RefreshTable()
        {
            var fields = new OfficeCollection<ExcelPivotField>();
            for (int c = 1; c <= _source.C2 - _source.C1 + 1; c++)
            {
                string name = Convert.ToString(_source[1, c].Value2) ?? "";
                var old = Fields?.Cast<ExcelPivotField>().FirstOrDefault(f => f.Name == name);
                fields.Add(old ?? new ExcelPivotField(name));
            }

            Fields = fields;
            RefreshDate = DateTime.Now;
            return true;
        }
    }

    public sealed class ExcelPivotField
    {
        internal ExcelPivotField(string name) => Name = name;

        public string Name { get; }

        /// <summary>xlHidden 0, xlRowField 1, xlColumnField 2, xlPageField 3, xlDataField 4.</summary>
        public int Orientation { get; set; }
    }
}
