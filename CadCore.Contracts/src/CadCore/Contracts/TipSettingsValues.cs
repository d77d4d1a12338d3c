/*
 * Holds the TIP numbering settings and converts them to and from XML. The constructors reject an
 * invalid symbol or group gap, so every instance is valid. ToXml writes version 3 only when
 * NumberWithoutQuantity is set, and version 2 otherwise. ParseXml accepts versions 1, 2 or 3, or
 * no version attribute at all. It fills missing optional elements with defaults and rejects any
 * unknown, duplicated or nested content.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CadCore.Contracts
{
    /// <summary>TIP 编号设置的正式窗口用户值。</summary>
    public sealed class TipSettingsValues
    {
        public const string Key = "cfg_tip_accessory_numbering";
        public const string FileName = "tip_accessory_numbering.xml";
        public const double DefaultGroupGap = 500;

        /// <summary>
        /// Each read builds a new instance: equals mode, the symbol ')', batch off and a gap of
        /// 500. ')' passes ValidSymbol as punctuation.
        /// </summary>
        public static TipSettingsValues Defaults { get { return new TipSettingsValues(false, ')', false, DefaultGroupGap); } }
        public bool BeforeSymbol { get; }
        public char Symbol { get; }
        public bool BatchEnabled { get; }
        public double GroupGap { get; }
        public bool NumberWithoutQuantity { get; }

        /// <summary>
        /// The four-argument form forwards with numberWithoutQuantity set to false.
        /// </summary>
        public TipSettingsValues(bool beforeSymbol, char symbol, bool batchEnabled, double groupGap)
            : this(beforeSymbol, symbol, batchEnabled, groupGap, false) { }

        public TipSettingsValues(bool beforeSymbol, char symbol, bool batchEnabled, double groupGap, bool numberWithoutQuantity)
        {
            // Unlike the outer-flange settings, a bad value here raises ArgumentException.
            if (!ValidSymbol(symbol) || !ValidGroupGap(groupGap)) throw new ArgumentException("TIP 编号设置无效。");
            BeforeSymbol = beforeSymbol; Symbol = symbol; BatchEnabled = batchEnabled; GroupGap = groupGap; NumberWithoutQuantity = numberWithoutQuantity;
        }

        public static bool ValidGroupGap(double value)
        {
            // +Infinity passes the > 0 test, so it is caught only by the IsInfinity check. 0 and
            // negative values are rejected; 0.5 is accepted.
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static bool ValidSymbol(char value)
        {
            // Accepts any Unicode punctuation or symbol character except ASCII '=' and fullwidth
            // '＝'. For example, '#' and '+' pass, while '=', 'a' and '5' fail.
            return value!='='&&value!='＝'&&(char.IsPunctuation(value)||char.IsSymbol(value));
        }

        public string ToXml()
        {
            // XElement skips null content, so numberWithoutQuantity appears only when true. The
            // defaults write <tipAccessoryNumbering
            // version="2"><mode>equals</mode><symbol>)</symbol><batchEnabled>false</batchEnabled><groupGap>500</groupGap></tipAccessoryNumbering>.
            return new XElement("tipAccessoryNumbering", new XAttribute("version", NumberWithoutQuantity ? "3" : "2"),
                new XElement("mode", BeforeSymbol ? "symbol" : "equals"),
                new XElement("symbol", Symbol.ToString()),
                new XElement("batchEnabled", BatchEnabled ? "true" : "false"),
                new XElement("groupGap", GroupGap.ToString("R", CultureInfo.InvariantCulture)),
                NumberWithoutQuantity ? new XElement("numberWithoutQuantity", "true") : null
            ).ToString(SaveOptions.DisableFormatting);
        }

        public static TipSettingsValues ParseXml(string text)
        {
            // The 65536-character cap here matches MaxCharactersInDocument below.
            if (text == null || text.Length > 65536) throw new InvalidDataException("TIP 设置过大或为空。");
            using (StringReader strings = new StringReader(text))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are forbidden, there is no resolver, and no entity expansion is allowed, as
                // in OuterFlangeSettingsValues.
                settings.DtdProcessing = DtdProcessing.Prohibit; settings.XmlResolver = null;
                settings.MaxCharactersInDocument = 65536; settings.MaxCharactersFromEntities = 0;
                using (XmlReader reader = XmlReader.Create(strings, settings))
                {
                    XElement root = XDocument.Load(reader).Root;
                    // Structural rules: the only allowed attribute is version, which may be absent
                    // or 1, 2 or 3. Children are limited to the five known names, each at most
                    // once, with no attributes or nested elements, and mode and symbol are
                    // required. The version is not checked against the content, so a version-2
                    // document containing numberWithoutQuantity is still accepted.
                    if (root == null || root.Name != "tipAccessoryNumbering" || root.Attributes().Any(a => a.Name != "version")
                        || ((string)root.Attribute("version") != null
                            && (string)root.Attribute("version") != "1"
                            && (string)root.Attribute("version") != "2"
                            && (string)root.Attribute("version") != "3")
                        || root.Elements().Any(e => e.Name!="mode"&&e.Name!="symbol"&&e.Name!="batchEnabled"&&e.Name!="groupGap"&&e.Name!="numberWithoutQuantity")
                        || root.Elements().Any(e => e.HasAttributes || e.HasElements)
                        || root.Elements().GroupBy(e => e.Name).Any(g => g.Count() != 1)
                        || root.Element("mode") == null || root.Element("symbol") == null)
                        throw new InvalidDataException("TIP 设置格式无效。");

                    string mode = root.Element("mode").Value;
                    // The symbol is trimmed, so " ) " reads as ')'. A symbol made only of
                    // whitespace trims to an empty string and then fails the length check.
                    string symbol = root.Element("symbol").Value.Trim();
                    // These defaults apply when an optional element is absent, matching the values
                    // in Defaults.
                    bool batchEnabled = false; bool numberWithoutQuantity = false; double groupGap = DefaultGroupGap;
                    // mode is not trimmed and must be exactly "symbol" or "equals". bool.TryParse
                    // ignores case and surrounding whitespace, so "True" is accepted. A groupGap
                    // of "0" or "abc" fails.
                    if ((mode != "symbol" && mode != "equals") || symbol.Length != 1 || !ValidSymbol(symbol[0])
                        || (root.Element("batchEnabled") != null && !bool.TryParse(root.Element("batchEnabled").Value, out batchEnabled))
                        || (root.Element("numberWithoutQuantity") != null && !bool.TryParse(root.Element("numberWithoutQuantity").Value, out numberWithoutQuantity))
                        || (root.Element("groupGap") != null && (!double.TryParse(root.Element("groupGap").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out groupGap) || !ValidGroupGap(groupGap))))
                        throw new InvalidDataException("TIP 编号设置数值无效。");
                    // "symbol" mode maps to BeforeSymbol = true.
                    return new TipSettingsValues(mode == "symbol", symbol[0], batchEnabled, groupGap, numberWithoutQuantity);
                }
            }
        }
    }
}
