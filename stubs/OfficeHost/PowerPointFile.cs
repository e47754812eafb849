/*
 * Saves and reopens presentations through reflection: Save and Write turn each object's settable
 * plain properties into attributes and its held parts into child elements, and Open, ReadSlide and
 * ReadShape walk that XML back through _read. So a file saved here opens only here, and a .pptx
 * from PowerPoint cannot be read at all.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace OfficeHost
{
    /// <summary>
    /// The stand-in's presentation file. Writing and reading .pptx is PowerPoint's work; here a presentation is saved
    /// as plain XML: the design's name and theme, the page size, and each slide with its layout, hidden state, notes
    /// and shapes. A shape is written by its settable properties and the parts it holds (text frame, fill, line …),
    /// plus table cells, chart data, picture bytes and group items (not what a connector is glued to). A file the
    /// stand-in saved is what it opens, inserts slides from and takes a template from; copied slides and new slides'
    /// placeholders go through the same form.
    /// </summary>
    internal static class PowerPointFile
    {
        public static void Save(PowerPointPresentation presentation, string fileName)
        {
            // Only the first design is written and read back, where PowerPoint keeps every slide
            // master of a presentation.
            var design = presentation.Designs[1];
            var theme = design.SlideMaster.Theme;
            new XElement("presentation",
                new XAttribute("design", design.Name),
                new XAttribute("colors", string.Join(" ", theme.ThemeColorScheme.Values)),
                new XAttribute("majorFont", theme.ThemeFontScheme.MajorFont[1].Name),
                new XAttribute("minorFont", theme.ThemeFontScheme.MinorFont[1].Name),
                _properties(new XElement("PageSetup"), presentation.PageSetup),
                presentation.Slides.Cast<PowerPointSlide>().Select(Write)).Save(fileName);
        }

        public static XElement Load(string fileName) => XElement.Load(fileName);

        public static PowerPointPresentation Open(PowerPointApplication application, string fileName, string name)
        {
            var saved = Load(fileName);
            var presentation = new PowerPointPresentation(application, name);
            _design(presentation, saved);
            _read(saved, presentation);
            foreach (var slide in saved.Elements("slide"))
                ReadSlide(presentation, slide, presentation.Slides.Count + 1);
            return presentation;
        }

        public static void ApplyDesign(PowerPointPresentation presentation, string fileName) => _design(presentation, Load(fileName));

        public static XElement Write(PowerPointSlide slide) =>
            new XElement("slide",
                new XAttribute("layout", slide.CustomLayout.Name),
                new XAttribute("hidden", (int)slide.SlideShowTransition.Hidden),
                new XElement("notes", slide.NotesPage.Shapes[2].TextFrame.TextRange.Text),
                slide.Shapes.Cast<PowerPointShape>().Select(Write));

        /// <summary>The saved slide, put in at index; its layout is the one of the same name (else the first).</summary>
        public static PowerPointSlide ReadSlide(PowerPointPresentation presentation, XElement saved, int index)
        {
            var layouts = presentation.SlideMaster.CustomLayouts.Cast<PowerPointCustomLayout>();
            var slide = new PowerPointSlide(presentation,
                layouts.FirstOrDefault(layout => layout.Name == (string)saved.Attribute("layout")) ?? layouts.First());
            slide.SlideShowTransition.Hidden = (int)saved.Attribute("hidden");
            slide.NotesPage.Shapes[2].TextFrame.TextRange.Text = (string)saved.Element("notes");
            foreach (var shape in saved.Elements("shape"))
                slide.Shapes.Put(ReadShape(shape));
            return presentation.Slides.Insert(index, slide);
        }

        public static XElement Write(PowerPointShape shape)
        {
            var saved = _properties(new XElement("shape",
                new XAttribute("type", shape.Type), new XAttribute("kind", shape.Kind), new XAttribute("text", shape.HasTextFrame)), shape);
            if (shape.TableData != null)
                saved.Add(new XElement("table", shape.TableData.Texts.Select(row => new XElement("row", row.Select(text => new XElement("cell", text))))));
            // Only the first data sheet's values are kept, and any value that is not a double
            // comes back as a string, while a real chart's embedded workbook keeps every sheet.
            if (shape.ChartData != null)
                saved.Add(new XElement("data", shape.ChartData.ChartData.Workbook.Worksheets[1].Values.Select(cell => new XElement("cell",
                    new XAttribute("row", cell.Key.Row), new XAttribute("column", cell.Key.Column),
                    new XAttribute(cell.Value is double ? "number" : "text", Convert.ToString(cell.Value, CultureInfo.InvariantCulture))))));
            if (shape.PictureData != null)
                saved.Add(new XElement("picture", Convert.ToBase64String(shape.PictureData)));
            if (shape.GroupData != null)
                saved.Add(new XElement("group", shape.GroupData.Cast<PowerPointShape>().Select(Write)));
            return saved;
        }

        public static PowerPointShape ReadShape(XElement saved)
        {
            var shape = new PowerPointShape((int)saved.Attribute("type"), (string)saved.Attribute("kind"), 0, 0, 0, 0, (int)saved.Attribute("text") != 0)
            {
                PlaceholderData = saved.Element("PlaceholderFormat") == null ? null : new PowerPointPlaceholderFormat(),
                ChartData = saved.Element("Chart") == null ? null : new PowerPointChart(),
                ConnectorData = saved.Element("ConnectorFormat") == null ? null : new PowerPointConnectorFormat(),
                PictureData = saved.Element("picture") == null ? null : Convert.FromBase64String((string)saved.Element("picture")),
            };
            var rows = saved.Element("table")?.Elements("row").ToList();
            if (rows != null)
            {
                shape.TableData = new PowerPointTable(rows.Count, rows[0].Elements().Count(), (float)saved.Attribute("Width"));
                for (int r = 0; r < rows.Count; r++)
                    foreach (var (cell, c) in rows[r].Elements().Select((cell, c) => (cell, c)))
                        shape.TableData.Cell(r + 1, c + 1).Shape.TextFrame.TextRange.Text = (string)cell;
            }

            foreach (var cell in saved.Element("data")?.Elements() ?? Enumerable.Empty<XElement>())
                shape.ChartData.ChartData.Workbook.Worksheets[1].Values[((int)cell.Attribute("row"), (int)cell.Attribute("column"))] =
                    cell.Attribute("number") != null ? (object)(double)cell.Attribute("number") : (string)cell.Attribute("text");
            if (saved.Element("group") != null)
            {
                shape.GroupData = new OfficeCollection<PowerPointShape>();
                foreach (var item in saved.Element("group").Elements("shape"))
                    shape.GroupData.Add(ReadShape(item));
            }

            _read(saved, shape);
            return shape;
        }

        /// <summary>
        /// Only the first design's name, its colours and its first major and minor font names are
        /// taken. Its layouts and master shapes stay as they were, whereas PowerPoint's
        /// ApplyTemplate also replaces the slide master and its layouts.
        /// </summary>
        private static void _design(PowerPointPresentation presentation, XElement saved)
        {
            var design = presentation.Designs[1];
            var fonts = design.SlideMaster.Theme.ThemeFontScheme;
            design.Name = (string)saved.Attribute("design");
            design.SlideMaster.Theme.ThemeColorScheme.Set(((string)saved.Attribute("colors")).Split(' ').Select(int.Parse).ToArray());
            fonts.MajorFont[1].Name = (string)saved.Attribute("majorFont");
            fonts.MinorFont[1].Name = (string)saved.Attribute("minorFont");
        }

        /// <summary>Settable plain properties become attributes; parts the object holds (read-only properties of the
        /// stand-in's own types that are not collections) become child elements. A part the object lacks (its read
        /// throws) is left out.</summary>
        private static XElement _properties(XElement into, object source)
        {
            foreach (var property in source.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                object value;
                try { value = property.GetValue(source); }
                catch (TargetInvocationException) { continue; }
                if (property.GetSetMethod() != null && _plain(property.PropertyType))
                    into.SetAttributeValue(property.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
                else if (property.SetMethod == null && value != null && value.GetType().Namespace == typeof(PowerPointFile).Namespace && !(value is IEnumerable))
                    into.Add(_properties(new XElement(property.Name), value));
            }

            return into;
        }

        private static void _read(XElement saved, object target)
        {
            foreach (var attribute in saved.Attributes())
            {
                var property = target.GetType().GetProperty(attribute.Name.LocalName);
                if (property?.GetSetMethod() != null && _plain(property.PropertyType))
                    property.SetValue(target, Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture));
            }

            foreach (var child in saved.Elements())
            {
                var property = target.GetType().GetProperty(child.Name.LocalName);
                if (property != null && property.SetMethod == null && property.GetIndexParameters().Length == 0)
                    _read(child, property.GetValue(target));
            }
        }

        private static bool _plain(Type type) =>
            type == typeof(string) || type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(bool);
    }
}
