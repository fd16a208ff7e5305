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
            dynamic A = App();
            step = "poster-render";
            var poster = Find(doc, (int)Json.Number(p, "id"));
            if (poster == null) throw new Exception("要拆分的海报已被删除");
            int W = (int)Json.Number(p, "w"), Hh = (int)Json.Number(p, "h");
            // Each side must be between 16 and 4096 pixels inclusive.
            if (W < 16 || Hh < 16 || W > 4096 || Hh > 4096) throw new Exception("尺寸无效");
            double left = poster.LeftX, right = poster.RightX;
            // Negating Y makes top less than bottom; for example, TopY 500 and BottomY 100 give
            // top -500 and bottom -100.
            double top = -(double)poster.TopY, bottom = -(double)poster.BottomY;
            var shapes = A.CreateShapeRange();
            shapes.Add(poster);
            dynamic nd = shapes.CreateDocumentFrom(true);
            string outPath = WorkFile("poster");
            try {
                nd.Unit = Points;
                foreach (dynamic pg in nd.ActivePage.Shapes) pg.Visible = true;
                Export(nd, outPath, left, top, right, bottom, W, Hh);
            } finally {
                // The copy is closed unmodified even when the export throws, and cleanup errors
                // are ignored.
                try { nd.Dirty = false; nd.Close(); } catch (Exception) {}
                try { doc.Activate(); } catch (Exception) {}
            }
            return new Dictionary<string, object> {{ "url", "https://elbera.local/__work/" + Path.GetFileName(outPath) }, { "bounds", Rect(left, top, right, bottom) }};
        }
    }
}
