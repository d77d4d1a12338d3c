// Stand-in for the Rhino application (a CAD system, not rebuilt here): only the host's part in
// running a plug-in. It loads the plug-in assembly, creates its PlugIn and calls OnLoad, registers
// its Command classes by EnglishName, loads a document, raises Idle when no command runs, runs the
// typed command lines that arrive on standard input on a thread with a WinForms message loop, and
// when input ends calls OnShutdown and prints every object of the document as its id and JSON.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace RhinoHost
{
    public static class Host
    {
        /// <summary>
        /// Creates the assembly's plug-in and calls OnLoad; on success registers every command
        /// class. Null, with the plug-in's message, when it refuses to load.
        /// </summary>
        public static PlugIn Load(Assembly assembly, out string error)
        {
            error = null;
            var type = assembly.GetTypes().Single(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            string message = string.Empty;
            if (plugIn.Load(ref message) != LoadReturnCode.Success)
            {
                error = message;
                return null;
            }
            foreach (var command in assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
                Command.Register((Command)Activator.CreateInstance(command));
            return plugIn;
        }

        public static void Shutdown(PlugIn plugIn) => plugIn.Shutdown();

        /// <summary>
        /// A document from JSON: an array with one entry per object, {"id": "...", "geometry": {...}},
        /// the geometry in the stand-in's ToJSON form. It becomes the active document.
        /// </summary>
        public static RhinoDoc Open(string json)
        {
            var doc = new RhinoDoc();
            foreach (JObject entry in JArray.Parse(json))
            {
                var geometry = CommonObject.FromJSON(entry["geometry"].ToString()) as GeometryBase;
                if (geometry == null || !geometry.IsValid) throw new InvalidDataException("文档中的几何无效：" + entry["id"]);
                doc.Objects.Add(geometry, new ObjectAttributes { ObjectId = Guid.Parse((string)entry["id"]) });
            }
            RhinoDoc.ActiveDoc = doc;
            return doc;
        }

        /// <summary>Every object of the document, one line each: its id and its JSON.</summary>
        public static string Write(RhinoDoc doc)
        {
            var text = new StringBuilder();
            foreach (var item in doc.Objects)
                text.Append(item.Id).Append(' ').AppendLine(item.Geometry.ToJSON(new Rhino.FileIO.SerializationOptions()));
            return text.ToString();
        }

        public static void RaiseIdle() => RhinoApp.RaiseIdle();

        /// <summary>Feeds the next typed lines to the getters; null ends the input, as Esc does.</summary>
        public static void SetInput(Func<string> lines) => RhinoApp.LineSource = lines;

        [STAThread]
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: RhinoHost <plug-in assembly> [document.json]");
                return 2;
            }
            var doc = args.Length > 1 ? Open(File.ReadAllText(args[1])) : (RhinoDoc.ActiveDoc = new RhinoDoc());
            var plugIn = Load(Assembly.LoadFrom(Path.GetFullPath(args[0])), out var error);
            if (plugIn == null)
            {
                Console.WriteLine(error);
                return 1;
            }

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                string line;
                while ((line = input.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            string pending = null;
            // While a command waits for an answer, window messages keep flowing.
            SetInput(() =>
            {
                while (true)
                {
                    if (pending != null) { var line = pending; pending = null; return line; }
                    if (lines.TryTake(out var next, 20)) return next;
                    if (lines.IsCompleted) return null;
                    Application.DoEvents();
                }
            });

            // A modal dialog takes no typed answers: _Cancel or the end of input is Esc. Its own timer
            // keeps watching while the other one is busy running the command that opened it.
            var watch = new System.Windows.Forms.Timer { Interval = 20 };
            watch.Tick += (sender, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null) return;
                if (pending == null && lines.TryTake(out var line)) pending = line;
                if (pending == "_Cancel" || (pending == null && lines.IsCompleted))
                {
                    pending = null;
                    dialog.Close();
                }
            };
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                if (Command.InCommand()) return;
                RhinoApp.RaiseIdle();
                if (pending == null && !lines.TryTake(out pending))
                {
                    if (!lines.IsCompleted) return;
                    timer.Stop();
                    watch.Stop();
                    Application.ExitThread();
                    return;
                }
                var script = pending;
                pending = null;
                RhinoApp.RunScript(script, true);
            };
            watch.Start();
            timer.Start();
            Application.Run();
            Shutdown(plugIn);
            Console.Write(Write(doc));
            return 0;
        }
    }
}
