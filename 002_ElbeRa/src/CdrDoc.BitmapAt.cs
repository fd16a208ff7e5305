/*
 * Scans the active page's visible layers in order and returns the first visible type-5 shape,
 * other than the skipped ID, containing the point, else null.
 */
using System;

namespace ElbeRa {
    internal sealed partial class CdrDoc {
        private static object BitmapAt(object doc, double x, double y, int skip) {
            try {
                foreach (dynamic lyr in ((dynamic)doc).ActivePage.Layers) {
                    if (!(bool)lyr.Visible) continue;
                    foreach (dynamic sh in lyr.Shapes) {
                        if ((int)sh.StaticID == skip) continue; // 跳过自身
                        if ((int)sh.Type == BitmapShape && IsVisible(sh)) {
                            double lx = (double)sh.LeftX, rx = (double)sh.RightX;
                            // Negating Y keeps ty below by: TopY 10 and BottomY 2 give -10 and -2,
                            // so y = -5 hits.
                            double ty = -(double)sh.TopY, by = -(double)sh.BottomY;
                            if (x >= lx && x <= rx && y >= ty && y <= by) return sh;
                        }
                    }
                }
            } catch (Exception ex) { Program.Log("bitmap-at-failed " + ex.Message); }
            // Reached both on no match and after a logged exception.
            return null;
        }
    }
}
