/*
 * Checks a stored command-setting value against a per-key format, returning normally if it fits
 * and throwing InvalidDataException at the first fault. Only keys in a fixed set are checked. Four
 * keys use line-based text (name=value or pipe-separated fields) read through Lines, and the rest
 * are parsed as XML. The XML keys are then held to closed schemas by Attributes and Children, and
 * their values by Number, Int, Bool, Choice and Label. All of these raise their errors through
 * Fail, and apart from the read-only Keys set no state is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CadCore.Contracts
{
    /// <summary>Validates command-setting documents using closed schemas and strict numeric semantics.</summary>
    public static class CommandSettingsXml
    {
        /// <summary>
        /// Lookups are ordinal, so a key that differs only in case is treated as unknown.
        /// </summary>
        static readonly HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal)
        {
            "cfg_profile_expand", "cfg_flat_plate_expand", "cfg_line_repair_tolerance", "cfg_profile_annotation2",
            "cfg_expand_move_hole", "cfg_weld_statistics", "cfg_corner_statistics", "cfg_export_size", "cfg_line_statistics",
            "cfg_command_sequences", "cfg_panel_appearance", "cfg_waist_hole", "cfg_production_stats", "cfg_linear_cutting_stock", "cfg_linear_cutting_demand", "cfg_box_spacing"
        };

        /// <summary>Validates the stored text for a known command-setting key; unknown keys are ignored.</summary>
        public static void Validate(string key, string text)
        {
            // An unknown key returns at once, so any text is accepted for it.
            if (!Keys.Contains(key)) return;
            // The line-based formats are dispatched before XML parsing because their text is not
            // XML.
            if (key == "cfg_waist_hole") { ValidateWaist(text); return; }
            if (key == "cfg_box_spacing") { ValidateBoxSpacing(text); return; }
            if (key == "cfg_production_stats") { ValidateProduction(text); return; }
            if (key == "cfg_linear_cutting_stock" || key == "cfg_linear_cutting_demand") { ValidateCutting(text); return; }
            XElement r;
            // DTDs are prohibited, no resolver is set and entity expansion is capped at zero.
            // Malformed XML makes XDocument.Load throw XmlException rather than going through
            // Fail.
            using (StringReader sr = new StringReader(text)) using (XmlReader rd = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CustomConfigurationCatalog.MaxFileBytes, MaxCharactersFromEntities = 0 })) r = XDocument.Load(rd).Root;
            if (r == null) Fail();
            // Only non-whitespace text directly under the root is rejected, so indentation between
            // elements is allowed.
            EnsureNoText(r);
            // These three keys apply their own attribute and version rules, so they branch off
            // before the generic version check below.
            if (key == "cfg_panel_appearance") { ValidateAppearance(r); return; }
            if (key == "cfg_command_sequences") { ValidateSequences(r); return; }
            if (key == "cfg_corner_statistics") { ValidateCorners(r); return; }
            // The value must be a whole number from 0 to 6: "3" passes, while "3.0" fails because
            // Int parses with NumberStyles.Integer.
            if (key == "cfg_export_size") { Attributes(r, "decimalPlaces"); if (r.HasElements || r.Attribute("decimalPlaces") == null) Fail(); Int((string)r.Attribute("decimalPlaces"), 0, 6); return; }
            // Two keys take no attributes at all, since an empty allowed list rejects every
            // attribute. The rest must carry version exactly "1".
            bool versioned = key != "cfg_expand_move_hole" && key != "cfg_line_statistics";
            Attributes(r, versioned ? new[] { "version" } : new string[0]);
            if (versioned && (string)r.Attribute("version") != "1") Fail();
            if (key == "cfg_profile_expand")
            {
                // The first list holds required children, each present exactly once, and the
                // second holds optional ones, at most once each; any other child fails.
                Children(r, "thickness reverseSeam sideSlot autoCornerHoles", "flangeWidth longWrapShort batchGap arcNeutralRadiusLimit arcFlangeMinRadius rotate90 formedLines sealMode sealGap wrapCorners cornerGap flangeRetreat flangeGap openAngleReliefThreshold");
                // flangeWidth is optional, so Number skips it when absent. thickness is required
                // and must be above zero, and reverseSeam must be a non-negative integer, so "1.5"
                // fails.
                Number(r, "flangeWidth", 0, 1000000000, true); Number(r, "thickness", 0, 1000000000, true); Int(r.Element("reverseSeam").Value, 0, int.MaxValue);
                foreach (string n in Split("sideSlot autoCornerHoles longWrapShort rotate90 formedLines wrapCorners flangeRetreat")) Bool(r, n);
                foreach (string n in Split("batchGap arcNeutralRadiusLimit arcFlangeMinRadius sealGap cornerGap flangeGap")) Number(r, n);
                // The range check allows 180, but the extra test excludes it, leaving 0 up to but
                // not including 180. double.Parse cannot throw here because Number has already
                // validated the text.
                Number(r, "openAngleReliefThreshold", 0, 180); XElement omit = r.Element("openAngleReliefThreshold"); if (omit != null && double.Parse(omit.Value, CultureInfo.InvariantCulture) >= 180) Fail();
                // The comparison is exact, so only the strings "0" and "2" pass; "1" or " 0"
                // fails.
                XElement seal = r.Element("sealMode"); if (seal != null && seal.Value != "0" && seal.Value != "2") Fail();
            }
            else if (key == "cfg_flat_plate_expand")
            {
                // Passing nested as true lets any child hold elements, which the check below
                // narrows again.
                Children(r, "thickness reverseSlotWidth batchReadDimensions autoCornerHoles top bottom left right", "longWrapShort batchGap batchFormedLines cornerGap primaryReduction", true);
                Number(r, "cornerGap");
                Number(r, "primaryReduction");
                // Nesting was allowed for the whole root by the Children call above only so the
                // four edge elements could hold children; any other field with child elements is
                // rejected here.
                if (r.Elements().Any(field => field.HasElements && !Split("top bottom left right").Contains(field.Name.LocalName))) Fail();
                Number(r, "thickness", 0, 1000000000, true); Number(r, "reverseSlotWidth", 0, 1000000000, true);
                foreach (string n in Split("batchReadDimensions autoCornerHoles longWrapShort batchFormedLines")) Bool(r, n);
                Number(r, "batchGap"); bool reliefEdge = false;
                // Each of the four edges must be a single element with enabled, width and slot. At
                // least one edge must have enabled set to exactly "true", or the check after the
                // loop rejects the document.
                foreach (string n in Split("top bottom left right")) { XElement f = r.Element(n); Attributes(f); Children(f, "enabled width slot", ""); Bool(f, "enabled"); Bool(f, "slot"); Number(f, "width", 0, 1000000000, true); reliefEdge |= f.Element("enabled").Value == "true"; }
                if (!reliefEdge) Fail();
            }
            else if (key == "cfg_line_repair_tolerance") { Children(r, "LineFix WeldSnap WeldAlign", "WeldFlange"); foreach (XElement f in r.Elements()) Number(r, f.Name.LocalName, 0, 1000000000, true); }
            else if (key == "cfg_profile_annotation2")
            { Children(r, "offset", "leaderLength angleLeader radiusLeader annotateHeight autoShrinkText minimumTextHeight annotationLeader"); Number(r, "offset", 0, 1000000000, true); Number(r, "leaderLength", 0, 1000000000, true); Number(r, "minimumTextHeight", .01, 1000000000); foreach (string n in Split("angleLeader radiusLeader annotateHeight autoShrinkText annotationLeader")) Bool(r, n, true); }
            else if (key == "cfg_expand_move_hole") { Children(r, "", "mode layer"); Choice(r.Element("mode")?.Value, "all", "layer"); Label(r.Element("layer")?.Value ?? "", 255); }
            else if (key == "cfg_weld_statistics")
            {
                // All three children are required, so the formingLayer lookup below cannot return
                // null.
                Children(r, "shortConnectionLimit lengthMatchTolerance formingLayer");
                Number(r, "shortConnectionLimit");
                Number(r, "lengthMatchTolerance");
                string layer = r.Element("formingLayer").Value;
                Label(layer, 255);
                // A blank forming layer is rejected, whereas the layer for cfg_line_statistics may
                // be empty.
                if (string.IsNullOrWhiteSpace(layer)) Fail();
            }
            else if (key == "cfg_line_statistics") { Children(r, "layer"); Label(r.Element("layer").Value, 255); }
        }
        /// <summary>
        /// XCData derives from XText, so CDATA sections holding visible text also fail.
        /// </summary>
        internal static void EnsureNoText(XElement root) { if (root.Nodes().OfType<XText>().Any(node => !string.IsNullOrWhiteSpace(node.Value))) Fail(); }
        /// <summary>
        /// An empty string splits to an empty array, so Children(r, "") requires nothing.
        /// </summary>
        static string[] Split(string value) { return value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
        /// <summary>
        /// The element must be unqualified, and every attribute must be unqualified and in the
        /// allowed list. No attribute is required; callers check presence themselves.
        /// </summary>
        static void Attributes(XElement root, params string[] allowed) { if (root.Name.NamespaceName.Length != 0 || root.Attributes().Any(a => a.Name.NamespaceName.Length != 0 || !allowed.Contains(a.Name.LocalName))) Fail(); }
        /// <summary>
        /// The Count test rejects duplicates of any child, including optional ones: two cornerGap
        /// elements fail even though cornerGap is optional. Child attributes always fail, and child
        /// elements fail unless nested is set.
        /// </summary>
        static void Children(XElement root, string required, string optional = "", bool nested = false) { EnsureNoText(root); string[] req = Split(required), all = req.Concat(Split(optional)).ToArray(); if (req.Any(name => root.Elements(name).Count() != 1)) Fail(); foreach (XElement child in root.Elements()) if (child.Name.NamespaceName.Length != 0 || !all.Contains(child.Name.LocalName) || root.Elements(child.Name).Count() != 1 || child.HasAttributes || (!nested && child.HasElements)) Fail(); }
        /// <summary>
        /// An absent element passes. Bounds are inclusive, and positive additionally excludes zero.
        /// </summary>
        static void Number(XElement root, string name, double minimum = 0, double maximum = 1000000000, bool positive = false) { XElement node = root.Element(name); if (node != null) Numeric(node.Value, minimum, maximum, positive); }
        /// <summary>
        /// NumberStyles.Float accepts signs and exponents such as "1e3" but not thousands
        /// separators, so "1,5" fails. "NaN" parses under the invariant culture and is then
        /// rejected explicitly.
        /// </summary>
        static double Numeric(string text, double minimum = 0, double maximum = 1000000000, bool positive = false) { double value; if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum || (positive && value <= 0)) Fail(); return value; }
        /// <summary>
        /// TryParse returns false for null, so a missing attribute passed here fails; this is what
        /// makes selectionMode required.
        /// </summary>
        static int Int(string text, int minimum, int maximum) { int value; if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < minimum || value > maximum) Fail(); return value; }
        /// <summary>
        /// Strict mode accepts only lowercase "true" or "false". Mixed-case mode uses
        /// bool.TryParse, which ignores case and surrounding whitespace.
        /// </summary>
        static void Bool(XElement root, string name, bool mixedCase = false) { string value = root.Element(name)?.Value; if (value != null && (mixedCase ? !bool.TryParse(value, out bool parsed) : value != "true" && value != "false")) Fail(); }
        /// <summary>
        /// Null means absent and passes. A present value must match one choice exactly, including
        /// case.
        /// </summary>
        static void Choice(string value, params string[] choices) { if (value != null && !choices.Contains(value)) Fail(); }
        /// <summary>
        /// Null fails, length is counted in UTF-16 chars, and any control character, including tab
        /// or newline, fails.
        /// </summary>
        static void Label(string value, int maximum) { if (value == null || value.Length > maximum || value.Any(char.IsControl)) Fail(); }
        static void ValidateAppearance(XElement root)
        {
            // All appearance settings are attributes on the root, and child elements are rejected
            // below.
            Attributes(root, Split("version background backgroundResource backgroundPalette transparency childTransparency buttonTransparency blur fit anchor edgeHighlight"));
            // Unlike the other XML keys, version is optional here, but if present it must be "1".
            if (root.HasElements || (root.Attribute("version") != null && (string)root.Attribute("version") != "1")) Fail();
            // transparency and childTransparency must be 15 to 100, buttonTransparency 0 to 100,
            // and blur 0 to 40.
            foreach (string name in Split("transparency childTransparency buttonTransparency blur")) { XAttribute a = root.Attribute(name); if (a != null) Numeric(a.Value, name == "transparency" || name == "childTransparency" ? 15 : 0, name == "blur" ? 40 : 100); }
            Choice((string)root.Attribute("fit"), "contain", "cover"); Choice((string)root.Attribute("anchor"), "top", "bottom", "left", "right", "center"); Choice((string)root.Attribute("backgroundPalette"), "ice-blue", "celadon", "moon-silver", "iris", "champagne", "deep-sea");
            bool edgeHighlight; if (root.Attribute("edgeHighlight") != null && !bool.TryParse((string)root.Attribute("edgeHighlight"), out edgeHighlight)) Fail();
            // An empty background is allowed; otherwise it must match the fixed background-<32
            // hex>.png pattern.
            string resource = (string)root.Attribute("background"); if (!string.IsNullOrEmpty(resource) && !Regex.IsMatch(resource, "^background-[0-9a-fA-F]{32}\\.png$")) Fail();
            // A non-empty backgroundResource passes only if CustomResourceProtocol.Kind returns
            // "png" for it.
            string generic = (string)root.Attribute("backgroundResource"); if (!string.IsNullOrEmpty(generic) && CustomResourceProtocol.Kind(generic) != "png") Fail();
        }

        /// <summary>
        /// Sequence names are collected case-insensitively and commands across all sequences. The
        /// cross-check runs only after every sequence is read, so a step may name a sequence
        /// defined later.
        /// </summary>
        static void ValidateSequences(XElement root)
        {
            Attributes(root, "version"); if ((string)root.Attribute("version") != "1") Fail();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); List<string> commands = new List<string>();
            foreach (XElement sequence in root.Elements())
            {
                // The check runs before each add, so the 101st sequence fails.
                if (sequence.Name != "sequence" || names.Count >= 100) Fail();
                Attributes(sequence, Split("name label selectionMode")); EnsureNoText(sequence);
                string name = ((string)sequence.Attribute("name") ?? "").Trim();
                // The duplicate check strips a leading underscore and ignores case, so "_Cut" and
                // "cut" clash.
                if (!Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_\\-]{0,31}$") || !names.Add(name.TrimStart('.', '_'))) Fail();
                // label is optional up to 80 chars, but selectionMode is required because
                // Int(null) fails.
                Label((string)sequence.Attribute("label") ?? "", 80); Int((string)sequence.Attribute("selectionMode"), 0, 2);
                XElement[] steps = sequence.Elements().ToArray();
                // Each sequence needs 1 to 100 steps.
                if (steps.Length == 0 || steps.Length > 100) Fail();
                foreach (XElement step in steps)
                {
                    // Leading dots and underscores are removed before matching. A value such as
                    // "..." leaves an empty command, which the one-or-more regex rejects.
                    string command = step.Value.Trim().TrimStart('.', '_');
                    // The 128-char limit applies to the raw untrimmed value, not the normalized
                    // command.
                    if (step.Name != "step" || step.HasAttributes || step.HasElements || step.Value.Length > 128 || !Regex.IsMatch(command, "^[\\p{L}\\p{N}_+\\-$.]+$")) Fail();
                    commands.Add(command);
                }
            }
            // No step may be MLZH (any case) or the name of any sequence, matched against the
            // case-insensitive names set.
            if (commands.Any(command => command.Equals("MLZH", StringComparison.OrdinalIgnoreCase) || names.Contains(command))) Fail();
        }

        static void ValidateCorners(XElement root)
        {
            Attributes(root, "version"); string version = (string)root.Attribute("version"); if (version != "1" && version != "2" && version != "3") Fail();
            // Version 3 uses plural list elements and enables nesting. Version 1 omits
            // exportToExcel, while versions 2 and 3 require it.
            bool multi = version == "3"; Children(root, (multi ? "holeLayers holeDiameters" : "holeLayer holeDiameter") + " batchEnabled groupGap order" + (version == "1" ? "" : " exportToExcel"), "", multi);
            Number(root, "groupGap", 0, 1000000000, true); Bool(root, "batchEnabled"); Bool(root, "exportToExcel");
            // Enum.TryParse also accepts numeric text, so IsDefined is needed to reject undefined
            // values such as "99".
            AreaStatisticsOrderMode mode; if (!Enum.TryParse(root.Element("order").Value, out mode) || !Enum.IsDefined(typeof(AreaStatisticsOrderMode), mode)) Fail();
            // The single-value form needs a non-blank layer and a positive diameter, and skips the
            // list checks.
            if (!multi) { Label(root.Element("holeLayer").Value, 255); if (string.IsNullOrWhiteSpace(root.Element("holeLayer").Value)) Fail(); Number(root, "holeDiameter", 0, 1000000000, true); return; }
            // Nesting was enabled for every child, so only the two list elements may hold
            // children.
            foreach (XElement child in root.Elements()) if (child.HasElements && child.Name != "holeLayers" && child.Name != "holeDiameters") Fail();
            XElement[] layers = root.Element("holeLayers").Elements().ToArray(), diameters = root.Element("holeDiameters").Elements().ToArray();
            // Each list holds 1 to 256 entries, and layer text totals at most 4096 chars. The two
            // counts need not match.
            if (layers.Length < 1 || layers.Length > 256 || diameters.Length < 1 || diameters.Length > 256 || layers.Sum(layer => layer.Value.Length) > 4096) Fail();
            foreach (XElement layer in layers) { if (layer.Name != "layer" || layer.HasAttributes || layer.HasElements || string.IsNullOrWhiteSpace(layer.Value)) Fail(); Label(layer.Value, 255); }
            foreach (XElement diameter in diameters) { if (diameter.Name != "diameter" || diameter.HasAttributes || diameter.HasElements) Fail(); Numeric(diameter.Value, 0, 1000000000, true); }
        }
        /// <summary>
        /// Lines are trimmed, and blank lines or lines starting with # or ; are dropped. Empty text
        /// yields no lines, so every line-based format accepts it.
        /// </summary>
        static IEnumerable<string> Lines(string text) { return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#") && !line.StartsWith(";")); }
        static void ValidateCutting(string text)
        {
            // Each line is name|length|count, for example "A|6000|3". The name must be non-blank,
            // the length positive and finite, and the count an integer of at least 1.
            foreach (string line in Lines(text)) { string[] parts = line.Split('|'); if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[0])) Fail(); Label(parts[0], 255); Numeric(parts[1], 0, double.MaxValue, true); Int(parts[2], 1, int.MaxValue); }
        }
        static void ValidateBoxSpacing(string text)
        {
            string[] expected = Split("StartDist MaxGap EndDist Dia BoxWidth HolesPerBox EdgeOffset DistanceMode RefCount RefStart RefEnd RefSpacing RefLen"); HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            // Every name is optional but may appear at most once, and a line starting with '='
            // fails. HolesPerBox must be at least 1 and RefCount at least 2. The rest must be 0 to
            // 1e9, with MaxGap, Dia and BoxWidth strictly positive.
            foreach (string line in Lines(text)) { int separator = line.IndexOf('='); if (separator <= 0) Fail(); string name = line.Substring(0, separator).Trim(), value = line.Substring(separator + 1).Trim(); if (!expected.Contains(name) || !names.Add(name)) Fail(); if (name == "DistanceMode") Choice(value, "Manual", "Divide", "Fixed"); else if (name == "HolesPerBox" || name == "RefCount") Int(value, name == "RefCount" ? 2 : 1, int.MaxValue); else Numeric(value, 0, 1000000000, Split("MaxGap Dia BoxWidth").Contains(name)); }
        }
        /// <summary>
        /// Absent names keep their defaults, so the cross-field checks run on effective values. For
        /// example, "HoleWidth=15" alone fails because the default HoleLength of 12 is less than
        /// 15. Mode must be an integer from 0 to 3.
        /// </summary>
        static void ValidateWaist(string text) { Dictionary<string, double> defaults = new Dictionary<string, double>(StringComparer.Ordinal) { { "HoleLength", 12 }, { "HoleWidth", 6 }, { "OffsetDist", 10 }, { "Spacing", 300 }, { "SafeDist", 20 }, { "StartDist", 50 }, { "EndDist", 50 }, { "Mode", 0 } }; HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal); foreach (string line in Lines(text)) { int separator = line.IndexOf('='); if (separator <= 0) Fail(); string name = line.Substring(0, separator).Trim(), raw = line.Substring(separator + 1).Trim(); if (!defaults.ContainsKey(name) || !seen.Add(name)) Fail(); defaults[name] = name == "Mode" ? (double)Int(raw, 0, 3) : Numeric(raw, 0, double.MaxValue, false); } if (defaults["HoleLength"] <= 0 || defaults["HoleWidth"] <= 0 || defaults["Spacing"] <= 0 || defaults["HoleLength"] < defaults["HoleWidth"]) Fail(); }
        /// <summary>
        /// Without a colon, the expression must be one to three letters then a number with no
        /// leading zero: "AB12" passes and "A0" fails. With a colon, the text before it must be
        /// non-empty and the text after it must be one to three letters, as in "A1:C".
        /// </summary>
        static void ValidateProduction(string text) { foreach (string line in Lines(text)) { int separator = line.IndexOf('='); if (separator <= 0) Fail(); Label(line.Substring(0, separator).Trim(), 255); string expression = line.Substring(separator + 1).Trim(); Label(expression, 512); int colon = expression.IndexOf(':'); if (colon < 0) { if (!Regex.IsMatch(expression, "^[A-Za-z]{1,3}[1-9][0-9]{0,6}$")) Fail(); } else if (colon == 0 || !Regex.IsMatch(expression.Substring(colon + 1).Trim(), "^[A-Za-z]{1,3}$")) Fail(); } }
        /// <summary>
        /// Every rule ends here with the same fixed message, so a caller cannot tell from it which
        /// check failed.
        /// </summary>
        static void Fail() { throw new InvalidDataException("命令参数配置格式或数值无效。"); }
    }
}
