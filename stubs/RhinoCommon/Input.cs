// Stand-in for Rhino's RhinoCommon.dll (Rhino, a CAD system, cannot be had here): the getters of
// Rhino.Input.Custom. Each reads its answers from typed command lines: an object id (or id/face), a
// point x,y,z, a number, an option's English name (Name=value for toggles, lists and numbers),
// _Enter for Enter and _Cancel or the end of input for Esc.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Option, Number, Point, Object }
}

namespace Rhino.Input.Custom
{
    [Flags]
    public enum GeometryAttributeFilter : uint { None = 0, TopSurface = 1, SubSurface = 2 }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class OptionDouble
    {
        public OptionDouble(double initialValue) : this(initialValue, double.MinValue, double.MaxValue) { }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
        public double CurrentValue { get; internal set; }
        internal double Lower { get; }
        internal double Upper { get; }
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, LocalizeStringPair offValue, LocalizeStringPair onValue) { CurrentValue = initialValue; Off = offValue; On = onValue; }
        public bool CurrentValue { get; internal set; }
        internal LocalizeStringPair Off { get; }
        internal LocalizeStringPair On { get; }
    }

    public class CommandLineOption
    {
        internal CommandLineOption() { }
        internal int Index { get; set; }
        internal LocalizeStringPair Name { get; set; }
        internal LocalizeStringPair Value { get; set; }
        internal OptionDouble Number { get; set; }
        internal string NumberPrompt { get; set; }
        internal OptionToggle Toggle { get; set; }
        internal LocalizeStringPair[] List { get; set; }
        public int CurrentListOptionIndex { get; internal set; }

        internal string Describe()
        {
            string value = Toggle != null ? (Toggle.CurrentValue ? Toggle.On : Toggle.Off).English
                : Number != null ? Number.CurrentValue.ToString("G8", CultureInfo.InvariantCulture)
                : List != null ? List[CurrentListOptionIndex].English
                : Value?.English;
            return value == null ? Name.English : Name.English + "=" + value;
        }
    }

    public abstract class GetBaseClass : IDisposable
    {
        private readonly List<CommandLineOption> options = new List<CommandLineOption>();
        private string prompt = string.Empty;
        private bool acceptNothing;
        private GetResult result = GetResult.NoResult;
        private CommandLineOption option;
        internal double number;
        internal Point3d point = Point3d.Unset;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void AcceptNothing(bool enable) => acceptNothing = enable;

        private int Add(CommandLineOption value)
        {
            value.Index = options.Count + 1;
            options.Add(value);
            return value.Index;
        }

        public int AddOption(LocalizeStringPair optionName) => Add(new CommandLineOption { Name = optionName });
        public int AddOption(LocalizeStringPair optionName, LocalizeStringPair optionValue) => Add(new CommandLineOption { Name = optionName, Value = optionValue });
        public int AddOptionDouble(LocalizeStringPair optionName, ref OptionDouble numberValue) => Add(new CommandLineOption { Name = optionName, Number = numberValue });
        public int AddOptionDouble(LocalizeStringPair optionName, ref OptionDouble numberValue, string prompt) => Add(new CommandLineOption { Name = optionName, Number = numberValue, NumberPrompt = prompt });
        public int AddOptionToggle(LocalizeStringPair optionName, ref OptionToggle toggleValue) => Add(new CommandLineOption { Name = optionName, Toggle = toggleValue });
        public int AddOptionList(LocalizeStringPair optionName, IEnumerable<LocalizeStringPair> listValues, int listCurrentIndex) =>
            Add(new CommandLineOption { Name = optionName, List = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });

        public int OptionIndex() => option?.Index ?? -1;
        public CommandLineOption Option() => option;
        public double Number() => number;
        public Point3d Point() => point;

        public Result CommandResult() =>
            result == GetResult.Cancel || result == GetResult.NoResult ? Result.Cancel
            : result == GetResult.Nothing ? Result.Nothing : Result.Success;

        /// <summary>
        /// An empty body here; in RhinoCommon, Dispose releases the native getter object behind
        /// each instance.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Prompts until an answer is taken. Options are handled here; any other word goes to
        /// answer, which returns null to refuse it, or NoResult to take it, and ask again.
        /// </summary>
        internal GetResult Ask(Func<string, GetResult?> answer, Func<GetResult?> enter = null)
        {
            option = null;
            while (true)
            {
                RhinoApp.WriteLine(options.Count == 0 ? prompt + ":" : prompt + " ( " + string.Join(" ", options.Select(o => o.Describe())) + " ):");
                var word = RhinoApp.NextWord();
                if (word == null)
                {
                    RhinoApp.RaiseEscape();
                    return result = GetResult.Cancel;
                }
                if (word == "_Enter")
                {
                    var entered = enter?.Invoke() ?? (acceptNothing ? GetResult.Nothing : (GetResult?)null);
                    if (entered.HasValue) return result = entered.Value;
                    continue;
                }
                var taken = TakeOption(word);
                if (taken == true) return result = GetResult.Option;
                if (taken == false) continue;
                var value = answer(word);
                if (value == GetResult.NoResult) continue;
                if (value.HasValue) return result = value.Value;
                RhinoApp.WriteLine("无效输入：" + word);
            }
        }

        /// <summary>True when an option was chosen, false when it was refused, null when the word names none.</summary>
        private bool? TakeOption(string word)
        {
            int equals = word.IndexOf('=');
            string name = equals < 0 ? word : word.Substring(0, equals);
            string value = equals < 0 ? null : word.Substring(equals + 1);
            var chosen = options.FirstOrDefault(o => string.Equals(o.Name.English, name.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
            if (chosen == null) return null;
            if (chosen.Toggle != null)
            {
                if (value == null) chosen.Toggle.CurrentValue = !chosen.Toggle.CurrentValue;
                else if (string.Equals(value, chosen.Toggle.On.English, StringComparison.OrdinalIgnoreCase)) chosen.Toggle.CurrentValue = true;
                else if (string.Equals(value, chosen.Toggle.Off.English, StringComparison.OrdinalIgnoreCase)) chosen.Toggle.CurrentValue = false;
                else { RhinoApp.WriteLine("无效选项值：" + word); return false; }
            }
            else if (chosen.Number != null)
            {
                if (value == null)
                {
                    RhinoApp.WriteLine((chosen.NumberPrompt ?? chosen.Name.English) + " <" + chosen.Number.CurrentValue.ToString("G8", CultureInfo.InvariantCulture) + ">:");
                    value = RhinoApp.NextWord();
                    if (value == null || value == "_Enter") return false;
                }
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                {
                    RhinoApp.WriteLine("无效数值：" + value);
                    return false;
                }
                if (parsed < chosen.Number.Lower || parsed > chosen.Number.Upper)
                {
                    RhinoApp.WriteLine("数值超出范围：" + value);
                    return false;
                }
                chosen.Number.CurrentValue = parsed;
            }
            else if (chosen.List != null)
            {
                if (value == null)
                {
                    RhinoApp.WriteLine(chosen.Name.English + " ( " + string.Join(" ", chosen.List.Select(v => v.English)) + " ):");
                    value = RhinoApp.NextWord();
                    if (value == null || value == "_Enter") return false;
                }
                int index = Array.FindIndex(chosen.List, v => string.Equals(v.English, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0) { RhinoApp.WriteLine("无效选项值：" + word); return false; }
                chosen.CurrentListOptionIndex = index;
            }
            option = chosen;
            return true;
        }

        internal static double? ParseNumber(string word) =>
            double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : (double?)null;
    }

    public class GetOption : GetBaseClass
    {
        public GetOption() { }
        public GetResult Get() => Ask(word => null);
    }

    public class GetNumber : GetBaseClass
    {
        private double lower = double.MinValue, upper = double.MaxValue;
        private bool lowerStrict, upperStrict;

        public GetNumber() { }
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { lower = lowerLimit; lowerStrict = strictlyGreaterThan; }
        public void SetUpperLimit(double upperLimit, bool strictlyLessThan) { upper = upperLimit; upperStrict = strictlyLessThan; }

        public GetResult Get() => Ask(word =>
        {
            var value = ParseNumber(word);
            if (value == null) return null;
            if (value < lower || (lowerStrict && value == lower) || value > upper || (upperStrict && value == upper))
            {
                RhinoApp.WriteLine("数值必须" + (lowerStrict ? "大于 " : "不小于 ") + lower.ToString("G8", CultureInfo.InvariantCulture) + "。");
                return GetResult.NoResult;
            }
            number = value.Value;
            return GetResult.Number;
        });
    }

    public class GetPointDrawEventArgs : Display.DrawEventArgs
    {
        internal GetPointDrawEventArgs() { }
        public Point3d CurrentPoint { get; internal set; }
    }

    public class GetPoint : GetBaseClass
    {
        public GetPoint() { }
        /// <summary>
        /// Never raised in this stub. RhinoCommon raises DynamicDraw as the cursor moves during
        /// GetPoint.Get, so a typed point here draws no preview.
        /// </summary>
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        /// <summary>
        /// Only checks for null here, and so does the Brep overload below. In RhinoCommon,
        /// Constrain also limits picked points to the curve or brep, but typed points in this stub
        /// stay unconstrained.
        /// </summary>
        public bool Constrain(Curve curve, bool allowPickingPointOffObject) => curve != null;
        public bool Constrain(Brep brep, int wireDensity, int faceIndex, bool allowPickingPointOffObject) => brep != null;
        /// <summary>
        /// Empty here; RhinoCommon adds these points as extra snap targets while picking.
        /// </summary>
        public void AddSnapPoints(Point3d[] points) { }

        public GetResult Get() => Ask(word =>
        {
            var parts = word.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return null;
            var values = parts.Select(ParseNumber).ToArray();
            if (values.Any(v => v == null)) return null;
            point = new Point3d(values[0].Value, values[1].Value, values.Length > 2 ? values[2].Value : 0);
            return GetResult.Point;
        });
    }

    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> picked = new List<ObjRef>();
        private GetObjectGeometryFilter custom;

        public GetObject() { }
        public ObjectType GeometryFilter { internal get; set; } = ObjectType.AnyObject;
        /// <summary>
        /// Stored but never read in this stub, like BottomObjectPreference, OneByOnePostSelect,
        /// GroupSelect and ReferenceObjectSelect below. In RhinoCommon these settings change which
        /// objects a pick accepts and how selection proceeds.
        /// </summary>
        public GeometryAttributeFilter GeometryAttributeFilter { internal get; set; }
        public bool SubObjectSelect { internal get; set; } = true;
        public bool BottomObjectPreference { internal get; set; }
        public bool OneByOnePostSelect { internal get; set; }
        public bool GroupSelect { internal get; set; }
        public bool ReferenceObjectSelect { internal get; set; }
        public int ObjectCount => picked.Count;

        /// <summary>
        /// Empty here, so preselected objects are never counted. In RhinoCommon, enabling
        /// preselection lets objects selected before the getter runs count as its picks.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => custom = filter;
        public ObjRef Object(int index) => picked[index];
        public GetResult Get() => GetMultiple(1, 1);

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            return Ask(word =>
            {
                var item = Pick(word);
                if (item == null) return null;
                if (picked.Any(p => p.ObjectId == item.ObjectId && p.GeometryComponentIndex.Index == item.GeometryComponentIndex.Index)) return null;
                picked.Add(item);
                return maximumNumber > 0 && picked.Count >= maximumNumber ? GetResult.Object : GetResult.NoResult;
            }, () => picked.Count >= Math.Max(1, minimumNumber) ? GetResult.Object : GetResult.Nothing);
        }

        /// <summary>An object by its id, or a face of a polysurface by id/faceIndex, when the filters take it.</summary>
        private ObjRef Pick(string word)
        {
            var parts = word.Split('/');
            if (!Guid.TryParse(parts[0], out var id)) return null;
            var item = RhinoDoc.ActiveDoc?.Objects.FindId(id);
            if (item == null) return null;
            var geometry = item.Geometry;
            var component = ComponentIndex.Unset;
            if (parts.Length == 2)
            {
                var brep = geometry as Brep;
                if (!SubObjectSelect || brep == null || !int.TryParse(parts[1], out var face) || face < 0 || face >= brep.Faces.Count) return null;
                component = new ComponentIndex(ComponentIndexType.BrepFace, face);
                geometry = brep.Faces[face];
            }
            if (!Accepts(geometry) || (custom != null && !custom(item, geometry, component))) return null;
            return new ObjRef(item, component);
        }

        private bool Accepts(GeometryBase geometry)
        {
            if (GeometryFilter == ObjectType.AnyObject) return true;
            if (geometry is Curve) return GeometryFilter.HasFlag(ObjectType.Curve);
            if (geometry is BrepFace) return GeometryFilter.HasFlag(ObjectType.Surface);
            if (geometry is Extrusion) return GeometryFilter.HasFlag(ObjectType.Extrusion) || GeometryFilter.HasFlag(ObjectType.Surface);
            if (geometry is Surface) return GeometryFilter.HasFlag(ObjectType.Surface);
            if (geometry is Brep brep) return GeometryFilter.HasFlag(ObjectType.Brep) || (GeometryFilter.HasFlag(ObjectType.Surface) && brep.Faces.Count == 1);
            return false;
        }
    }
}
