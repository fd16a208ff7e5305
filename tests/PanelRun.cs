// Runs the real ElbeRaCDR.exe under Mono, as the CorelDRAW stand-in starts it, with its own data
// folder, and talks to it as the page does: one JSON message a line on standard input, replies on
// standard output.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElbeRa.Tests
{
    sealed class PanelRun : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        public readonly string Data = Path.Combine(Path.GetTempPath(), "elbera-" + Guid.NewGuid().ToString("N"));
        public readonly Process Process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly System.Threading.ManualResetEvent closed = new System.Threading.ManualResetEvent(false);
        int seq;

        public string Home { get { return Path.Combine(Data, "ElbeRa"); } }
        public string LogText { get { var f = Path.Combine(Home, "ElbeRa.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

        // With no arguments, the CorelDRAW stand-in starts the panel; otherwise the panel itself.
        public PanelRun(string panelArgs = null, Action<ProcessStartInfo> setup = null)
        {
            Directory.CreateDirectory(Data);
            var start = new ProcessStartInfo("mono", panelArgs == null
                ? "\"" + Path.Combine(Dir, "CorelDRW.exe") + "\" \"" + Path.Combine(Dir, "ElbeRaCDR.exe") + "\""
                : "\"" + Path.Combine(Dir, "ElbeRaCDR.exe") + "\" " + panelArgs)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Dir };
            start.EnvironmentVariables["XDG_DATA_HOME"] = Data;
            // Mono keeps its file dialog's last folder in HOME/.mono; a folder gone since then stalls the dialog.
            start.EnvironmentVariables["HOME"] = Data;
            if (setup != null) setup(start);
            Process = Process.Start(start);
            Process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); else closed.Set(); };
            Process.BeginOutputReadLine();
        }

        public Dictionary<string, object> Call(string method, object payload = null)
        {
            return Reply(Send(method, payload));
        }

        public string Send(string method, object payload = null)
        {
            var id = (++seq).ToString();
            Process.StandardInput.WriteLine(Serializer.Serialize(new Dictionary<string, object> { { "native", id }, { "method", method }, { "payload", payload } }));
            Process.StandardInput.Flush();
            return id;
        }

        public Dictionary<string, object> Reply(string id, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            string line;
            while (lines.TryTake(out line, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
            {
                var reply = Serializer.Deserialize<Dictionary<string, object>>(line);
                if ((string)reply["native"] == id) return reply;
            }
            throw new TimeoutException("no reply to " + id);
        }

        // Answers a dialog of the panel as a user would, with xdotool: arguments as xdotool takes them.
        public static void Xdotool(string args)
        {
            using (var p = System.Diagnostics.Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
                p.WaitForExit(20000);
        }

        public static object Ok(Dictionary<string, object> reply)
        {
            Assert.True((bool)reply["ok"], reply.ContainsKey("error") ? (string)reply["error"] : "");
            return reply["data"];
        }

        // The server stand-in, at the address that the panel's web/config.json names.
        public static Process Server(string latest)
        {
            var server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Server.exe") + "\" \"" + Path.Combine(Dir, "web", "config.json") + "\" " + latest)
            { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();   // listening on ...
            return server;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; System.Threading.Thread.Sleep(200))
                if (condition()) return true;
            return condition();
        }

        public void Dispose()
        {
            try { if (!Process.HasExited) Process.Kill(); } catch (Exception) { }
            // The panel quits by itself once its parent is gone, closing its end of the output.
            closed.WaitOne(15000);
            try { Directory.Delete(Data, true); } catch (Exception) { }
        }
    }
}
