// Stand-in for Rhino's RhinoCommon.dll (Rhino, a CAD system, cannot be had here): the application,
// document, command and plug-in members that the plug-in calls. Output goes to standard output;
// commands read their answers from typed command lines (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

[assembly: InternalsVisibleTo("RhinoHost")]

namespace Rhino
{
    /// <summary>
    /// Numbering follows declaration order here, so Inches is 6 and Feet 7, while RhinoCommon
    /// numbers them 8 and 9 and has more members; only the names match, not the numeric values.
    /// </summary>
    public enum UnitSystem { None, Microns, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

    public static class RhinoApp
    {
        private static readonly Queue<string> words = new Queue<string>();
        private static readonly object output = new object();

        /// <summary>Supplies the next typed line when the queued words run out; null is the end of input.</summary>
        internal static Func<string> LineSource { get; set; }

        public static event EventHandler EscapeKeyPressed;
        public static event EventHandler Idle;

        public static void WriteLine(string message) { lock (output) Console.WriteLine(message); }
        public static void WriteLine(string format, object arg0) => WriteLine(string.Format(format, arg0));
        public static void WriteLine(string format, object arg0, object arg1) => WriteLine(string.Format(format, arg0, arg1));
        public static void WriteLine(string format, object arg0, object arg1, object arg2) => WriteLine(string.Format(format, arg0, arg1, arg2));
        /// <summary>
        /// Always zero here, where RhinoCommon returns the handle of Rhino's main window.
        /// </summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;

        /// <summary>Pumps pending window messages.</summary>
        public static void Wait() => System.Windows.Forms.Application.DoEvents();

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void RaiseEscape() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);

        /// <summary>
        /// Runs typed command lines: a word naming a command starts it, later words answer its
        /// prompts. Refused while a command runs.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (Command.InCommand()) return false;
            foreach (var word in Split(script)) words.Enqueue(word);
            bool ran = true;
            while (words.Count > 0)
            {
                var word = words.Dequeue();
                if (word == "_Enter" || word == "_Cancel") continue;
                var command = Command.Find(word.TrimStart('-', '_'));
                if (command == null)
                {
                    WriteLine("未知命令：" + word);
                    ran = false;
                    continue;
                }
                if (echo) WriteLine("命令: " + word);
                command.Execute(RhinoDoc.ActiveDoc, word.StartsWith("-") ? RunMode.Scripted : RunMode.Interactive);
            }
            return ran;
        }

        /// <summary>The next answer: "_Enter" for Enter, null for Esc or the end of input.</summary>
        internal static string NextWord()
        {
            while (words.Count == 0)
            {
                var line = LineSource?.Invoke();
                if (line == null) return null;
                var split = Split(line);
                if (split.Length == 0) return "_Enter";
                foreach (var word in split) words.Enqueue(word);
            }
            var next = words.Dequeue();
            return next == "_Cancel" ? null : next;
        }

        private static string[] Split(string line) =>
            (line ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public sealed class RhinoDoc
    {
        private static uint serials;

        internal RhinoDoc() { RuntimeSerialNumber = ++serials; Objects = new ObjectTable(this); }

        public static RhinoDoc ActiveDoc { get; internal set; }
        public uint RuntimeSerialNumber { get; }
        public double ModelAbsoluteTolerance { get; internal set; } = 0.001;
        public double ModelAngleToleranceRadians { get; internal set; } = Math.PI / 180;
        public UnitSystem ModelUnitSystem { get; internal set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; }
        public ViewTable Views { get; } = new ViewTable();

        internal static uint NextSerial() => ++serials;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure, UnknownCommand, CancelModelessDialog, ExitRhino }
    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        private static readonly List<Command> registered = new List<Command>();
        private static int running;

        protected Command() { }

        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static bool InCommand() => running > 0;

        internal static void Register(Command command)
        {
            registered.RemoveAll(c => string.Equals(c.EnglishName, command.EnglishName, StringComparison.OrdinalIgnoreCase));
            registered.Add(command);
        }

        internal static Command Find(string name) =>
            registered.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));

        internal Result Execute(RhinoDoc doc, RunMode mode)
        {
            running++;
            try
            {
                var result = RunCommand(doc, mode);
                if (result != Result.Success) RhinoApp.WriteLine("命令结束：" + result);
                return result;
            }
            finally
            {
                running--;
            }
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        protected PlugIn() { }
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.FileIO
{
    public class SerializationOptions
    {
        public SerializationOptions() { }
    }
}

namespace Rhino.UI
{
    public sealed class LocalizeStringPair
    {
        public LocalizeStringPair(string english, string local) { English = english; Local = local; }
        /// <summary>
        /// English and Local can be read only inside the assembly here, while RhinoCommon makes
        /// them public.
        /// </summary>
        internal string English { get; }
        internal string Local { get; }
    }

    public static class Localization
    {
        /// <summary>
        /// capitalize and singular are ignored here, and each unit gets one fixed name; RhinoCommon
        /// uses both arguments to vary the name it returns.
        /// </summary>
        public static string UnitSystemName(UnitSystem units, bool capitalize, bool singular, bool abbreviate)
        {
            switch (units)
            {
                case UnitSystem.Microns: return abbreviate ? "um" : "微米";
                case UnitSystem.Millimeters: return abbreviate ? "mm" : "毫米";
                case UnitSystem.Centimeters: return abbreviate ? "cm" : "厘米";
                case UnitSystem.Meters: return abbreviate ? "m" : "米";
                case UnitSystem.Kilometers: return abbreviate ? "km" : "千米";
                case UnitSystem.Inches: return abbreviate ? "in" : "英寸";
                case UnitSystem.Feet: return abbreviate ? "ft" : "英尺";
                default: return abbreviate ? "" : "无单位";
            }
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, Extrusion = 1073741824, AnyObject = uint.MaxValue }

    public class ObjectAttributes : Runtime.CommonObject
    {
        public ObjectAttributes() { }
        /// <summary>
        /// Name can be read and ObjectColor set only inside the assembly here; RhinoCommon allows
        /// both publicly.
        /// </summary>
        public string Name { internal get; set; }
        public Guid ObjectId { get; set; }
        public Color ObjectColor { get; internal set; } = Color.Black;
        /// <summary>
        /// Always the object's own color here; RhinoCommon resolves the color from the attributes'
        /// color source, such as the layer.
        /// </summary>
        public Color DrawColor(RhinoDoc document) => ObjectColor;
        public ObjectAttributes Duplicate() => new ObjectAttributes { Name = Name, ObjectId = ObjectId, ObjectColor = ObjectColor };
    }

    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = id;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
            Attributes.ObjectId = id;
            RuntimeSerialNumber = RhinoDoc.NextSerial();
        }

        internal static RhinoObject Create(Guid id, GeometryBase geometry, ObjectAttributes attributes) =>
            geometry is Curve ? new CurveObject(id, geometry, attributes) : new RhinoObject(id, geometry, attributes);

        public Guid Id { get; }
        public uint RuntimeSerialNumber { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public bool IsLocked { get; internal set; }
        public bool IsReference { get; internal set; }
        internal bool IsSelected { get; set; }
        /// <summary>
        /// The grips, layer-locking and layer-visibility arguments are ignored here, while
        /// RhinoCommon takes them into account.
        /// </summary>
        public bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility) =>
            (ignoreSelectionState || !IsSelected) && !IsLocked;
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(Guid id, GeometryBase geometry, ObjectAttributes attributes) : base(id, geometry, attributes) { }
        public Curve CurveGeometry => (Curve)Geometry;
    }

    public class ObjRef : IDisposable
    {
        private readonly RhinoObject item;

        public ObjRef(RhinoObject rhinoObject) : this(rhinoObject, ComponentIndex.Unset) { }

        internal ObjRef(RhinoObject rhinoObject, ComponentIndex component)
        {
            item = rhinoObject;
            GeometryComponentIndex = component;
        }

        public Guid ObjectId => item?.Id ?? Guid.Empty;
        public ComponentIndex GeometryComponentIndex { get; }
        public RhinoObject Object() => item;
        public Curve Curve() => item?.Geometry as Curve;

        public BrepFace Face()
        {
            var brep = item?.Geometry as Brep ?? (item?.Geometry as Surface)?.ToBrep();
            if (brep == null) return null;
            if (GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepFace)
                return GeometryComponentIndex.Index >= 0 && GeometryComponentIndex.Index < brep.Faces.Count ? brep.Faces[GeometryComponentIndex.Index] : null;
            return brep.Faces.Count == 1 ? brep.Faces[0] : null;
        }

        /// <summary>
        /// Always unset here; RhinoCommon gives the point used to pick the object when the
        /// reference came from picking.
        /// </summary>
        public Point3d SelectionPoint() => Point3d.Unset;
        public void Dispose() { }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> items = new List<RhinoObject>();
        private readonly RhinoDoc document;

        internal ObjectTable(RhinoDoc document) { this.document = document; }

        public RhinoObject FindId(Guid id) => items.FirstOrDefault(o => o.Id == id);

        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var id = attributes != null && attributes.ObjectId != Guid.Empty && FindId(attributes.ObjectId) == null ? attributes.ObjectId : Guid.NewGuid();
            items.Add(RhinoObject.Create(id, geometry.Duplicate(), attributes?.Duplicate()));
            return id;
        }

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);

        public bool Delete(Guid objectId, bool quiet) => items.RemoveAll(o => o.Id == objectId) > 0;

        public bool Replace(Guid objectId, Brep brep) => Replace(objectId, brep, false);

        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            int index = items.FindIndex(o => o.Id == objectId);
            if (index < 0 || geometry == null || !geometry.IsValid) return false;
            var old = items[index];
            if (!ignoreModes && (old.IsLocked || old.IsReference)) return false;
            items[index] = RhinoObject.Create(objectId, geometry.Duplicate(), old.Attributes.Duplicate());
            return true;
        }

        public bool Select(Guid objectId)
        {
            var item = FindId(objectId);
            if (item == null) return false;
            item.IsSelected = true;
            return true;
        }

        public int UnselectAll()
        {
            int count = items.Count(o => o.IsSelected);
            foreach (var item in items) item.IsSelected = false;
            return count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ViewTable
    {
        internal ViewTable() { }
        /// <summary>
        /// Does nothing here; RhinoCommon redraws the views.
        /// </summary>
        public void Redraw() { }
    }
}

namespace Rhino.Display
{
    /// <summary>Nothing is drawn here: a conduit only keeps its Enabled flag.</summary>
    public class DisplayConduit
    {
        protected DisplayConduit() { }
        public bool Enabled { internal get; set; }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs() { }
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs() { }
        public void IncludeBoundingBox(BoundingBox box) { }
    }

    public sealed class DisplayPipeline
    {
        internal DisplayPipeline() { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified, int height) { }
    }

    public class DisplayMaterial : IDisposable
    {
        /// <summary>
        /// The diffuse color is ignored here, and Transparency cannot be read from outside the
        /// assembly, unlike RhinoCommon's material.
        /// </summary>
        public DisplayMaterial(Color diffuse) { }
        public double Transparency { internal get; set; }
        public void Dispose() { }
    }

    public enum PointStyle { None, ControlPoint, RoundSimple }
}
