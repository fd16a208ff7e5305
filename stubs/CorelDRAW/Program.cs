/*
 * Stand-in for CorelDRAW (CorelDRW.exe, file version 24.0.0), the host that loads the docker.
 * Run with the path of ElbeRaCDR.exe, it starts it as the docker's PanelHost does, with --parent
 * its own process id and --host its own path (no --dock: docking needs Win32), and stays up until
 * the panel exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CorelDRAW
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: CorelDRW.exe <path of ElbeRaCDR.exe>"); return 2; }
            string exe = Path.GetFullPath(args[0]);
            string self = Assembly.GetEntryAssembly().Location;
            using (var panel = Process.Start(new ProcessStartInfo(exe, "--parent " + Process.GetCurrentProcess().Id + " --host \"" + self + "\"")
                   { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) }))
            {
                panel.WaitForExit();
                return panel.ExitCode;
            }
        }
    }
}
