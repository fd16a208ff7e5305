/*
 * Starts the panel in different ways and checks what it reports, refuses or logs: its own and the
 * host's version, a host that is too old, the end of its parent process, and an unknown method.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ElbeRa.Tests
{
    public class StartTests
    {
        [Fact]
        public void PanelStartedByTheHostAnswersInfo()
        {
            using (var panel = new PanelRun())
            {
                var info = (Dictionary<string, object>)PanelRun.Ok(panel.Call("info"));
                Assert.Equal("0.2.4", info["version"]);
                // The panel reports the host version it got at start: 24.0.0 when started through
                // CorelDRW.exe.
                Assert.Equal("24.0.0", info["host"]);
            }
        }

        [Fact]
        public void HostOlderThanVersion20IsRefused()
        {
            // ElbeRaCDR.exe itself, version 0.2.4, stands as the too old host.
            using (var panel = new PanelRun("--parent " + Process.GetCurrentProcess().Id + " --host \"" + Path.Combine(PanelRun.Dir, "ElbeRaCDR.exe") + "\""))
                Assert.True(PanelRun.WaitFor(() => panel.LogText.Contains("start-failed privevan CorelDRAW 版支持 CorelDRAW 2018（20）及以上版本。")), panel.LogText);
        }

        [Fact]
        public void PanelQuitsWhenItsParentEnds()
        {
            // A sleep process serves as the parent, so the test can end it whenever it chooses.
            using (var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (var panel = new PanelRun("--parent " + parent.Id + " --host \"" + Path.Combine(PanelRun.Dir, "CorelDRW.exe") + "\""))
            {
                // This first shows the panel is running before its parent is killed.
                PanelRun.Ok(panel.Call("info"));
                parent.Kill();
                Assert.True(panel.Process.WaitForExit(15000));
                Assert.Contains("coreldraw-exited", panel.LogText);
            }
        }

        [Fact]
        public void UnknownMethodIsRefused()
        {
            using (var panel = new PanelRun())
            {
                var reply = panel.Call("format.disk");
                Assert.False((bool)reply["ok"]);
                // The error names the method that was asked for.
                Assert.Equal("不支持的操作：format.disk", reply["error"]);
            }
        }
    }
}
