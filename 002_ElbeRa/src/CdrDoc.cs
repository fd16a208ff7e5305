/*
 * Runs every automation request against the drawing program on one background STA thread, so calls
 * into its COM server never overlap. Execute wraps an action name and its parameters in a delegate
 * and queues it. It returns a task that the worker completes with Dispatch's result, or with an
 * error Friendly has reworded for the user. Dispatch routes each name to a handler and passes a
 * document key from the request when the action targets a particular document. A COM failure
 * clears the cached application object so it is not handed out again.
 */
using System;
using System.IO;

namespace ElbeRa
{
    internal sealed partial class CdrDoc
    {
        private const int Points = 14;
        private const int BitmapShape = 5;          // cdrBitmapShape
        private const int GroupShape = 7;           // cdrGroupShape
        private const int PNG = 802;                // cdrPNG
        private const int RGBImage = 4;
        private const int AutoSense = 0;
        private readonly string hostExecutable;     // full path of the host's executable
        private readonly string work;
        private readonly int major;
        private readonly int parent;
        // The module is pinned to the version it was built against, so every call to
        // it is late-bound through this COM object instead.
        private object app;

        private const string MarkName      = "privevan · 元素范围";
        private const int    SplitLong     = 3000;         // split poster's long edge cap (px)
        private const int    SplitShort    = 256;          // split poster's long edge floor (px)
        private const int    TraceLogo     = 1;
        private const int    TraceClipart  = 3;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

        /// <summary>Full version of the running COM server, for the panel's About.</summary>
        public string HostVersion { get; private set; }
        public CdrDoc(string host, int parentPid, string workFolder)
        {
            hostExecutable = Path.GetFullPath(host);
            System.Diagnostics.FileVersionInfo v = System.Diagnostics.FileVersionInfo.GetVersionInfo(host);
            major = v.FileMajorPart;
            parent = parentPid;
            work = workFolder;
            HostVersion = v.FileMajorPart + "." + v.FileMinorPart + "." + v.FileBuildPart;
            // The version check runs before the work folder is touched and before the worker
            // thread starts, so a rejected host leaves nothing behind.
            if (major < 20) throw new Exception("privevan CorelDRAW 版支持 CorelDRAW 2018（20）及以上版本。");

            // A clean slate every launch: a restart after a crash must not reuse the
            // page the user deleted, nor a frame whose endpoints refer to a dead
            // document. Nothing of the user's own lives in this folder.
            try { if (Directory.Exists(work)) foreach (string f in Directory.GetFiles(work)) File.Delete(f); }
            catch (Exception) { }
            // This runs after the wipe so the folder also exists on first launch. A file that
            // could not be deleted, for example one still locked, survives because the wipe
            // swallows its errors.
            Directory.CreateDirectory(work);

            // The queue is a field initializer, so it already exists when this delegate captures
            // it. GetConsumingEnumerable blocks while the queue is empty and runs actions one at a
            // time, in the order Execute added them.
            System.Threading.Thread sta = new System.Threading.Thread(delegate()
            {
                foreach (Action action in queue.GetConsumingEnumerable()) action();
            });
            sta.IsBackground = true; sta.Name = "CorelDRAW"; sta.SetApartmentState(System.Threading.ApartmentState.STA);
            // The apartment state must be set before Start. Marking the thread as background keeps
            // it from holding the process open at exit.
            sta.Start();
        }

        private readonly System.Collections.Concurrent.BlockingCollection<Action> queue
            = new System.Collections.Concurrent.BlockingCollection<Action>();

        // The step of the action currently running in the worker thread; reported on
        // failure instead of a guess. Only the worker writes it.
        private string step = "";

        private readonly System.Collections.Generic.Dictionary<string, object> docs
            = new System.Collections.Generic.Dictionary<string, object>();

        /// <summary>
        /// Returns at once; the caller awaits the task. The delegate catches everything, because an
        /// exception escaping it would end the worker loop and strand every later request.
        /// </summary>
        public System.Threading.Tasks.Task<object> Execute(string action, System.Collections.Generic.Dictionary<string, object> p)
        {
            var done = new System.Threading.Tasks.TaskCompletionSource<object>();
            queue.Add(delegate()
            {
                // Resetting step first means a failure reports only the step reached by this
                // action.
                try { step = ""; done.SetResult(Dispatch(action, p)); }
                catch (Exception ex)
                {
                    Program.Log("doc-exception " + action + " step=" + step + " " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + " " + ex.Message + " @ " + (ex.StackTrace ?? "").Replace("\r\n", " | "));
                    // The COM connection itself is gone once the user has quit
                    // CorelDRAW, and it never comes back — the object we were holding is
                    // a dead wrapper and must not be handed out again.
                    if (ex is System.Runtime.InteropServices.COMException || ex is System.Runtime.InteropServices.InvalidComObjectException) app = null;
                    // For example, a rejected call surfaces with ErrorCode -2147418111. Friendly
                    // reads that as 0x80010001 and replaces it with the busy message.
                    done.SetException(Friendly(ex));
                }
            });
            return done.Task;
        }

        // Error messages carried to the panel are shown to the user verbatim.
        // CorelDRAW's own COM errors such as "Call was rejected by callee" tell the
        // user nothing, so map the common ones to a sentence, and keep the specific
        // message otherwise.
        private static Exception Friendly(Exception ex)
        {
            // Raised when a dynamic call names a member the COM object lacks.
            if (ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                return new Exception("CorelDRAW 不支持这个操作（" + ex.Message + "）。");
            var com = ex as System.Runtime.InteropServices.COMException;
            if (com != null)
            {
                // ErrorCode is a signed int, so the cast is needed for the hex literals above
                // int.MaxValue to compare equal.
                uint code = (uint)com.ErrorCode;
                // 0x80010001 RPC_E_CALL_REJECTED, 0x8001010A RPC_E_SERVERCALL_RETRYLATER
                if (code == 0x80010001 || code == 0x8001010A)
                    return new Exception("CorelDRAW 正忙（可能开着对话框或正在编辑文字），请先完成当前操作再重试。");
                // 0x800706BA RPC_S_SERVER_UNAVAILABLE, 0x80010108 RPC_E_DISCONNECTED
                if (code == 0x800706BA || code == 0x80010108)
                    return new Exception("与 CorelDRAW 的连接已断开，请重新打开图醒面板。");
                // Any other COM code keeps the server's own message after a fixed prefix.
                return new Exception("CorelDRAW 未能完成操作：" + com.Message);
            }
            // Exceptions that are not COM errors pass through unchanged, including Dispatch's
            // unknown-action error.
            return ex;
        }

        object Dispatch(string action, System.Collections.Generic.Dictionary<string, object> p)
        {
            switch (action)
            {
                case "info":
                    // The properties are resolved at run time, and each is cast to int before
                    // being joined as "major.minor".
                    dynamic a = App();
                    return new System.Collections.Generic.Dictionary<string, object> { { "version", (int)a.VersionMajor + "." + (int)a.VersionMinor } };
                // Actions that read the user's current state pass null as the document key.
                // Actions that act on an earlier result pass the request's "doc" value.
                case "selection": return InDocument(null, doc => Selection(doc));
                case "frame":     return InDocument(null, doc => Frame(doc));
                case "place":     return InDocument(Json.String(p, "doc"), doc => Place(doc, p));
                // Stage is the only handler called without InDocument.
                case "stage":     return Stage(p);
                case "replace":   return InDocument(Json.String(p, "doc"), doc => Replace(doc, p));
                case "render":    return InDocument(Json.String(p, "doc"), doc => Render(doc, p));
                case "poster":    return InDocument(Json.String(p, "doc"), doc => Poster(doc, p));
                case "posterRender": return InDocument(Json.String(p, "doc"), doc => PosterRender(doc, p));
                case "pickRect":  return InDocument(null, doc => PickRect(doc));
                case "showRect":  return InDocument(Json.String(p, "doc"), doc => ShowRect(doc, p));
                case "placeSplit":  return InDocument(Json.String(p, "doc"), doc => PlaceSplit(doc, p));
                case "clearMarks":  return InDocument(null, doc => ClearMarks(doc));
                case "traceSelection": return InDocument(null, doc => TraceSelection(doc));
            }
            // This is not a COM exception, so Execute keeps the application object and the panel
            // shows this message with the action name.
            throw new Exception("未知操作：" + action);
        }
    }
}
