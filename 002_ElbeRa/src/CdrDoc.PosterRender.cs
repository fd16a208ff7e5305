/*
 * Renders one poster shape to an image: it checks the pixel size, records the poster's bounds with
 * Y flipped, copies the shape into a new document and exports it. It then closes the copy,
 * reactivates the source and returns the image's local URL with the bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace ElbeRa {
    internal sealed partial class CdrDoc {
        private object PosterRender(dynamic doc, Dictionary<string, object> p) {
            dynamic app = App();
            step = "poster-render";
            var poster = Find(doc, (int)Json.Number(p, "id"));
            if (poster == null) throw new Exception("要拆分的海报已被删除");
            int w = (int)Json.Number(p, "w"), h = (int)Json.Number(p, "h");
            // Each side must be between 16 and 4096 pixels inclusive.
            if (w < 16 || h < 16 || w > 4096 || h > 4096) throw new Exception("尺寸无效");
            double left = poster.LeftX, right = poster.RightX;
            // Negating Y makes top less than bottom; for example, TopY 500 and BottomY 100 give
            // top -500 and bottom -100.
            double top = -(double)poster.TopY, bottom = -(double)poster.BottomY;
            var shapes = app.CreateShapeRange();
            shapes.Add(poster);
            dynamic cdoc = shapes.CreateDocumentFrom(true);
            string outPath = WorkFile("poster");
            try {
                cdoc.Unit = Points;
                foreach (dynamic sh in cdoc.ActivePage.Shapes) sh.Visible = true;
                Export(cdoc, outPath, left, top, right, bottom, w, h);
            } finally {
                // The copy is closed unmodified even when the export throws, and cleanup errors
                // are ignored.
                try { cdoc.Dirty = false; cdoc.Close(); } catch (Exception) {}
                try { doc.Activate(); } catch (Exception) {}
            }
            return new Dictionary<string, object> {{ "url", "https://elbera.local/__work/" + Path.GetFileName(outPath) }, { "bounds", Rect(left, top, right, bottom) }};
        }
    }
}
