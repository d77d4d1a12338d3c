/*
 * Holds one validated maximum flange width and converts it to and from a small XML document. The
 * constructor rejects any width outside the allowed range, so every instance holds a usable value.
 * ToXml writes the width with the round-trip "R" format and the invariant culture. ParseXml
 * accepts only that exact shape, so a saved value reads back as the same double.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CadCore.Contracts
{
    /// <summary>修改图统一保存的外围折边用户值。</summary>
    public sealed class OuterFlangeSettingsValues
    {
        public const string Key = "cfg_outer_flange";
        public const string FileName = "outer_flange.xml";
        /// <summary>
        /// 20 lies inside the range that ValidWidth accepts, so it can be passed to the constructor
        /// unchanged.
        /// </summary>
        public const double DefaultMaximumWidth = 20;

        public double MaximumWidth { get; }

        public OuterFlangeSettingsValues(double maximumWidth)
        {
            if (!ValidWidth(maximumWidth)) throw new ArgumentOutOfRangeException(nameof(maximumWidth));
            MaximumWidth = maximumWidth;
        }

        public static bool ValidWidth(double width)
        {
            // Accepts finite widths from 0.001 to 1e9 inclusive. For example, 0.0005 and NaN are
            // rejected, while 0.001 and 20 are accepted.
            return !double.IsNaN(width) && !double.IsInfinity(width) && width >= 0.001 && width <= 1000000000.0;
        }

        public string ToXml()
        {
            // For a width of 20 this produces <outerFlange
            // version="1"><maximumWidth>20</maximumWidth></outerFlange> on a single line, with no
            // indentation.
            return new XElement("outerFlange",
                new XAttribute("version", "1"),
                new XElement("maximumWidth", MaximumWidth.ToString("R", CultureInfo.InvariantCulture))).ToString(SaveOptions.DisableFormatting);
        }

        public static OuterFlangeSettingsValues ParseXml(string text)
        {
            // Rejects null or oversized text before any parsing, using the same 4096-character cap
            // the reader enforces below.
            if (text == null || text.Length > 4096) throw new InvalidDataException("外围折边设置过大或为空。");
            using (StringReader strings = new StringReader(text))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are forbidden, no external resolver is used, and entity expansion is capped
                // at zero characters, so the document can pull in no outside or expanded content.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                settings.MaxCharactersInDocument = 4096;
                settings.MaxCharactersFromEntities = 0;
                using (XmlReader reader = XmlReader.Create(strings, settings))
                {
                    // Malformed XML raises XmlException from Load rather than
                    // InvalidDataException.
                    XElement root = XDocument.Load(reader).Root;
                    double maximumWidth;
                    // The root must be outerFlange with exactly one attribute, version="1", and
                    // exactly one child, maximumWidth, which has no attributes or child elements.
                    // The text is parsed with NumberStyles.Float in the invariant culture, so
                    // "1e3" is read as 1000 but "1,000" fails.
                    if (root == null || root.Name != "outerFlange" || (string)root.Attribute("version") != "1"
                        || root.Attributes().Count() != 1 || root.Elements().Count() != 1
                        || root.Element("maximumWidth") == null || root.Element("maximumWidth").HasAttributes || root.Element("maximumWidth").HasElements
                        || !double.TryParse(root.Element("maximumWidth").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out maximumWidth)
                        || !ValidWidth(maximumWidth))
                        throw new InvalidDataException("外围折边设置格式无效。");
                    return new OuterFlangeSettingsValues(maximumWidth);
                }
            }
        }
    }
}
