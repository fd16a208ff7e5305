/*
 * Stand-in for the Edge WebView2 control (package Microsoft.Web.WebView2), which has no runtime
 * off Windows. It holds only the members Panel uses and plays the page's side: after Navigate,
 * once NavigationStarting is not cancelled and the file that the virtual host maps exists, each
 * line read from standard input is raised as WebMessageReceived on the control's UI thread, and
 * PostWebMessageAsJson writes its JSON as one line to standard output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Does nothing in this stub; the real method sets the folder that WebView2Loader.dll is
        /// loaded from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        /// <summary>
        /// Content, status, reason and headers are ignored and an empty response comes back, unlike
        /// the real method, which builds the response from them.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse();
        }
    }

    public class CoreWebView2WebResourceResponse { }
    public class CoreWebView2WebResourceRequest { public string Uri { get; set; } }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control owner;
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal CoreWebView2(Control owner) { this.owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName] = folderPath;
        }
        /// <summary>
        /// Registers nothing, and this stub never raises WebResourceRequested, NewWindowRequested
        /// or PermissionRequested, which the real control raises.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            Uri u;
            string folder;
            if (starting.Cancel || !System.Uri.TryCreate(uri, UriKind.Absolute, out u) || !hosts.TryGetValue(u.Host, out folder)
                || !File.Exists(Path.Combine(folder, u.AbsolutePath.TrimStart('/')))) return;
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    var message = new CoreWebView2WebMessageReceivedEventArgs { Source = uri, WebMessageAsJson = line };
                    owner.BeginInvoke((Action)(() => WebMessageReceived?.Invoke(this, message)));
                }
            }) { IsBackground = true, Name = "page" }.Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        /// <summary>
        /// The environment argument is ignored here; the real method initializes the browser with
        /// it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
