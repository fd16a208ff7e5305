using System;
using System.IO;
using System.Windows.Forms;

namespace ElbeRa
{
    /// <summary>
    /// Starts the panel with the arguments PanelHost passes, and keeps the user's data folder and
    /// the log.
    /// </summary>
    internal static class Program
    {
        public static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeRa");
        private static readonly object LogGate = new object();

        public static void Log(string line)
        {
            try { lock (LogGate) File.AppendAllText(Path.Combine(Home, "ElbeRa.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine); }
            catch (Exception) { }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            Directory.CreateDirectory(Home);
            int parent = 0;
            long dock = 0;
            string host = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--parent") int.TryParse(args[++i], out parent);
                else if (args[i] == "--host") host = args[++i];
                else if (args[i] == "--dock") long.TryParse(args[++i], out dock);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Panel panel;
            try { panel = new Panel(AppDomain.CurrentDomain.BaseDirectory, host, parent, new IntPtr(dock)); }
            catch (Exception ex)
            {
                Log("start-failed " + ex.Message);
                MessageBox.Show(ex.Message, "图醒");
                return;
            }
            // Docked, the panel ends the message loop itself with ExitThread.
            if (panel.Docked) { panel.Show(); Application.Run(); }
            else Application.Run(panel);
        }
    }
}
