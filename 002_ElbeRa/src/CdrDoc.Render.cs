/*
 * Exports a page region to an image and, when the request yields shapes, also a black mask of
 * them. Visible shapes are hidden inside one command group, the region is exported, and that group
 * is undone. If any shape it hid still reads hidden afterwards, visibility is restored by a redo
 * and Show. The shapes are then copied into a new document, blackened and exported with the same
 * bounds and size, and that copy is closed. The step field records the current phase, and both
 * files are returned under "area" and "mask".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElbeRa {
    sealed partial class CdrDoc {
        object Render(dynamic doc, Dictionary<string, object> p) {
            dynamic app = App();
            var rect = Json.Dict(p, "rect");
            double l = Json.Number(rect, "left"), t = Json.Number(rect, "top"), r = Json.Number(rect, "right"), b = Json.Number(rect, "bottom");
            int w = (int)Json.Number(p, "w"), h = (int)Json.Number(p, "h");
            // Sizes outside 16..4096 pixels or a region under 0.1 units wide or tall throw before
            // the document is touched; for example, w = 8 fails here.
            if (w < 16 || h < 16 || w > 4096 || h > 4096 || r - l < 0.1 || b - t < 0.1)
                throw new Exception("取景范围无效");
            List<object> shapes = Shapes(doc, p);
            var outp = new Dictionary<string, object>();
            var areaFile = WorkFile("area");
            if (shapes.Count > 0) {
                step = "hide";
                // Only shapes that are visible now are hidden, so the undo reverts just these
                // changes.
                var was = shapes.Select(s => (bool)((dynamic)s).Visible).ToList();
                var live = shapes.Where((s, i) => was[i]).ToList();
                Exception err = null;
                if (live.Count > 0) {
                    doc.BeginCommandGroup("图醒 · 读取区域");
                    // A failed export is kept in err so that the group is still closed and
                    // visibility restored before the rethrow.
                    try { foreach (dynamic sh in live) sh.Visible = false; step = "export-area"; ExportArea(doc, areaFile, l, t, r, b, w, h); }
                    catch (Exception e) { Program.Log("export-area-failed " + e.GetType().Name + " 0x" + e.HResult.ToString("X8") + " " + e.Message); err = e; }
                    finally { doc.EndCommandGroup(); }
                    step = "restore";
                    var undid = false;
                    // Undo(1) relies on the command group counting as a single undo step.
                    try { doc.Undo(1); undid = true; } catch (Exception e) { Program.Log("undo-failed " + e.Message); }
                    shapes = Refetch(doc, p, shapes);
                    // Shapes hidden here and still hidden mean the undo did not match; a successful
                    // undo is taken back with Redo, and Show then sets their visibility directly.
                    if (shapes.Where((s, i) => was[i] && !IsVisible(s)).ToList().Count > 0) {
                        if (undid) {
                            Program.Log("undo-mismatch: redo and show");
                            try { doc.Redo(1); } catch (Exception e) { Program.Log("redo-failed " + e.Message); }
                            shapes = Refetch(doc, p, shapes);
                        }
                        Show(shapes.Where((s, i) => was[i]).ToList());
                    }
                    if (err != null) throw err;
                } else {
                    step = "export-area";
                    ExportArea(doc, areaFile, l, t, r, b, w, h);
                }
                step = "mask";
                var g = app.CreateShapeRange();
                foreach (dynamic sh in shapes) g.Add(sh);
                // Blackening happens in the copied document, so the source drawing keeps its
                // colours.
                var cdoc = g.CreateDocumentFrom(true);
                try {
                    cdoc.Unit = Points;
                    var black = app.CreateRGBColor(0, 0, 0);
                    foreach (dynamic sh in cdoc.ActivePage.Shapes) Blacken(sh, black);
                    // Every copied shape is made visible, so shapes that were already hidden also
                    // appear in the mask.
                    foreach (dynamic sh in cdoc.ActivePage.Shapes) sh.Visible = true;
                    var maskFile = WorkFile("mask");
                    Export(cdoc, maskFile, l, t, r, b, w, h);
                    outp["mask"] = "https://elbera.local/__work/" + Path.GetFileName(maskFile);
                }
                finally { try { cdoc.Dirty = false; cdoc.Close(); } catch (Exception) { } try { doc.Activate(); } catch (Exception) { } }
            } else {
                // With no shapes, only the area image is produced and the result has no "mask"
                // entry.
                step = "export-area";
                ExportArea(doc, areaFile, l, t, r, b, w, h);
            }
            outp["area"] = "https://elbera.local/__work/" + Path.GetFileName(areaFile);
            return outp;
        }
    }
}
