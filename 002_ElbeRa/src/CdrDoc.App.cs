/*
 * Runs work on the editor's drawing over COM with the unit temporarily set to points. App reuses,
 * checks and reconnects the application, and InDocument picks a remembered or the active document.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ElbeRa {
 sealed partial class CdrDoc {
  object App() {
   if (app != null) {
    // Reading VersionMajor tests whether the cached object still answers; any failure drops it and
    // reconnects.
    try { var _ = (int)((dynamic)app).VersionMajor; return app; } catch (Exception) { app = null; }
   }
   try {
    // A missing or exited parent process both end in the same error.
    using (var p = Process.GetProcessById(parent)) { if (p.HasExited) throw new ArgumentException(); }
   } catch (ArgumentException) { throw new Exception("CorelDRAW 已退出。"); }
   object a = null; string prog = "CorelDRAW.Application." + major;
   try { a = Marshal.GetActiveObject(prog); } catch (COMException) { }
   if (a == null) {
    var ty = Type.GetTypeFromProgID(prog) ?? Type.GetTypeFromProgID("CorelDRAW.Application");
    if (ty == null) throw new Exception("系统中找不到 CorelDRAW 的脚本接口，请用 CorelDRAW 安装程序修复后重试。");
    a = Activator.CreateInstance(ty);
   }
   // 坚持连到宿主启动的那一个 CorelDRAW 实例。
   uint proc = 0;
   // If the window handle can't be read, proc stays 0 and the instance is accepted.
   try { GetWindowThreadProcessId(new IntPtr((int)((dynamic)a).AppWindow.Handle), out proc); } catch (Exception) { }
   if (proc != 0 && (int)proc != parent) {
    Marshal.ReleaseComObject(a);
    throw new Exception("连接到了另一个 CorelDRAW 窗口，请只保留一个 CorelDRAW 后重试。");
   }
   app = a; return a;
  }

  object InDocument(string key, Func<object, object> fn) {
   object a = App(), doc;
   if (key != null) {
    // A missing, null or unresponsive entry stops before fn runs.
    if (!docs.TryGetValue(key, out doc) || doc == null || !Alive(doc))
     throw new Exception("原文档已关闭，请从任务记录保存结果图片");
    try { ((dynamic)doc).Activate(); } catch (Exception) { }
   } else {
    if (((dynamic)a).Documents.Count == 0) throw new Exception("请先打开或新建一个 CorelDRAW 文档");
    doc = ((dynamic)a).ActiveDocument;
   }
   int unit = (int)((dynamic)doc).Unit;
   ((dynamic)doc).Unit = Points;
   // finally restores the unit even when fn throws; a failed restore is swallowed so fn's
   // exception survives.
   try { return fn(doc); }
   finally { try { ((dynamic)doc).Unit = unit; } catch (Exception) { } }
  }

  /// <summary>
  /// Any error reading Title counts the document as closed.
  /// </summary>
  static bool Alive(object doc) { try { string _ = (string)((dynamic)doc).Title; return true; } catch (Exception) { return false; } }
 }
}
