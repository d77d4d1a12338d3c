/*
 * Loads the plug-in only when ReleaseArtifactIntegrity.RequireValidArtifact does not throw;
 * otherwise Rhino shows the exception's message in a dialog. After loading it prints the command
 * list and waits for an idle moment outside any command to open the toolbar once.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace PathSection
{
    public sealed class ModelingPlugin : PlugIn
    {
        public ModelingPlugin() => Instance = this;

        internal static ModelingPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                ReleaseArtifactIntegrity.RequireValidArtifact();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return LoadReturnCode.ErrorShowDialog;
            }
            Rhino.RhinoApp.Idle += OpenToolbarOnce;
            RhinoApp.WriteLine("犀牛助手 1.2.35 已加载。路剖三维：LPSW（含变量面、渐变板）；曲面工具：KHK、QZFG；账号：JLSQ；工具列：RhinoAssistantToolbar。");
            return LoadReturnCode.Success;
        }

        private void OpenToolbarOnce(object sender, EventArgs e)
        {
            // Idle keeps firing. While a command runs, the handler stays subscribed and tries
            // again at the next idle.
            if (Command.InCommand()) return;
            Rhino.RhinoApp.Idle -= OpenToolbarOnce;
            Syronix.UI.ToolbarService.Show();
        }

        protected override void OnShutdown()
        {
            Rhino.RhinoApp.Idle -= OpenToolbarOnce;
            base.OnShutdown();
        }

    }
}
