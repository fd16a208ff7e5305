/*
 * Stand-in for the panel's installer, as the server stand-in serves it. Started with --parent N,
 * it waits for process N (CorelDRAW) to end, then writes one line with its version into
 * installed.txt beside itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Installer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int parent;
            if (args.Length != 2 || args[0] != "--parent" || !int.TryParse(args[1], out parent)) return 2;
            // Polled: Mono's WaitForExit does not wait for a process it did not start.
            try { using (var p = Process.GetProcessById(parent)) while (!p.HasExited) System.Threading.Thread.Sleep(200); }
            catch (ArgumentException) { }
            var self = Assembly.GetEntryAssembly();
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self.Location), "installed.txt"),
                FileVersionInfo.GetVersionInfo(self.Location).FileVersion + Environment.NewLine);
            return 0;
        }
    }
}
