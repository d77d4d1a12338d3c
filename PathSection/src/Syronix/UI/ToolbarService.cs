using System.Drawing;
using System.Windows.Forms;
using Rhino;

namespace Syronix.UI
{
    /// <summary>
    /// The RhinoAssistantToolbar tool window named by the load line: one button per command, each
    /// running its command as a typed macro.
    /// </summary>
    internal static class ToolbarService
    {
        private static readonly string[] Commands = { "LPSW", "KHK", "QZFG", "JLSQ" };
        private static Form _toolbar;

        /// <summary>
        /// Opens the toolbar, or brings the open one forward so a second call never opens another.
        /// </summary>
        public static void Show()
        {
            if (_toolbar != null && !_toolbar.IsDisposed)
            {
                _toolbar.Activate();
                _toolbar.BringToFront();
                return;
            }
            var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4) };
            foreach (var command in Commands)
            {
                var button = new Button { Name = command, Text = command, AutoSize = true, MinimumSize = new Size(64, 30) };
                button.Click += (sender, e) => RhinoApp.RunScript("_" + command, false);
                panel.Controls.Add(button);
            }
            _toolbar = new Form
            {
                Name = "RhinoAssistantToolbar",
                Text = "RhinoAssistantToolbar",
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                ShowInTaskbar = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(40, 40)
            };
            _toolbar.Controls.Add(panel);
            _toolbar.Show();
        }
    }
}
