/*
 * Keeps a fixed catalog of custom configuration entries, each with a key, a file name, a display
 * title and an optional XML root, and checks their text before it is stored or uploaded. Validate
 * finds the entry, caps its UTF-8 size, and sends non-XML entries straight to CommandSettingsXml.
 * For XML entries it first checks depth, element count and root name, then runs type-specific
 * parsing. NormalizeForCloud and CustomResourceProtocol.References both call Validate first and
 * then handle the two keys that can point at outside files: NormalizeForCloud strips local paths
 * and References collects "cad-asset:" identifiers. CustomResourceProtocol names each PNG or LIN
 * asset by its SHA-256 digest, moves it as base64 chunks and checks the reassembled bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace CadCore.Contracts
{
    public static class CustomConfigurationCatalog
    {
        /// <summary>
        /// Validate applies this limit to the UTF-8 byte count, while the XmlReader settings apply
        /// the same number as a character limit.
        /// </summary>
        public const int MaxFileBytes = 131072;
        /// <summary>
        /// Exposes the same read-only collection as Items, so callers can enumerate the catalog but
        /// cannot add or replace entries.
        /// </summary>
        public static IReadOnlyList<CustomConfigurationDefinition> All { get { return Items; } }
        /// <summary>
        /// Returns false for every key, including keys not in the catalog.
        /// </summary>
        public static bool IsLocalOnlyKey(string key) { return false; }
        /// <summary>
        /// Validates first, then removes the local "background" attribute or every layer
        /// "linetypeFile" attribute that names a local file, not a "cad-asset:" reference, before
        /// upload. All other keys come back unchanged.
        /// </summary>
        public static string NormalizeForCloud(string key, string text)
        {
            // Validation runs before the key test, so unknown keys and oversized text throw even
            // for keys that would come back unchanged.
            Validate(key, text);
            if (key != "cfg_panel_appearance" && key != "cfg_preset_layers") return text;
            // Uses the same reader limits as Validate: DTDs throw, nothing is resolved externally,
            // and entity expansion is not allowed.
            var s = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxFileBytes, MaxCharactersFromEntities = 0 };
            using (var r = new StringReader(text)) using (var x = System.Xml.XmlReader.Create(r, s))
            {
                // PreserveWhitespace keeps the original spacing, so the output differs from the
                // input mainly where attributes were removed.
                var d = System.Xml.Linq.XDocument.Load(x, System.Xml.Linq.LoadOptions.PreserveWhitespace);
                if (d.Root == null) throw new InvalidDataException("自定义设置缺少根节点。");
                // The panel branch reserializes the document even when the attribute is absent,
                // because ?. makes the removal a no-op. The layer branch returns the original text
                // untouched when every linetypeFile value already starts with "cad-asset:", and
                // only then writes the document back out.
                if (key == "cfg_panel_appearance") d.Root.Attribute("background")?.Remove();
                else { var a = d.Root.Elements("layer").Attributes("linetypeFile").Where(v => !v.Value.StartsWith("cad-asset:", StringComparison.Ordinal)).ToArray(); if (a.Length == 0) return text; foreach (var item in a) item.Remove(); }
                // DisableFormatting adds no indentation, so the whitespace kept at load time is
                // all that appears between nodes.
                return d.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            }
        }
        /// <summary>
        /// Prefixes "cfg_" to the id, so Item("bend_hole", ...) gets the key "cfg_bend_hole". A
        /// null root marks an .ini or .txt entry, which Validate passes only to CommandSettingsXml.
        /// </summary>
        private static CustomConfigurationDefinition Item(string id, string fileName, string title, string root = null)
        {
            return new CustomConfigurationDefinition("cfg_" + id, fileName, title, root);
        }
        /// <summary>
        /// Linear, case-sensitive ordinal scan that returns the first match in catalog order, or
        /// null. A null key matches nothing and so also returns null.
        /// </summary>
        public static CustomConfigurationDefinition FindByKey(string key)
        {
            foreach (CustomConfigurationDefinition item in Items)
                if (string.Equals(item.Key, key, StringComparison.Ordinal)) return item;
            return null;
        }
        /// <summary>
        /// File names compare case-insensitively, so "CJPK.INI" finds the hole_pattern entry.
        /// Returns null when nothing matches.
        /// </summary>
        public static CustomConfigurationDefinition FindByFileName(string fileName)
        {
            foreach (CustomConfigurationDefinition item in Items)
                if (string.Equals(item.FileName, fileName, StringComparison.OrdinalIgnoreCase)) return item;
            return null;
        }
        /// <summary>
        /// Returns normally only when every check passes. Catalog-level failures throw
        /// InvalidDataException. Malformed XML surfaces as the XmlException thrown by Read.
        /// </summary>
        public static void Validate(string key, string text)
        {
            CustomConfigurationDefinition item = FindByKey(key);
            // The encoder is built with throwOnInvalidBytes set, so text with an unpaired
            // surrogate throws an encoder exception here instead of being measured. The limit
            // counts bytes, not characters: 50,000 CJK characters at 3 bytes each come to 150,000
            // bytes and are rejected.
            if (item == null || text == null || text.IndexOf('\0') >= 0 || new UTF8Encoding(false, true).GetByteCount(text) > MaxFileBytes)
                throw new InvalidDataException("自定义设置内容无效或超过大小限制。");
            // Entries without an XML root skip the structural XML checks entirely.
            if (item.XmlRoot == null) { CommandSettingsXml.Validate(key, text); return; }
            if (String.IsNullOrWhiteSpace(text)) throw new InvalidDataException("XML 设置不能为空。");
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxFileBytes, MaxCharactersFromEntities = 0 };
            using (var reader = XmlReader.Create(new StringReader(text), settings))
            {
                int elements = 0;
                // Streams the document once without building a tree. The root sits at depth 0, so
                // anything nested deeper than 16 throws, and so does a 4097th element. Only the
                // first element is compared with XmlRoot; reader.Name includes any prefix, so a
                // prefixed root fails even before the namespace test.
                while (reader.Read())
                {
                    if (reader.Depth > 16) throw new InvalidDataException("自定义设置嵌套过深。");
                    if (reader.NodeType == XmlNodeType.Element && ++elements > 4096) throw new InvalidDataException("自定义设置条目过多。");
                    if (reader.NodeType == XmlNodeType.Element && elements == 1 && (reader.Name != item.XmlRoot || reader.NamespaceURI.Length != 0))
                        throw new InvalidDataException("自定义设置格式与配置项不匹配。");
                }
                if (elements == 0) throw new InvalidDataException("XML 设置缺少根节点。");
            }
            // The parsed results are discarded; these calls matter only for the exceptions they
            // throw. After them, every XML key also goes through CommandSettingsXml.Validate.
            if (key == "cfg_dimension_avoidance") BzbrSettingsValues.ParseXml(text);
            if (key == "cfg_tip_accessory_numbering") TipSettingsValues.ParseXml(text);
            if (key == "cfg_outer_flange") OuterFlangeSettingsValues.ParseXml(text);
            if (key == "cfg_area_statistics") AreaStatisticsSettingsValues.ParseXml(text);
            if (key == "cfg_line_statistics_export") LineStatisticsExportSettingsValues.ParseXml(text);
            if (key == "cfg_command_preferences") CommandPreferencesValues.ParseXml(text);
            CommandSettingsXml.Validate(key, text);
        }
        /// <summary>
        /// The list order is the order seen through All and the order FindByKey and FindByFileName
        /// scan. Three entries share the root "settings", so a root name alone does not identify an
        /// entry.
        /// </summary>
        private static readonly ReadOnlyCollection<CustomConfigurationDefinition> Items = Array.AsReadOnly(new[] {
            Item("corner_holes","corner_holes.ini","角码孔参数"),
            Item("corner_holes_presets","corner_holes_presets.ini","角码孔预设"),
            Item("command_aliases","command_aliases.ini","命令名称"),
            Item("hole_pattern","cjpk.ini","超级排孔"), Item("bend_coefficients","bend_coefficients.txt","折弯系数"), Item("box_spacing","fkdw.ini","方框定位孔"), Item("delete_corner_marks","delete_corner_marks.ini","删除角码"),
            Item("immediate_calculator","immediate_calculator.xml","即时计算器","settings"),
            Item("ime_filter","ime_filter.xml","输入法过滤","settings"), Item("double_click_text_editor","double_click_text_editor.xml","双击文字编辑","doubleClickTextEditor"),
            Item("accessory_numbering","accessory_numbering.xml","配件编号","accessoryNumbering"),
            Item("tip_accessory_numbering","tip_accessory_numbering.xml","TIP 编号","tipAccessoryNumbering"),
            Item("outer_flange","outer_flange.xml","外围折边提取","outerFlange"),
            Item("area_statistics","area_statistics.xml","面积统计","areaStatistics"),
            Item("line_statistics_export","line_statistics_export.xml","线长统计","lineStatisticsExport"),
            Item("profile_expand","profile_expand.xml","剖面展开","profileExpand"),
            Item("flat_plate_expand","flat_plate_expand.xml","平板展开","flatPlateExpand"),
            Item("panel_appearance","panel_appearance.xml","面板外观与背景","panelAppearance"),
            Item("command_preferences","command_preferences.xml","命令参数","commandPreferences"),
            Item("waist_hole","yyk.ini","腰型孔参数"), Item("command_sequences","command_sequences.xml","组合命令","commandSequences"),
            Item("expand_move_hole","expand_move_hole.xml","展开移孔","expandMoveHole"),
            Item("weld_statistics","weld_statistics.xml","焊缝计算","weldStatistics"),
            Item("corner_statistics","corner_statistics.xml","角码统计","cornerStatistics"),
            Item("linear_cutting_stock","linear_cutting_stock.ini","线材优化原料表"), Item("linear_cutting_demand","linear_cutting_demand.ini","线材优化下料表"),
            Item("production_stats","cltj.ini","产量统计读取规则"),
            Item("export_size","export_size.xml","导出尺寸精度","exportSize"),
            Item("line_statistics","line_statistics.xml","旧线长统计图层","lineStatistics"),
            Item("line_repair_tolerance","line_repair_tolerance.xml","线条修复误差","LineRepairTolerance"),
            Item("profile_annotation2","profile_annotation2.xml","剖面标注2","profileAnnotation2"),
            Item("bend_hole","bend_hole.xml","折弯定位孔","bendHole"),
            Item("dimension_avoidance","dimension_avoidance.xml","标注避让","dimensionAvoidance"),
            Item("auto_layer","auto_layer.xml","自动归层","autoLayer"),
            Item("preset_layers","preset_layers.xml","加载图层预设","presetLayers"),
            Item("line_layer_recognition","line_layer_recognition.xml","图层识别","lineLayerRecognition"),
            Item("mouse_gesture","mouse_gesture.xml","鼠标手势","settings")
        });
    }
    /// <summary>
    /// Immutable descriptor whose constructor is internal, so only this assembly creates catalog
    /// entries.
    /// </summary>
    public sealed class CustomConfigurationDefinition
    {
        internal CustomConfigurationDefinition(string key, string fileName, string title, string root) { Key = key; FileName = fileName; Title = title; XmlRoot = root; }
        public string Key { get; }
        public string FileName { get; }
        public string Title { get; }
        /// <summary>
        /// Null for entries whose file is not XML. Validate branches on this value.
        /// </summary>
        public string XmlRoot { get; }
    }
    /// <summary>
    /// Length is the byte length of the whole resource, not of this piece, and Index is zero-based.
    /// ValidateChunk accepts only Version 1.
    /// </summary>
    public sealed class CloudResourceChunk
    {
        public int Version { get; set; } = 1;
        public string ResourceId { get; set; }
        public int Index { get; set; }
        public int Length { get; set; }
        public string Data { get; set; }
    }
    public static class CustomResourceProtocol
    {
        /// <summary>
        /// Raw bytes per chunk. Base64 of a full chunk is 4 × ceil(163,840 / 3) = 218,456
        /// characters, within the 327,680-character Data limit checked in ValidateChunk.
        /// </summary>
        public const int ChunkBytes = 160 * 1024;
        public const int MaxPngBytes = 16 * 1024 * 1024;
        public const int MaxLinBytes = 4 * 1024 * 1024;
        /// <summary>
        /// References throws once a 65th distinct identifier is collected.
        /// </summary>
        public const int MaxReferences = 64;
        public const int MaxSnapshotBytes = 32 * 1024 * 1024;
        /// <summary>
        /// A valid id is "cad-asset:" (10 characters), a 3-letter kind, ':' at index 13, then 64
        /// lowercase hex digits, for 78 characters in all. Uppercase hex fails. Returns "png" or
        /// "lin".
        /// </summary>
        public static string Kind(string id)
        {
            if (id == null || id.Length != "cad-asset:".Length + 3 + 1 + 64 || !id.StartsWith("cad-asset:", StringComparison.Ordinal) || id[13] != ':') throw new InvalidDataException("资源标识无效。");
            string kind = id.Substring(10, 3); if (kind != "png" && kind != "lin" || id.Skip(14).Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))) throw new InvalidDataException("仅支持 PNG 背景和 LIN 线型资源。"); return kind;
        }
        /// <summary>
        /// Catches every exception from Kind, so any malformed, null or wrong-kind id yields false.
        /// </summary>
        public static bool IsReference(string id) { try { Kind(id); return true; } catch { return false; } }
        /// <summary>
        /// Lowercase hex SHA-256 of the bytes with BitConverter's dashes removed, so an Id built
        /// with "png" or "lin" always passes Kind.
        /// </summary>
        public static string Id(string kind, byte[] bytes) { using (var h = System.Security.Cryptography.SHA256.Create()) return "cad-asset:" + kind + ":" + BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Ceiling division: 400,000 bytes need (400,000 + 163,839) / 163,840 = 3 chunks, and 0
        /// bytes need 0. In ValidateChunk the length bounds are checked before Count is called, so
        /// Count only sees lengths up to 16 MiB there.
        /// </summary>
        public static int Count(int length) { return (length + ChunkBytes - 1) / ChunkBytes; }
        public static byte[] ValidateChunk(CloudResourceChunk chunk)
        {
            if (chunk == null || chunk.Version != 1) throw new InvalidDataException("资源分块无效。");
            string kind = Kind(chunk.ResourceId);
            // For Length 400,000 the valid indices are 0 to 2.
            if (chunk.Length < 1 || chunk.Length > (kind == "png" ? MaxPngBytes : MaxLinBytes) || chunk.Index < 0 || chunk.Index >= Count(chunk.Length) || chunk.Data == null || chunk.Data.Length > 320 * 1024) throw new InvalidDataException("资源超出大小限制。");
            // Invalid base64 throws FormatException rather than InvalidDataException.
            byte[] bytes = Convert.FromBase64String(chunk.Data);
            // Every chunk except the last is exactly ChunkBytes long. Index 2 of a 400,000-byte
            // resource must hold 400,000 − 327,680 = 72,320 bytes.
            if (bytes.Length != Math.Min(ChunkBytes, chunk.Length - chunk.Index * ChunkBytes)) throw new InvalidDataException("资源分块长度不一致。");
            return bytes;
        }
        /// <summary>
        /// Runs the produced chunk through ValidateChunk, so a bad id, an oversized file or an
        /// empty file throws here. An index past the end makes n negative, and the base64
        /// conversion throws.
        /// </summary>
        public static CloudResourceChunk Chunk(string id, byte[] bytes, int index) { int n = Math.Min(ChunkBytes, bytes.Length - index * ChunkBytes); var c = new CloudResourceChunk { ResourceId = id, Index = index, Length = bytes.Length, Data = Convert.ToBase64String(bytes, index * ChunkBytes, n) }; ValidateChunk(c); return c; }
        /// <summary>
        /// The digest must equal the id, which ties the bytes to exactly the content the id names.
        /// The kind then decides between the PNG structure check and the LIN text checks.
        /// </summary>
        public static void ValidateFile(string id, byte[] bytes)
        {
            string k = Kind(id); if (bytes == null || bytes.Length == 0 || bytes.Length > (k == "png" ? MaxPngBytes : MaxLinBytes) || Id(k, bytes) != id) throw new InvalidDataException("资源内容与摘要不一致或过大。");
            if (k == "png") { ValidatePng(bytes); return; }
            // Below code 32 only tab, LF and CR are allowed; bytes of 128 and above pass.
            if (bytes.Any(b => b == 0 || b < 32 && b != 9 && b != 10 && b != 13)) throw new InvalidDataException("LIN 必须是线型文本。");
            // Code page 28591 maps each byte to one character, so decoding cannot fail. The UTF-8
            // BOM's three bytes become three characters, which Substring(3) removes exactly.
            var text = Encoding.GetEncoding(28591).GetString(bytes);
            if (bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191) text = text.Substring(3);
            // Requires at least one line whose first non-blank character is '*'; the checks below
            // skip such lines.
            if (!text.Split('\n').Any(line => line.TrimStart().StartsWith("*", StringComparison.Ordinal))) throw new InvalidDataException("LIN 中没有线型定义。");
            ValidateLinDependencies(text);
        }
        /// <summary>
        /// Checks each line that is not a ';' comment or '*' line. Inside a [...] group, the second
        /// comma-separated field must be a bare name: non-empty, not "." or "..", and with no '/',
        /// '\\' or ':'. With ["GAS",STANDARD,S=.1] the field is "STANDARD" and passes; "C:\x.shx"
        /// there throws. Quote marks toggle quoting and are dropped, so ',', ';' and ']' inside
        /// quotes do not end a field. An unquoted ';' ends the line, and an open quote or bracket
        /// at the line's end throws.
        /// </summary>
        private static void ValidateLinDependencies(string text)
        {
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimStart(); if (line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("*", StringComparison.Ordinal)) continue;
                bool quoted = false, complex = false; int field = 0; var sb = new StringBuilder();
                foreach (char c in raw)
                {
                    if (c == '"') { quoted = !quoted; continue; }
                    if (!quoted && c == ';') break;
                    if (!quoted && c == '[') { complex = true; field = 0; sb.Clear(); continue; }
                    if (!quoted && complex && (c == ',' || c == ']'))
                    {
                        if (field == 1) { string name = sb.ToString().Trim(); if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) throw new InvalidDataException("LIN 字体或形文件只能使用已安装名称，不能引用文件路径。"); }
                        if (c == ']') { complex = false; continue; }
                        field++; continue;
                    }
                    if (complex && field == 1) sb.Append(c);
                }
                if (quoted || complex) throw new InvalidDataException("LIN 复杂线型引用不完整。");
            }
        }
        /// <summary>
        /// Reads a big-endian unsigned 32-bit value at offset i, the byte order PNG uses for
        /// lengths, dimensions and CRCs.
        /// </summary>
        private static uint U32(byte[] b, int i) { return ((uint)b[i] << 24) | ((uint)b[i + 1] << 16) | ((uint)b[i + 2] << 8) | (uint)b[i + 3]; }
        private static void ValidatePng(byte[] b)
        {
            // The minimum of 45 bytes is the 8-byte signature, a 25-byte IHDR chunk (length, type,
            // 13 data bytes, CRC) and a 12-byte empty IEND.
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 }; if (b.Length < 8 + 25 + 12 || !b.Take(8).SequenceEqual(sig)) throw new InvalidDataException("资源不是 PNG 图片。");
            // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC. Its length
            // must fit in the bytes that remain, and more than 8192 chunks throw. A chunk that
            // runs past the end without an IEND ends the loop and throws below.
            int p = 8, count = 0; bool data = false;
            while (p <= b.Length - 12) { uint l = U32(b, p); if (l > b.Length - p - 12 || ++count > 8192) throw new InvalidDataException("PNG 结构无效。"); string t = Encoding.ASCII.GetString(b, p + 4, 4);
                // Width and height must each be between 1 and 8192, and their product at most
                // 16,777,216: 4096×4096 passes, and 8192×2049 fails.
                if (count == 1) { if (t != "IHDR" || l != 13) throw new InvalidDataException("PNG 头无效。"); uint w = U32(b, p + 8), h = U32(b, p + 12); if (w == 0 || h == 0 || w > 8192 || h > 8192 || (long)w * h > MaxPngBytes) throw new InvalidDataException("背景分辨率过大。"); }
                else if (t == "IHDR") throw new InvalidDataException("PNG 重复头。");
                // Bitwise CRC-32 with the reflected polynomial 0xEDB88320, computed over the type
                // and data but not the length, as PNG defines; the register is inverted before the
                // comparison.
                uint crc = 0xffffffff; for (int i = p + 4; i < p + 8 + l; i++) { crc ^= b[i]; for (int k = 0; k < 8; k++) crc = (crc & 1) == 0 ? crc >> 1 : (crc >> 1) ^ 0xedb88320; }
                if (~crc != U32(b, p + 8 + (int)l)) throw new InvalidDataException("PNG 校验失败。"); if (t == "IDAT") data = true; p += (int)l + 12;
                // IEND must be empty, must follow at least one IDAT, and must end exactly at the
                // last byte, so trailing bytes fail.
                if (t == "IEND") { if (l != 0 || !data || p != b.Length) throw new InvalidDataException("PNG 结束数据无效。"); return; }
            }
            throw new InvalidDataException("PNG 不完整。");
        }
        /// <summary>
        /// Only panel appearance and preset layers can hold resource ids; other keys return an
        /// empty array without any validation. Validate runs first, which bounds the text before
        /// this second reader, which has no size limit of its own. Values that do not start with
        /// "cad-asset:" are skipped. Values that do must parse and be "png" for the panel or "lin"
        /// for layers. Duplicates collapse in the set, and the ordinal sort gives the same array
        /// regardless of document order.
        /// </summary>
        public static string[] References(string key, string text)
        {
            bool panel = key == "cfg_panel_appearance"; if (!panel && key != "cfg_preset_layers") return new string[0]; CustomConfigurationCatalog.Validate(key, text); var refs = new HashSet<string>(StringComparer.Ordinal);
            using (var r = new StringReader(text)) using (var x = XmlReader.Create(r, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                while (x.Read()) if (x.NodeType == XmlNodeType.Element) { string v = panel && x.Name == "panelAppearance" ? x.GetAttribute("backgroundResource") : key == "cfg_preset_layers" && x.Name == "layer" ? x.GetAttribute("linetypeFile") : null;
                    if (!String.IsNullOrEmpty(v) && v.StartsWith("cad-asset:", StringComparison.Ordinal)) { if (Kind(v) != (panel ? "png" : "lin")) throw new InvalidDataException("资源类型与设置不符。"); refs.Add(v); if (refs.Count > MaxReferences) throw new InvalidDataException("自定义资源过多。"); } }
            return refs.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }
    }
    /// <summary>
    /// Immutable line-statistics export settings. The constructor enforces the ranges, and ToXml
    /// and ParseXml write and read the same eight elements.
    /// </summary>
    public sealed class LineStatisticsExportSettingsValues
    {
        public const string Key = "cfg_line_statistics_export"; public const string FileName = "line_statistics_export.xml";
        /// <summary>
        /// Builds a new instance on every access.
        /// </summary>
        public static LineStatisticsExportSettingsValues Defaults { get { return new LineStatisticsExportSettingsValues(true, false, 500, AreaStatisticsOrderMode.RowFirst, true, 4, 0, ""); } }
        public bool ExcelOutput { get; } public bool BatchEnabled { get; } public double GroupGap { get; } public AreaStatisticsOrderMode OrderMode { get; }
        public bool UseMeters { get; } public int MeterDecimalPlaces { get; } public int MillimeterDecimalPlaces { get; }
        /// <summary>
        /// Picks the meter or millimeter precision according to UseMeters.
        /// </summary>
        public int DecimalPlaces { get { return UseMeters ? MeterDecimalPlaces : MillimeterDecimalPlaces; } }
        public string LayerName { get; }
        public LineStatisticsExportSettingsValues(bool excelOutput, bool batchEnabled, double groupGap, AreaStatisticsOrderMode orderMode, bool useMeters, int meterDecimalPlaces, int millimeterDecimalPlaces, string layerName)
        {
            if (!AreaStatisticsSettingsValues.ValidGroupGap(groupGap)) throw new ArgumentOutOfRangeException("groupGap");
            if (!Enum.IsDefined(typeof(AreaStatisticsOrderMode), orderMode)) throw new ArgumentOutOfRangeException("orderMode");
            if (!AreaStatisticsSettingsValues.ValidDecimalPlaces(meterDecimalPlaces) || !AreaStatisticsSettingsValues.ValidDecimalPlaces(millimeterDecimalPlaces)) throw new ArgumentOutOfRangeException("meterDecimalPlaces");
            // Null becomes empty and the name is trimmed before the checks. An empty name is
            // allowed, but more than 255 characters or any control character is not.
            layerName = (layerName ?? "").Trim(); if (layerName.Length > 255 || layerName.Any(char.IsControl)) throw new ArgumentException("统计图层名称无效。", "layerName");
            ExcelOutput = excelOutput; BatchEnabled = batchEnabled; GroupGap = groupGap; OrderMode = orderMode; UseMeters = useMeters; MeterDecimalPlaces = meterDecimalPlaces; MillimeterDecimalPlaces = millimeterDecimalPlaces; LayerName = layerName;
        }
        public string ToXml()
        {
            // Writes groupGap with the "R" format in the invariant culture, so ParseXml's
            // invariant double.TryParse reads back the same value.
            return new System.Xml.Linq.XElement("lineStatisticsExport", new System.Xml.Linq.XAttribute("version", "1"),
                new System.Xml.Linq.XElement("output", ExcelOutput ? "excel" : "cad"), new System.Xml.Linq.XElement("batchEnabled", BatchEnabled ? "true" : "false"),
                new System.Xml.Linq.XElement("groupGap", GroupGap.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
                new System.Xml.Linq.XElement("order", OrderMode == AreaStatisticsOrderMode.CustomPath ? "customPath" : OrderMode == AreaStatisticsOrderMode.ColumnFirst ? "columnFirst" : "rowFirst"),
                new System.Xml.Linq.XElement("unit", UseMeters ? "m" : "mm"), new System.Xml.Linq.XElement("meterDecimalPlaces", MeterDecimalPlaces),
                new System.Xml.Linq.XElement("millimeterDecimalPlaces", MillimeterDecimalPlaces), new System.Xml.Linq.XElement("layer", LayerName)).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }
        public static LineStatisticsExportSettingsValues ParseXml(string text)
        {
            // This 4096-character cap is far below the catalog's 131,072-byte limit, and Validate
            // calls this method for the line-statistics key, so larger files fail here.
            if (text == null || text.Length > 4096) throw new System.IO.InvalidDataException("线长统计设置过大或为空。");
            using (System.IO.StringReader r = new System.IO.StringReader(text))
            using (System.Xml.XmlReader x = System.Xml.XmlReader.Create(r, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096 }))
            {
                System.Xml.Linq.XElement e = System.Xml.Linq.XDocument.Load(x).Root; string[] allowed = new[] { "output", "batchEnabled", "groupGap", "order", "unit", "meterDecimalPlaces", "millimeterDecimalPlaces", "layer" };
                double gap; int meter, mm;
                // The root must have only version="1" and exactly eight children, each allowed
                // name appearing once, with no attributes or nested elements; their order is not
                // checked. NumberStyles.None accepts digits only, so "-1" or " 2" fail. Float
                // allows a sign, a decimal point, an exponent and surrounding spaces.
                if (e == null || e.Name != "lineStatisticsExport" || (string)e.Attribute("version") != "1" || e.Attributes().Count() != 1 || e.Elements().Count() != allowed.Length || allowed.Any(n => e.Elements(n).Count() != 1) || e.Elements().Any(v => v.HasElements || v.HasAttributes) || !double.TryParse(e.Element("groupGap").Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out gap) || !int.TryParse(e.Element("meterDecimalPlaces").Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out meter) || !int.TryParse(e.Element("millimeterDecimalPlaces").Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out mm)) throw new System.IO.InvalidDataException("线长统计设置格式无效。");
                string output = e.Element("output").Value, batch = e.Element("batchEnabled").Value, order = e.Element("order").Value, unit = e.Element("unit").Value;
                // Option words compare case-sensitively, so "Excel" or "M" are rejected.
                if ((output != "excel" && output != "cad") || (batch != "true" && batch != "false") || (unit != "m" && unit != "mm") || (order != "rowFirst" && order != "columnFirst" && order != "customPath")) throw new System.IO.InvalidDataException("线长统计设置选项无效。");
                // Range checks happen in the constructor and throw ArgumentOutOfRangeException or
                // ArgumentException rather than InvalidDataException.
                return new LineStatisticsExportSettingsValues(output == "excel", batch == "true", gap, order == "customPath" ? AreaStatisticsOrderMode.CustomPath : order == "columnFirst" ? AreaStatisticsOrderMode.ColumnFirst : AreaStatisticsOrderMode.RowFirst, unit == "m", meter, mm, e.Element("layer").Value);
            }
        }
        /// <summary>
        /// Takes only the first layer element's text from a lineStatistics root and uses the
        /// defaults for everything else; other elements are ignored. The layer name still goes
        /// through the constructor's trim and length rules.
        /// </summary>
        public static LineStatisticsExportSettingsValues FromLegacyLayerXml(string text)
        {
            using (System.IO.StringReader r = new System.IO.StringReader(text)) using (System.Xml.XmlReader x = System.Xml.XmlReader.Create(r, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 }))
            { System.Xml.Linq.XElement e = System.Xml.Linq.XDocument.Load(x).Root; if (e == null || e.Name != "lineStatistics" || e.Element("layer") == null) throw new System.IO.InvalidDataException("旧线长统计图层配置格式无效。"); LineStatisticsExportSettingsValues d = Defaults; return new LineStatisticsExportSettingsValues(d.ExcelOutput, d.BatchEnabled, d.GroupGap, d.OrderMode, d.UseMeters, d.MeterDecimalPlaces, d.MillimeterDecimalPlaces, e.Element("layer").Value); }
        }
    }
    /// <summary>
    /// Plain settable carriers with no validation. Any member may stay null or zero unless a caller
    /// sets it.
    /// </summary>
    public sealed class LpswPoint { public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }
    public sealed class LpswNurbs { public int Degree { get; set; } public double[] Knots { get; set; } public LpswPoint[] Points { get; set; } public double[] Weights { get; set; } }
    /// <summary>
    /// One class holds every member any segment might use. Nothing here ties which members are set
    /// to the value of Kind.
    /// </summary>
    public sealed class LpswSegment
    {
        public string Kind { get; set; } public LpswPoint A { get; set; } public LpswPoint B { get; set; } public LpswPoint TangentA { get; set; } public LpswPoint TangentB { get; set; }
        public LpswPoint Min { get; set; } public LpswPoint Max { get; set; } public double Length { get; set; } public LpswPoint Center { get; set; } public LpswPoint AxisX { get; set; } public LpswPoint AxisY { get; set; }
        public double Radius { get; set; } public double StartAngle { get; set; } public double EndAngle { get; set; } public string GeometryJson { get; set; } public LpswNurbs Nurbs { get; set; }
    }
    /// <summary>
    /// AuxiliaryCuts and AutomaticDirection start as true; every other member starts at false or
    /// zero.
    /// </summary>
    public sealed class LpswOptions { public bool ReversePath { get; set; } public bool FlipSide { get; set; } public bool AuxiliaryCuts { get; set; } = true; public bool AutomaticDirection { get; set; } = true; public int HeightAxis { get; set; } public double Elevation { get; set; } public double OffsetX { get; set; } public double OffsetY { get; set; } public double AssociationMaxError { get; set; } }
    public sealed class LpswInput
    {
        /// <summary>
        /// Version starts at 1, and the two workflow version numbers start at 0.
        /// </summary>
        public int Version { get; set; } = 1; public string Stage { get; set; } public string Mode { get; set; } public double Tolerance { get; set; } public LpswOptions Options { get; set; }
        public LpswSegment[] Path { get; set; } public LpswSegment[] Section { get; set; } public LpswSegment[][] Guides { get; set; } public LpswPoint SectionAnchor { get; set; } public LpswSegment FirstLimit { get; set; } public LpswSegment SecondLimit { get; set; }
        public LpswSegment[][] PreparedTracks { get; set; } public LpswTransitionSection[] TransitionSections { get; set; } public int TransitionWorkflowVersion { get; set; } public int VariableWorkflowVersion { get; set; } public LpswSegment[][] VariableSections { get; set; }
    }
    public sealed class LpswTransitionSection
    {
        public double Position { get; set; }
        public LpswSegment[] Section { get; set; }
        public LpswPoint Anchor { get; set; }
        public int HeightDirection { get; set; }
    }
}
