/*
 * Gathers each active-page layer's shapes named MarkName, then deletes them after that layer's
 * scan finishes.
 */
using System;
using System.Collections.Generic;

namespace ElbeRa {
// ============ CDR 自动化 (全部经 COM 后期绑定) ============
sealed partial class CdrDoc
{
    static void DeleteMarks(dynamic doc) {
        // Unreadable names and failed deletes are skipped silently; only outer errors get logged.
        try { foreach (var layer in doc.ActivePage.Layers) { List<object> rm = new List<object>(); foreach (var sh in layer.Shapes) { try { if ((string)sh.Name == MarkName) rm.Add(sh); } catch (Exception) { } } foreach (dynamic s in rm) { try { s.Delete(); } catch (Exception) { } } } }
        catch (Exception ex) { Program.Log("delete-marks-failed " + ex.Message); }
    }
}
}
