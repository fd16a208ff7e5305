/*
 * Embeds a native static child window in WPF and starts ElbeRaCDR.exe from this assembly's
 * folder. The companion is given the host process id, the host executable path and the child
 * window handle. WPF calls BuildWindowCore to create the window and DestroyWindowCore to destroy
 * it. Launch failures only show a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ElbeRa.Cdr {
    sealed class PanelHost : HwndHost {
        [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern IntPtr CreateWindowExW(int ex, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll")]
        static extern bool DestroyWindow(IntPtr window);
        const int WS_CHILD=0x40000000, WS_VISIBLE=0x10000000, WS_CLIPCHILDREN=0x02000000, WS_CLIPSIBLINGS=0x04000000;
        protected override HandleRef BuildWindowCore(HandleRef parent) {
            // Starts at 360 by 600 pixels; HwndHost layout repositions and resizes the child
            // afterwards.
            IntPtr panel = CreateWindowExW(0,"static","",WS_CHILD|WS_VISIBLE|WS_CLIPCHILDREN|WS_CLIPSIBLINGS,0,0,360,600,parent.Handle,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero);
            try {
                Process host=Process.GetCurrentProcess();
                string root=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string exe=Path.Combine(root,"ElbeRaCDR.exe");
                // The handle goes as a decimal number, for example --dock 132456, and quoting
                // keeps spaces in the host path intact.
                if(File.Exists(exe)) Process.Start(new ProcessStartInfo(exe,"--parent "+host.Id+" --host \""+host.MainModule.FileName+"\" --dock "+panel.ToInt64()){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(exe)});
                else System.Windows.MessageBox.Show("图醒安装不完整：找不到 ElbeRaCDR.exe。请重新安装。","图醒");
            } catch(Exception ex){ System.Windows.MessageBox.Show("图醒面板无法启动："+ex.Message,"图醒"); }
            // Returned even when the launch fails, so the docker shows an empty panel instead of
            // throwing.
            return new HandleRef(this,panel);
        }
        protected override void DestroyWindowCore(HandleRef window){ DestroyWindow(window.Handle); }
    }
}
