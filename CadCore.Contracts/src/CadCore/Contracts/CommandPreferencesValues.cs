/*
 * Holds a set of command preference values keyed by name and checked against a fixed rule table,
 * with XML load and save. Only explicitly set values are stored, and Get falls back to the rule's
 * default for the rest. With returns a new instance holding normalized changes, ParseXml turns a
 * strict one-level XML document into an instance, and ToXml writes the stored values back in
 * rule-table order. Normalize is the single gate for incoming values, so every stored value is in
 * the canonical form its rule expects.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Xml; using System.Xml.Linq;
namespace CadCore.Contracts {
/// <summary>
/// Holds only explicitly set names; the dictionary is not changed after construction, and With
/// works on a copy.
/// </summary>
public sealed class CommandPreferencesValues { private readonly Dictionary<string,string> _values;
 /// <summary>
 /// Name-to-rule table; unlisted names are rejected by Get and Normalize. Number rules with
 /// positive set to true exclude 0 even though their minimum is 0, and Text rules without choices
 /// accept any short text.
 /// </summary>
 private static readonly Dictionary<string,Rule> Rules=new Dictionary<string,Rule>(StringComparer.Ordinal){
  {"weldAutoMode",Boolean(true)},{"openAngleFlangeSize",Number("20",0,1000000000,true)},{"openAngleFlatRelief",Number("0")},{"openAngleOpenRelief",Number("0")},{"openAngleAutoMode",Boolean(true)},{"openAngleMinimumWidth",Number("0")},{"sawStartDistance",Number("25",-1000000000,1000000000)},{"sawSpacing",Number("25",-1000000000,1000000000)},{"sawLength",Number("6.1",-1000000000,1000000000)},{"sawDepth",Number("10",-1000000000,1000000000)},{"sawAvoidCircles",Boolean(true)},{"serialOrder",Integer("0",0,2)},{"serialStart",Integer("1",1)},{"serialPrefix",Text("序号")},{"serialSeparator",Text(")")},{"serialModifyParts",Boolean(false)},{"serialUsePrefix",Boolean(true)},{"serialCheckDuplicates",Boolean(true)},{"restoreTolerance",Number("0.1")},{"badArcTolerance",Number("0.1",0.0001,1000)},{"closureCircleRadius",Number("10",0,1000000000,true)},{"profileTextHeight",Number("0")},{"profileManualDirection",Boolean(false)},{"layoutGap",Number("10")},{"layoutSort",Text("A","A","M","T")},{"layoutDirection",Text("H","H","V")},{"arrangeDirection",Text("H","H","V")},{"arrangeMode",Text("T","C","T")},{"stretchGap",Number("50")},{"stretchMode",Text("A","A","H","V","B")},{"stretchDirection",Text("H","H","V")},{"viewGap",Number("100")},{"viewDirection",Text("H","H","V")},{"dimensionSumExcel",Boolean(false)},{"lineAnnotationMode",Text("L","L","B")},{"tableMode",Text("M","M","S")},{"tableRepeatHeader",Text("Y","Y","N")},{"tableClipboard",Boolean(false)},{"textHeight",Number("30",0,1000000000,true)},{"spacingGap",Number("4")},{"textCheckDiameter",Number("100",0,1000000000,true)},{"mergeTolerance",Number("0.001")},{"knifeTopToBottom",Boolean(false)},{"qxsSealEnds",Integer("3",1,3)},{"qxsExpandMode",Text("B","B","Q")},{"qxsDirection",Text("H","H","V")},{"pbzkDirection",Text("H","H","V")},{"textMirrorMode",Text("A","A","X","Y")},{"blockMirrorRemoveSource",Boolean(false)},{"lastThickness",Number("2",0,1000000000,true)},{"superSerialLast",Integer("0",0)},{"superSerialPosition",Text("L","C","L")},{"mainTab",Text("text","text","table","hole","assist","line","other")},{"cuttingHeadTrim",Number("0")},{"cuttingKerf",Number("10")},{"cuttingAlgorithm",Integer("2",0,2)},{"cuttingSearchSeconds",Number("5",0.1,1000000000)},{"productionDecimals",Integer("3",0,6)},{"autoSaveEnabled",Boolean(false)},{"autoSaveMinutes",Integer("10",1)}};
 public const string Key="cfg_command_preferences"; public const string FileName="command_preferences.xml";
 private sealed class Rule { internal string Default; internal string Kind; internal double Minimum; internal double Maximum; internal bool Positive; internal string[] Choices; }
 /// <summary>
 /// Without explicit bounds a number may range from 0 to 1000000000, zero included.
 /// </summary>
 private static Rule Number(string value,double minimum=0,double maximum=1000000000,bool positive=false){return new Rule{Default=value,Kind="number",Minimum=minimum,Maximum=maximum,Positive=positive};}
 private static Rule Integer(string value,int minimum=0,int maximum=int.MaxValue){return new Rule{Default=value,Kind="integer",Minimum=minimum,Maximum=maximum};}
 private static Rule Boolean(bool value){return new Rule{Default=value?"true":"false",Kind="boolean"};}
 private static Rule Text(string value,params string[] choices){return new Rule{Default=value,Kind="text",Choices=choices};}
 private CommandPreferencesValues(Dictionary<string,string> values){_values=values;}
 /// <summary>
 /// Each access returns a fresh instance with no stored values, so every Get on it yields the rule
 /// default.
 /// </summary>
 public static CommandPreferencesValues Defaults { get { return new CommandPreferencesValues(new Dictionary<string,string>(StringComparer.Ordinal)); } }
 public static IEnumerable<string> Names { get { return Rules.Keys.ToArray(); } }
 /// <summary>
 /// Throws for unknown names; a stored value wins over the default, e.g. serialStart reads 1 until
 /// it is set.
 /// </summary>
 public string Get(string name){Rule rule; if(!Rules.TryGetValue(name,out rule))throw new InvalidDataException("未知命令设置。");string value; return _values.TryGetValue(name,out value)?value:rule.Default;}
 public double Double(string name){return double.Parse(Get(name),CultureInfo.InvariantCulture);}
 public int Int(string name){return int.Parse(Get(name),CultureInfo.InvariantCulture);}
 /// <summary>
 /// Only the exact text true counts as on; defaults and normalized boolean values are always true
 /// or false.
 /// </summary>
 public bool Bool(string name){return Get(name)=="true";}
 /// <summary>
 /// Changes are applied in enumeration order onto a copy, and the first invalid change throws
 /// before any new instance exists, so the current instance is unaffected either way.
 /// </summary>
 public CommandPreferencesValues With(IDictionary<string,string> changes){var values=new Dictionary<string,string>(_values,StringComparer.Ordinal);foreach(var change in changes)values[change.Key]=Normalize(change.Key,change.Value);return new CommandPreferencesValues(values);}
 /// <summary>
 /// Rejects unknown names, null, values longer than 1024 characters or containing any control
 /// character before the rule kind is checked.
 /// </summary>
 private static string Normalize(string name,string value){Rule rule;if(!Rules.TryGetValue(name,out rule)||value==null||value.Length>1024||value.Any(Char.IsControl))throw new InvalidDataException("命令设置字段无效："+name);
  if(rule.Kind=="boolean"){if(value!="true"&&value!="false")throw new InvalidDataException("命令设置开关无效："+name);return value;}
  if(rule.Kind=="text"){if(rule.Choices.Length>0&&!rule.Choices.Contains(value))throw new InvalidDataException("命令设置选项无效："+name);return value;}
  // Integers are range-checked and rewritten in canonical form, e.g. "007" for serialStart becomes
  // "7", while "3" for serialOrder fails its 0 to 2 range.
  double number;if(rule.Kind=="integer"){int integer;if(!int.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out integer)||integer<rule.Minimum||integer>rule.Maximum)throw new InvalidDataException("命令设置整数无效："+name);return integer.ToString(CultureInfo.InvariantCulture);}
  // Numbers must be finite and in range and are stored in round-trip form, so "1.50" for layoutGap
  // is kept as "1.5", while "0" for textHeight is refused as not positive.
  if(!double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out number)||double.IsNaN(number)||double.IsInfinity(number)||number<rule.Minimum||number>rule.Maximum||(rule.Positive&&number<=0))throw new InvalidDataException("命令设置数值无效："+name);return number.ToString("R",CultureInfo.InvariantCulture);}
 /// <summary>
 /// Only stored names are written, in rule-table order and renormalized, as one unformatted element
 /// with a version attribute of 1.
 /// </summary>
 public string ToXml(){var root=new XElement("commandPreferences",new XAttribute("version","1"));foreach(var name in Rules.Keys){string value;if(_values.TryGetValue(name,out value))root.Add(new XElement(name,Normalize(name,value)));}return root.ToString(SaveOptions.DisableFormatting);}
 /// <summary>
 /// Input length is capped, a DTD causes failure, and external resolution and entity expansion are
 /// disabled; the root must be commandPreferences with exactly one attribute, version="1".
 /// </summary>
 public static CommandPreferencesValues ParseXml(string text){if(text==null||text.Length>CustomConfigurationCatalog.MaxFileBytes)throw new InvalidDataException("命令设置过大。");var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=CustomConfigurationCatalog.MaxFileBytes,MaxCharactersFromEntities=0};using(var stringReader=new StringReader(text))using(var reader=XmlReader.Create(stringReader,settings)){var root=XDocument.Load(reader).Root;if(root==null||root.Name!="commandPreferences"||root.Attributes().Count()!=1||(string)root.Attribute("version")!="1")throw new InvalidDataException("命令设置格式或版本无效。");CommandSettingsXml.EnsureNoText(root);
   // Each child must be a plain element with no attributes, child elements or namespace, and must
   // appear only once; its name and text go through Normalize, so an unknown name or bad value
   // rejects the whole document.
   var values=new Dictionary<string,string>(StringComparer.Ordinal);foreach(XElement child in root.Elements()){if(child.HasAttributes||child.HasElements||child.Name.NamespaceName.Length>0||values.ContainsKey(child.Name.LocalName))throw new InvalidDataException("命令设置字段重复或格式无效。");values.Add(child.Name.LocalName,Normalize(child.Name.LocalName,child.Value));}return new CommandPreferencesValues(values);}}
}}
