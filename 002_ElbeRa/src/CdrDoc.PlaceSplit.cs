/*
 * Rebuilds a cut-up poster in the document as separately imported image parts, all inside one undo
 * command group. The request supplies the poster id and a list of parts, each with a file name, a
 * name and a rect. Every part is imported from the work folder, sized to its rect and stacked
 * above the one before it, so the list order becomes the front-to-back order. Afterwards the
 * poster is hidden, marks are deleted and the new parts are selected. The id of the first part is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElbeRa {
  internal sealed partial class CdrDoc {
    private object PlaceSplit(dynamic doc, Dictionary<string, object> p) {
      dynamic application = App();
      dynamic poster = Find(doc, (int)Json.Number(p, "id"));
      if (poster == null) throw new Exception("海报已被删除，请从任务记录查看结果");
      var parts = new List<Dictionary<string, object>>();
      // Items that are not dictionaries are skipped, so a list with none of them hits the
      // empty-parts error below.
      var raw = Json.Value(p, "parts") as System.Collections.IEnumerable;
      if (raw != null) foreach (object item in raw) { var part = item as Dictionary<string, object>; if (part != null) parts.Add(part); }
      if (parts.Count == 0) throw new Exception("没有可放回的对象");
      var images = new List<string>();
      doc.BeginCommandGroup("privevan · 拆分对象");
      // The finally block always closes the command group and deletes every image recorded so far,
      // even when a part fails halfway.
      try {
        dynamic target = poster.Layer;
        // Parts go onto the poster's layer, or onto the active layer if that one is locked or
        // hidden.
        if (!(bool)target.Editable || !(bool)target.Visible) target = doc.ActiveLayer;
        dynamic selection = application.CreateShapeRange();
        dynamic below = poster;
        int first = 0;
        foreach (var part in parts) {
          // Keeping only the file name and requiring the "part-" prefix means every import path
          // stays inside the work folder.
          string name = Path.GetFileName(Json.String(part, "file") ?? "");
          string path = Path.Combine(work, name);
          if (!name.StartsWith("part-") || !File.Exists(path)) throw new Exception("结果图片丢失，请重试");
          images.Add(path);
          var rect = Json.Dict(part, "rect");
          double left = Json.Number(rect, "left"), top = Json.Number(rect, "top"), right = Json.Number(rect, "right"), bottom = Json.Number(rect, "bottom");
          dynamic created = Import(target, path);
          step = "position";
          // The Y argument is the negated bottom. For example, left 5, top 10, right 25, bottom 30
          // gives (5, -30, 20, 20).
          created.SetBoundingBox(left, -bottom, right - left, bottom - top, false);
          try { created.Name = Json.String(part, "name") ?? "元素"; } catch { }
          step = "order";
          // If ordering fails, only a log line is written and the part stays where it was
          // imported.
          try { created.OrderFrontOf(below); } catch (Exception ex) { Program.Log("order-failed " + ex.Message); }
          below = created;
          selection.Add(created);
          if (first == 0) first = (int)created.StaticID;
        }
        step = "hide-poster";
        try { poster.Visible = false; } catch (Exception ex) { Program.Log("hide-poster-failed " + ex.Message); }
        DeleteMarks(doc);
        try { selection.CreateSelection(); } catch { }
        return new Dictionary<string, object> { { "id", first } };
      } finally {
        doc.EndCommandGroup();
        foreach (string image in images) { try { File.Delete(image); } catch { } }
      }
    }
  }
}
