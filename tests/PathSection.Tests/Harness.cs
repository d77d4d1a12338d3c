using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PathSection.Tests
{
    /// <summary>
    /// Loads the plug-in once through the host stand-in, keeps settings and account files under a
    /// temporary folder, and runs typed command lines with their output captured.
    /// </summary>
    internal static class Harness
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "pathsection-tests-" + Guid.NewGuid().ToString("N"));
        internal static string LoadOutput { get; private set; }
        private static PlugIn plugIn;

        static Harness()
        {
            Environment.SetEnvironmentVariable("PATHSECTION_SETTINGS_DIRECTORY", Path.Combine(Root, "settings"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("PATHSECTION_MEMBER_ENDPOINT", "http://127.0.0.1:9/");
            LoadOutput = Capture(() =>
            {
                plugIn = RhinoHost.Host.Load(typeof(ModelingPlugin).Assembly, out var error);
                Assert.Null(error);
            });
        }

        internal static string SettingsDirectory => Path.Combine(Root, "settings");

        /// <summary>Opens the document (keeps the open one when null), runs the script and returns what it printed.</summary>
        internal static string Run(string script, string document = null)
        {
            if (document != null) Open(document);
            return Capture(() => RhinoApp.RunScript(script, true));
        }

        internal static RhinoDoc Open(string document) => RhinoHost.Host.Open(document ?? "[]");

        internal static string Capture(Action action)
        {
            var before = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            RhinoHost.Host.SetInput(() => null);
            try { action(); }
            finally { Console.SetOut(before); }
            return output.ToString();
        }

        private static readonly System.Collections.Concurrent.BlockingCollection<Action> uiWork = StartUiThread();

        /// <summary>
        /// One thread for every window of the test run, as a host has: WinForms here routes posted
        /// work to the first thread that used it.
        /// </summary>
        private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
        {
            var work = new System.Collections.Concurrent.BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Runs the action on the window thread and rethrows what it threw.</summary>
        internal static void OnUiThread(Action action)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                uiWork.Add(() =>
                {
                    try { action(); }
                    catch (Exception e) { failure = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        /// <summary>Pumps window messages until the condition holds, failing after the timeout.</summary>
        internal static void PumpUntil(Func<bool> condition, int milliseconds = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("条件未在时限内满足。");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
