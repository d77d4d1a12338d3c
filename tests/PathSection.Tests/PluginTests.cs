/*
 * Runs the plug-in's commands the way the host runs them. Covered here: the load message, the
 * floating toolbar, the sign-in gate in front of the LPSW modelling commands, KHK and QZFG option
 * handling, and the stored preferences. Windows Forms work runs through Harness.OnUiThread.
 * Interactive prompts are answered through a callback set with RhinoHost.Host.SetInput.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Syronix.Settings;
using Xunit;

namespace PathSection.Tests
{
    public class PluginTests
    {
        public PluginTests() => Harness.Open(null);

        [Fact]
        public void LoadPrintsTheLoadLineAndTheToolbarOpensOnceAtTheFirstIdleOutsideACommand()
        {
            Assert.Contains("犀牛助手 1.2.35 已加载。", Harness.LoadOutput);
            // The toolbar is a Windows Forms window, so this part runs on the harness UI thread.
            Harness.OnUiThread(() =>
            {
                Harness.Open(null);
                // Idle raised while KHK waits for its answer must not open the toolbar.
                var output = Harness.Capture(() =>
                {
                    // The input callback raises Idle while KHK waits for an answer, then answers
                    // with null.
                    RhinoHost.Host.SetInput(() => { RhinoHost.Host.RaiseIdle(); return null; });
                    RhinoApp.RunScript("KHK", false);
                });
                Assert.Contains("开缺口：设置参数", output);
                Assert.Empty(Toolbars());
                // After two idles outside any command, exactly one toolbar must be open.
                RhinoHost.Host.RaiseIdle();
                RhinoHost.Host.RaiseIdle();
                var toolbar = Assert.Single(Toolbars());
                // The buttons sit in the toolbar's first child control, in this order.
                Assert.Equal(new[] { "LPSW", "KHK", "QZFG", "JLSQ" }, toolbar.Controls[0].Controls.Cast<Control>().Select(c => c.Text));
                // Showing the toolbar again while it is open must not create a second window.
                Syronix.UI.ToolbarService.Show();
                Assert.Single(Toolbars());
                // A button runs its command as a typed macro.
                var clicked = Harness.Capture(() => ((Button)toolbar.Controls[0].Controls["QZFG"]).PerformClick());
                Assert.Contains("曲直分割：选择曲面或多重曲面", clicked);
                // Closed so the form does not stay open and turn up in another test's Toolbars().
                toolbar.Close();
            });
        }

        /// <summary>
        /// Toolbars are found by form name among all open forms.
        /// </summary>
        private static Form[] Toolbars() => Application.OpenForms.Cast<Form>().Where(f => f.Name == "RhinoAssistantToolbar").ToArray();

        [Theory]
        [InlineData("-JLSQ")]
        [InlineData("-LPSWAccount")]
        public void ScriptedAccountCommandsPrintTheStatus(string command)
        {
            // The dash forms print the account status. No account is signed in here.
            Assert.Contains("尚未登录账号", Harness.Run(command));
        }

        [Theory]
        [InlineData("-LPSW")]
        [InlineData("-LPSWVariable")]
        [InlineData("-LPSWTransition")]
        public void ModellingCommandsStopAtTheSignInCheck(string command)
        {
            // With no signed-in account, each modelling command reports the sign-in rule and ends
            // cancelled.
            var output = Harness.Run(command);
            Assert.Contains("请先使用 JLSQ 登录账号。", output);
            Assert.Contains("命令结束：Cancel", output);
        }

        [Fact]
        public void InteractiveModellingOpensTheAccountDialogFirst()
        {
            string output = null, dialog = null;
            Harness.OnUiThread(() =>
            {
                Harness.Open(null);
                // The account dialog is modal, so RunScript blocks until it closes. A 50 ms timer
                // on the same UI thread finds the dialog, records its type name and closes it.
                var timer = new Timer { Interval = 50 };
                timer.Tick += (sender, e) =>
                {
                    var open = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (open == null) return;
                    dialog = open.GetType().Name;
                    open.Close();
                };
                timer.Start();
                output = Harness.Capture(() => RhinoApp.RunScript("LPSW", false));
                timer.Stop();
            });
            Assert.Equal("MemberAccountForm", dialog);
            Assert.Contains("请先使用 JLSQ 登录账号。", output);
        }

        [Fact]
        public void KhkTakesItsOptionsKeepsThemAndRefusesNonPositiveSizes()
        {
            // LongCut=0 is rejected as out of range. The valid values given before it are kept.
            var output = Harness.Run("KHK LongCut=20 ShortCut=10 Original=Keep LongCut=0 _Cancel");
            Assert.Contains("数值超出范围：0", output);
            KhkPreferences.Load(out var longCut, out var shortCut, out var keep);
            Assert.Equal((20.0, 10.0, true), (longCut, shortCut, keep));
            // The next run shows the stored values in its option prompt.
            Assert.Contains("( LongCut=20 ShortCut=10 Original=Keep )", Harness.Run("KHK _Cancel"));
        }

        [Fact]
        public void QzfgEndsWithNothingWhenNoSurfaceIsPicked()
        {
            // Enter without a pick selects nothing, so the command ends with result Nothing.
            var output = Harness.Run("QZFG _Enter");
            Assert.Contains("曲直分割：选择曲面或多重曲面", output);
            Assert.Contains("命令结束：Nothing", output);
        }

        [Fact]
        public void PreferencesSurviveARestartAndFallBackWhenUnreadable()
        {
            // Fit deviations are stored per unit system. The later millimetre value 0.25 replaces
            // 0.5 and leaves the metre entry alone.
            QzfgPreferences.Save(UnitSystem.Millimeters, 0.5);
            QzfgPreferences.Save(UnitSystem.Meters, 0.002);
            QzfgPreferences.Save(UnitSystem.Millimeters, 0.25);
            Assert.Equal(0.25, QzfgPreferences.Load(UnitSystem.Millimeters));
            Assert.Equal(0.002, QzfgPreferences.Load(UnitSystem.Meters));
            // A unit system with nothing stored gives null.
            Assert.Null(QzfgPreferences.Load(UnitSystem.Inches));
            // Saving null clears that unit system's entry.
            QzfgPreferences.Save(UnitSystem.Meters, null);
            Assert.Null(QzfgPreferences.Load(UnitSystem.Meters));

            KhkPreferences.Save(7, 3, true);
            KhkPreferences.Load(out var longCut, out var shortCut, out var keep);
            Assert.Equal((7.0, 3.0, true), (longCut, shortCut, keep));
            // Truncated XML for KHK and non-XML for QZFG. Loading falls back instead of throwing:
            // positive sizes with Delete for KHK, and null for QZFG.
            File.WriteAllText(Path.Combine(Harness.SettingsDirectory, "khk.xml"), "<KhkPreferences><LongCut>-1</Long");
            File.WriteAllText(Path.Combine(Harness.SettingsDirectory, "qzfg.xml"), "not xml");
            KhkPreferences.Load(out longCut, out shortCut, out keep);
            Assert.True(longCut > 0 && shortCut > 0 && !keep);
            Assert.Null(QzfgPreferences.Load(UnitSystem.Millimeters));
        }
    }
}
