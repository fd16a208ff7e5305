/*
 * Hosts a local web page in WebView2, either as a standalone window or as a borderless child
 * docked inside a window handle passed in by the host, and bridges the page's JSON messages to
 * native operations. Messages arrive through WebMessageReceived, are decoded by Receive,
 * dispatched by HandleNative, and answered through Reply on the UI thread, tagged with the
 * request's "native" id. Navigation is restricted to the elbera.local virtual host, and resource
 * requests to that host plus data: and blob: URLs from it. HTTP calls may only target the
 * configured server, and user-picked paths reach the page only as tokens. Two timers watch the
 * parent process and the dock window, so the panel closes when either one goes away.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ElbeRa
{
    /// <summary>
    /// 图醒内嵌面板，使用 WebView2（微软官方，内置 Edge 引擎）。
    /// </summary>
    internal sealed class Panel : Form
    {
        /// <summary>
        /// Root folder holding the web assets, config.json and the WebView2 loader DLL.
        /// </summary>
        private readonly string resources;
        /// <summary>
        /// Host process id, used by the lifetime check, the fallback profile name, dialog ownership
        /// and update requests.
        /// </summary>
        private readonly int parent;
        /// <summary>
        /// Receives every "doc" request through Execute; its work folder is web/__work under the
        /// resources folder.
        /// </summary>
        private readonly CdrDoc doc;
        /// <summary>
        /// Set in FormClosed so that Reply callbacks still queued by BeginInvoke skip posting to
        /// the disposed WebView.
        /// </summary>
        private bool closing;

        public Panel(string resources, string hostPath, int parentPid, IntPtr dockWindow)
        {
            this.resources = resources;
            parent = parentPid;
            // A zero handle, or one that is no longer a window, falls back to standalone mode;
            // every docked-only branch below tests this field.
            dock = dockWindow != IntPtr.Zero && IsWindow(dockWindow) ? dockWindow : IntPtr.Zero;
            doc = new CdrDoc(hostPath, parent, Path.Combine(resources, "web", "__work"));
            try
            {
                // A missing or bad config is only logged; server then stays null, and HttpCall
                // rejects every request.
                var config = Json.Object(File.ReadAllText(Path.Combine(resources, "web", "config.json")));
                // The trailing slash is trimmed so HttpCall can require the prefix server + "/";
                // for example, a configured "X/" becomes "X", and only URLs starting with "X/"
                // pass.
                server = (Json.String(config, "server") ?? "").TrimEnd('/');
            }
            catch (Exception ex) { Program.Log("config " + ex.Message); }
            Text = "图醒 · CorelDRAW 版";
            ClientSize = new Size(380, 760);
            MinimumSize = new Size(320, 480);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(50, 50, 50);
            Controls.Add(web);
            // Standalone mode initializes once the form is shown; docked mode returns here and
            // starts from OnHandleCreated instead. A failure shows install help and closes the
            // window.
            Shown += async (_, __) =>
            {
                if (dock != IntPtr.Zero) return;
                try { await Initialize(); }
                catch (Exception ex)
                {
                    Program.Log("webview-error " + ex);
                    MessageBox.Show(WebViewHelp(ex), "图醒");
                    Close();
                }
            };
            // Polls every 1500 ms; GetProcessById throws ArgumentException when no process with
            // that id is running, which counts as exited.
            lifetime.Tick += (_, __) =>
            {
                // CorelDRAW 以进程方式崩溃或被强杀时不会触发 OnExit，面板必须自己退出。
                bool exited;
                try { using (var p = Process.GetProcessById(parent)) exited = p.HasExited; }
                catch (ArgumentException) { exited = true; }
                if (exited) { Program.Log("coreldraw-exited"); Quit(); }
            };
            lifetime.Start();
            // Docked mode: the form becomes a borderless child at the container's origin, with no
            // minimum size, so Follow can shrink it to any container size. The follow timer is
            // wired up here but only started in OnHandleCreated.
            if (dock != IntPtr.Zero)
            {
                TopLevel = false;
                FormBorderStyle = FormBorderStyle.None;
                MinimumSize = Size.Empty;
                Location = Point.Empty;
                follow.Tick += (_, __) => Follow();
            }
            // The closing flag is set first so any pending Reply callbacks become no-ops; in
            // docked mode the thread's message loop is ended as well.
            FormClosed += (_, __) =>
            {
                closing = true;
                lifetime.Stop();
                follow.Stop();
                try { web.Dispose(); } catch (Exception) { }
                if (dock != IntPtr.Zero) Application.ExitThread();
            };
        }

        /// <summary>
        /// Shown for any initialization failure: the exception message followed by instructions to
        /// install the WebView2 runtime.
        /// </summary>
        private static string WebViewHelp(Exception ex)
        {
            return "图醒面板无法启动：" + ex.Message
                + "\n\n请安装 Microsoft Edge WebView2 运行时（常青版），然后重新打开 CorelDRAW：\nhttps://developer.microsoft.com/zh-cn/microsoft-edge/webview2/";
        }

        private readonly WebView2 web = new WebView2();
        private readonly Timer lifetime = new Timer { Interval = 1500 };
        /// <summary>
        /// One client shared by all panels; its 120-second timeout surfaces as
        /// TaskCanceledException, which HttpCall maps to a timeout message.
        /// </summary>
        private static readonly HttpClient Http;
        /// <summary>
        /// Token-to-path map filled by Grant and read by Granted; nothing in this class removes
        /// entries, so a token stays valid while the panel lives.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> granted = new System.Collections.Generic.Dictionary<string, string>();
        private string server;
        private IntPtr dock;                 // 嵌入目标窗口（0 = 独立窗口）
        /// <summary>
        /// Keeps the docked panel sized to its container every 250 ms.
        /// </summary>
        private readonly Timer follow = new Timer { Interval = 250 };
        /// <summary>
        /// Win32 window style bits combined in CreateParams when docked.
        /// </summary>
        private const long WS_CHILD = 0x40000000L;
        private const long WS_POPUP = unchecked((long)0x80000000);
        private const long WS_CLIPCHILDREN = 0x02000000L;
        private const long WS_CLIPSIBLINGS = 0x04000000L;
        private const long WS_CAPTION = 0xC00000L;
        private const long WS_THICKFRAME = 0x40000L;
        /// <summary>
        /// Ensures the docked startup in OnHandleCreated runs once, even if the handle is created
        /// again.
        /// </summary>
        private bool started;
        /// <summary>
        /// Last logged container size, so the log gets a line only when the size changes.
        /// </summary>
        private string lastSize;

        static Panel()
        {
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // Adds TLS 1.2 to the process-wide protocol set without removing the protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public bool Docked { get { return dock != IntPtr.Zero; } }

        /// <summary>
        /// Any exception from Close is logged; in docked mode ExitThread is called here as well, so
        /// the message loop ends even when Close threw.
        /// </summary>
        private void Quit()
        {
            try { Close(); } catch (Exception ex) { Program.Log("quit " + ex.GetType().Name); }
            if (dock != IntPtr.Zero) Application.ExitThread();
        }

        /// <summary>
        /// When docked, the native window is created as a child of the dock handle: the child and
        /// clip styles are added, and the popup, caption and resizable-frame bits are cleared, so
        /// it draws as an embedded, borderless region.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                if (dock != IntPtr.Zero)
                {
                    p.Parent = dock;
                    p.Style = (int)((p.Style | WS_CHILD | WS_CLIPCHILDREN | WS_CLIPSIBLINGS) & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME));
                    p.ExStyle &= ~0x00040080; // 去掉 WS_EX_APPWINDOW | TOOLWINDOW
                }
                return p;
            }
        }

        /// <summary>
        /// Docked startup: sizes to the container, starts the follow timer, and queues Initialize
        /// with BeginInvoke so it runs after handle creation completes. Unlike standalone mode, a
        /// failure shows the help box but leaves the panel open.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (dock == IntPtr.Zero || started) return;
            started = true;
            Follow();
            follow.Start();
            BeginInvoke((Action)(async () =>
            {
                try { await Initialize(); Program.Log("webview-ready"); }
                catch (Exception ex)
                {
                    Program.Log("webview-error " + ex);
                    MessageBox.Show(WebViewHelp(ex), "图醒");
                }
            }));
        }

        /// <summary>
        /// Quits when the container window is gone. Otherwise it reads the container's client
        /// rectangle; for a 300x700 container it logs "container 300x700" once, and calls
        /// MoveWindow only when position or size differ. A zero-width or zero-height container is
        /// never applied.
        /// </summary>
        private void Follow()
        {
            if (dock == IntPtr.Zero) return;
            if (!IsWindow(dock)) { Program.Log("container-gone"); Quit(); return; }
            RECT rect;
            if (!GetClientRect(dock, out rect)) return;
            int w = rect.Right - rect.Left, h = rect.Bottom - rect.Top;
            var size = w + "x" + h;
            if (size != lastSize) { lastSize = size; Program.Log("container " + size); }
            if (w > 0 && h > 0 && (Left != 0 || Top != 0 || Width != w || Height != h))
                MoveWindow(Handle, 0, 0, w, h, true);
            if (!Visible) Visible = true;
        }

        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out RECT rect);
        [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);
        /// <summary>
        /// Field order matches the Win32 RECT layout that GetClientRect fills.
        /// </summary>
        private struct RECT { public int Left, Top, Right, Bottom; }

        // WebView2 的同一 UserDataFolder 只能有一个浏览器进程使用，
        // 回退时以 CorelDRAW PID 作为 profile 目录名。
        // 只清理已退出进程留下的 profile，绝不能碰仍在运行的 CorelDRAW。
        private static void CleanOldProfiles(string root)
        {
            // Any failure while listing the root is only logged, so cleanup never blocks startup.
            try
            {
                if (!Directory.Exists(root)) return;
                foreach (var dir in Directory.GetDirectories(root))
                {
                    int pid;
                    // Only directories named with a number are fallback profiles; the shared
                    // "profile" directory fails the parse and is skipped.
                    if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                    bool running;
                    // ArgumentException means no such process, so the profile can be deleted; any
                    // other error is treated as still running, which keeps the directory.
                    try { using (var p = Process.GetProcessById(pid)) running = !p.HasExited; }
                    catch (ArgumentException) { running = false; }
                    catch (Exception) { running = true; }
                    if (running) continue;
                    try { Directory.Delete(dir, true); }
                    catch (IOException) { /* 目录仍被占用，下次启动重试 */ }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (Exception e) { Program.Log("clean-profiles " + e.Message); }
        }

        private async System.Threading.Tasks.Task Initialize()
        {
            CoreWebView2Environment env;
            // WebView2Loader.dll 从资源目录加载。
            CoreWebView2Environment.SetLoaderDllFolderPath(resources);
            // Cleanup runs before any environment is created, so this panel's own profile is not
            // yet locked.
            string root = Path.Combine(Program.Home, "WebView2");
            CleanOldProfiles(root);
            string profile = Path.Combine(root, "profile");
            try
            {
                // Tries the shared profile first.
                env = await CoreWebView2Environment.CreateAsync(null, profile);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception first)
            {
                Program.Log("shared-profile-failed " + first.Message);
                // 共用 profile 不可用时回退到按 CorelDRAW PID 划分的独立 profile。
                profile = Path.Combine(root, parent.ToString());
                // The fallback uses the parent pid as the directory name; if this also fails, the
                // exception propagates to the caller, which shows the install help.
                env = await CoreWebView2Environment.CreateAsync(null, profile);
                await web.EnsureCoreWebView2Async(env);
            }
            var core = web.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping("elbera.local",
                Path.Combine(resources, "web"), CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.NavigationStarting += (_, e) =>
            {
                System.Uri u;
                if (!System.Uri.TryCreate(e.Uri, System.UriKind.Absolute, out u) || u.Scheme != "https" || u.Host != "elbera.local")
                    e.Cancel = true;
            };
            // Pop-up windows are swallowed, and every permission prompt (camera, location and so
            // on) is denied without asking the user.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // 只放行本应用源站、data: 以及来自本应用源站的 blob: 请求。
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // Requests that pass the checks continue normally; every other request gets an empty
            // 403 response instead of reaching the network.
            core.WebResourceRequested += (_, e) =>
            {
                System.Uri x;
                var u = e.Request.Uri;
                if (System.Uri.TryCreate(u, System.UriKind.Absolute, out x) && x.Scheme == "https" && x.Host == "elbera.local") return;
                if (u.StartsWith("data:") || u.StartsWith("blob:https://elbera.local/")) return;
                e.Response = env.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "");
            };
            core.WebMessageReceived += async (_, e) =>
            {
                // Ordinal prefix check, so messages from any other origin are dropped silently.
                if (!e.Source.StartsWith("https://elbera.local/", System.StringComparison.Ordinal)) return;
                string raw;
                // If the message cannot be read as JSON it is ignored, with no reply.
                try { raw = e.WebMessageAsJson; } catch (Exception) { return; }
                await Receive(raw);
            };
            core.Navigate("https://elbera.local/index.html");
        }

        /// <summary>
        /// May run on any continuation thread: the JSON is encoded on the caller's thread, then
        /// posting is marshalled to the UI thread. The closing flag is checked again inside because
        /// the form can close while the call is queued.
        /// </summary>
        private void Reply(object value)
        {
            if (closing || IsDisposed) return;
            var json = Json.Encode(value);
            BeginInvoke((Action)(() =>
            {
                try { if (!closing) web.CoreWebView2.PostWebMessageAsJson(json); }
                catch (Exception ex) { Program.Log("reply " + ex.Message); }
            }));
        }

        /// <summary>
        /// Expects an object with "native" (request id), "method" and an optional "payload"; a
        /// payload that is not an object becomes empty. A message without an id or method is
        /// dropped. Once the id is known, any failure becomes a reply with ok=false and the
        /// exception message.
        /// </summary>
        private async System.Threading.Tasks.Task Receive(string raw)
        {
            string id = null;
            try
            {
                var msg = Json.Object(raw);
                id = Json.String(msg, "native");
                var method = Json.String(msg, "method");
                object payloadValue;
                var payload = msg.TryGetValue("payload", out payloadValue) && payloadValue is System.Collections.Generic.Dictionary<string, object>
                    ? (System.Collections.Generic.Dictionary<string, object>)payloadValue : new System.Collections.Generic.Dictionary<string, object>();
                if (id == null || method == null) return;
                var data = await HandleNative(method, payload);
                Reply(new System.Collections.Generic.Dictionary<string, object> { { "native", id }, { "ok", true }, { "data", data } });
            }
            catch (Exception ex)
            {
                if (id != null) Reply(new System.Collections.Generic.Dictionary<string, object>
                { { "native", id }, { "ok", false }, { "error", ex.Message } });
            }
        }

        /// <summary>
        /// Returns the "data" value for a success reply; any exception thrown here becomes an error
        /// reply in Receive.
        /// </summary>
        private async System.Threading.Tasks.Task<object> HandleNative(string method, System.Collections.Generic.Dictionary<string, object> p)
        {
            switch (method)
            {
                case "info":
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "version", "0.2.4" },
                        { "os", "win32 " + Environment.OSVersion.Version },
                        { "host", doc.HostVersion }
                    };
                case "http":
                    return await HttpCall(p);
                case "doc":
                    var action = Json.String(p, "action");
                    // Times each document action for the log; errors are logged and rethrown so
                    // the page still gets an error reply.
                    var sw = System.DateTime.Now;
                    try { var result = await doc.Execute(action, p); Program.Log("doc " + action + " " + (int)(System.DateTime.Now - sw).TotalMilliseconds + "ms"); return result; }
                    catch (Exception ex) { Program.Log("doc-error " + action + " " + ex.Message); throw; }
                case "store.read":
                {
                    // Returns null when the named store file does not exist yet.
                    var file = StoreFile(p);
                    return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null;
                }
                case "store.write":
                {
                    // 原子写：先落临时文件再覆盖，避免崩溃留下半截配置。
                    var file = StoreFile(p);
                    // Replace swaps over an existing file; Move covers the first write, when there
                    // is nothing to replace.
                    var tmp = file + ".tmp";
                    File.WriteAllText(tmp, Json.String(p, "text") ?? "", new UTF8Encoding(false));
                    if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
                    return true;
                }
                case "clipboard.write":
                {
                    var text = Json.String(p, "text") ?? "";
                    // Text must be 1 to 4000 characters; empty or longer text is rejected.
                    if (text.Length == 0 || text.Length > 4000) throw new Exception("内容无效");
                    Clipboard.SetText(text);
                    return true;
                }
                case "dialog.save":
                {
                    // For ext "json" the filter becomes "JSON 文件|*.json"; GetFileName drops any
                    // directory part of the suggested name.
                    var ext = Safe(Json.String(p, "ext") ?? "json");
                    using (var dialog = new SaveFileDialog
                    {
                        FileName = Path.GetFileName(Json.String(p, "name") ?? "图醒." + ext),
                        Filter = ext.ToUpperInvariant() + " 文件|*." + ext,
                        OverwritePrompt = true
                    })
                        return dialog.ShowDialog(DialogOwner()) != DialogResult.OK ? null : (object)Grant(dialog.FileName);
                }
                case "dialog.open":
                {
                    // Each extension is sanitized and empty results are dropped; for example,
                    // "png;../x;" yields "png" and "x".
                    var exts = (Json.String(p, "exts") ?? "png;jpg;jpeg;webp").Split(';')
                        .Select(Safe).Where(x => x.Length > 0).ToArray();
                    using (var dialog = new OpenFileDialog
                    {
                        Multiselect = Equals(Json.Value(p, "multi"), true),
                        Filter = "支持的文件|" + string.Join(";", exts.Select(x => "*." + x))
                    })
                    {
                        // Cancel returns an empty array rather than null; otherwise each file is
                        // returned as name, token and size.
                        if (dialog.ShowDialog(DialogOwner()) != DialogResult.OK)
                            return new object[0];
                        return dialog.FileNames.Select(f => (object)new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "name", Path.GetFileName(f) }, { "token", Grant(f) },
                            { "size", new FileInfo(f).Length }
                        }).ToArray();
                    }
                }
                case "file.read":
                {
                    var file = Granted(p);
                    // The limit is 16 MiB (16,777,216 bytes); larger files are refused before
                    // reading.
                    if (new FileInfo(file).Length > 16L * 1024 * 1024)
                        throw new Exception(Path.GetFileName(file) + " 太大");
                    // Only a JSON boolean true selects base64; a string "true" does not equal
                    // boxed true and returns the contents as UTF-8 text.
                    return Equals(Json.Value(p, "binary"), true)
                        ? Convert.ToBase64String(File.ReadAllBytes(file))
                        : (object)File.ReadAllText(file, Encoding.UTF8);
                }
                case "dialog.folder":
                {
                    using (var dialog = new FolderBrowserDialog
                    {
                        Description = "选择保存位置",
                        ShowNewFolderButton = true
                    })
                        return dialog.ShowDialog(DialogOwner()) != DialogResult.OK ? null : (object)Grant(dialog.SelectedPath);
                }
                case "folder.write":
                {
                    // The token must come from dialog.folder; GetFileName strips any directory
                    // part of the requested name.
                    var folder = Granted(p);
                    var name = Path.GetFileName(Json.String(p, "name") ?? "");
                    if (name.Length == 0) throw new Exception("文件名无效");
                    // 同名就另起一个，不要悄悄覆盖别人正看着的文件。
                    var target = Path.Combine(folder, name);
                    // If "a.png" exists, this tries "a (2).png", then "a (3).png", and so on until
                    // a free name is found.
                    for (var n = 2; File.Exists(target); n++)
                        target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
                    // A missing base64 field writes an empty file; the page receives the final
                    // file name.
                    File.WriteAllBytes(target, Convert.FromBase64String(Json.String(p, "base64") ?? ""));
                    return Path.GetFileName(target);
                }
                case "file.write":
                {
                    var file = Granted(p);
                    var base64 = Json.String(p, "base64");
                    // base64 wins when both fields are present; text is written as UTF-8 without a
                    // BOM.
                    if (base64 != null) File.WriteAllBytes(file, Convert.FromBase64String(base64));
                    else File.WriteAllText(file, Json.String(p, "text") ?? "", new UTF8Encoding(false));
                    return true;
                }
                case "openUrl":
                {
                    System.Uri u;
                    // Only absolute https URLs are handed to the shell to open.
                    if (!System.Uri.TryCreate(Json.String(p, "url") ?? "", System.UriKind.Absolute, out u) || u.Scheme != "https")
                        throw new Exception("链接无效");
                    Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
                    return true;
                }
                case "update.status":
                    // Update requests pass the server and parent pid through to Updater.Request.
                    return Updater.Request("status", server, parent, null);
                case "update.start":
                    return Updater.Request("start", server, parent, Json.String(p, "version"));
                default:
                    // Unknown methods throw, which Receive turns into an error reply.
                    throw new Exception("不支持的操作：" + method);
            }
        }

        // 只允许扩展名字母数字，防止 "../../dll" 这类伪装。
        private static string Safe(string ext)
        {
            // Keeps letters and digits and lowercases them; for example, "P.N-G" becomes "png".
            return new string((ext ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        // 路径永远不离开原生层：页面脚本只持有不透明令牌。
        private string Grant(string path)
        {
            // Tokens are "f" followed by 32 hex digits from a new GUID.
            var token = "f" + Guid.NewGuid().ToString("N");
            granted[token] = path;
            return token;
        }

        private string Granted(System.Collections.Generic.Dictionary<string, object> p)
        {
            string file;
            // A missing or unknown token throws and asks the user to pick the file again.
            if (!granted.TryGetValue(Json.String(p, "token") ?? "", out file))
                throw new Exception("文件已失效，请重新选择");
            return file;
        }

        private static string StoreFile(System.Collections.Generic.Dictionary<string, object> p)
        {
            var key = Json.String(p, "name") ?? "";
            // Names are 1 to 64 characters from letters, digits, underscore, dot and hyphen, with
            // no leading dot; "settings.json" passes, while "..", ".x" and "a/b" fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(key, @"^[A-Za-z0-9_.-]{1,64}$") || key.StartsWith("."))
                throw new Exception("数据文件名无效");
            string folder = Path.Combine(Program.Home, "data");
            Directory.CreateDirectory(folder);
            // The data folder under Program.Home is created on demand.
            return Path.Combine(folder, key);
        }

        // 对话框以 CorelDRAW 主窗口为所有者，找不到时用面板自己。
        private IWin32Window DialogOwner()
        {
            // The host's main window handle can be zero (for example, while it is hidden); that
            // case and any lookup error fall back to the panel.
            try
            {
                using (var p = Process.GetProcessById(parent))
                {
                    var h = p.MainWindowHandle;
                    if (h != IntPtr.Zero) return new Owner32(h);
                }
            }
            catch (Exception) { }
            return this;
        }

        private async System.Threading.Tasks.Task<object> HttpCall(System.Collections.Generic.Dictionary<string, object> p)
        {
            // 只允许连接配置的服务器：页面脚本遭到注入时，请求也送不到别的网站。
            var url = Json.String(p, "url") ?? "";
            // Ordinal prefix match against server + "/"; a null or empty server rejects every URL.
            if (string.IsNullOrEmpty(server) || !url.StartsWith(server + "/", StringComparison.Ordinal)) throw new Exception("只能连接图醒服务器");
            var method = (Json.String(p, "method") ?? "GET").ToUpperInvariant();
            var req = new HttpRequestMessage(new HttpMethod(method), url);
            var body = Json.String(p, "body");
            var contentType = "application/json";
            object headersValue;
            // Content-Type is kept for the body; only Authorization and x-* headers are forwarded,
            // and all other headers are dropped.
            if (p.TryGetValue("headers", out headersValue) && headersValue is System.Collections.Generic.Dictionary<string, object>)
            {
                foreach (var kv in (System.Collections.Generic.Dictionary<string, object>)headersValue)
                {
                    var name = kv.Key.ToLowerInvariant();
                    var val = Convert.ToString(kv.Value);
                    if (name == "content-type") contentType = val;
                    else if (name == "authorization" || name.StartsWith("x-"))
                        req.Headers.TryAddWithoutValidation(kv.Key, val);
                }
            }
            req.Headers.TryAddWithoutValidation("User-Agent", "ElbeRa-CDR/0.2.4");
            // Parameters after ';' are cut because StringContent builds the header from the bare
            // media type and adds its own UTF-8 charset.
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, contentType.Split(';')[0]);
            try
            {
                // Non-success statuses are returned to the page as status and body rather than
                // thrown.
                using (var res = await Http.SendAsync(req))
                {
                    var text = await res.Content.ReadAsStringAsync();
                    return new System.Collections.Generic.Dictionary<string, object>
                    { { "status", (int)res.StatusCode }, { "body", text } };
                }
            }
            catch (TaskCanceledException) { throw new Exception("连接服务器超时"); }
            catch (HttpRequestException ex) { throw new Exception(ex.InnerException != null ? ex.InnerException.Message : ex.Message); }
        }

        private object Describe(string f) { return new System.Collections.Generic.Dictionary<string, object> { { "name", Path.GetFileName(f) }, { "token", Grant(f) }, { "size", new FileInfo(f).Length } }; }

        /// <summary>
        /// Wraps a raw window handle so ShowDialog can take the host's main window as the dialog
        /// owner.
        /// </summary>
        private sealed class Owner32 : IWin32Window
        {
            public Owner32(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; private set; }
        }
    }
}
