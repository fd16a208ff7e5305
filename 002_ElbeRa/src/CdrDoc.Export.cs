/*
 * Renders the active page of a drawing to PNG through late-bound COM calls. The area's visibility
 * check and the white-image writer are separate helpers, and Export sets the options, exports a
 * page area and then checks that the file exists.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ElbeRa {
    internal sealed partial class CdrDoc {
        private static bool HasVisibleContent(object doc, double l, double t, double r, double b) {
            // Only visible shapes that overlap the area (y up, from -b to -t) count. Any failure is
            // logged and counted as content, so the caller still tries a real export.
            try { foreach (var layer in ((dynamic)doc).ActivePage.Layers) if ((bool)layer.Visible) foreach (var shape in layer.Shapes) if ((bool)shape.Visible && shape.LeftX < r && shape.RightX > l && shape.BottomY < -t && shape.TopY > -b) return true; return false; }
            catch (Exception ex) { Program.Log("content-check-failed " + ex.Message); return true; }
        }
        private static void Blank(string file, int w, int h) {
            using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb)) using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); bmp.Save(file, ImageFormat.Png); }
        }
        private void Export(object doc, string file, double l, double t, double r, double b, int w, int h) {
            // The resolution scales 72 by output pixels over area width: w=1440 and r-l=720 give
            // 144.
            dynamic app = App(); double dpi = Math.Max(1, Math.Round(72.0 * w / (r - l)));
            var o = app.CreateStructExportOptions(); o.SizeX = w; o.SizeY = h; o.ResolutionX = (int)dpi; o.ResolutionY = (int)dpi; o.AntiAliasingType = 1; o.ImageType = RGBImage; o.Transparent = false; o.Overwrite = true; o.MaintainAspect = false;
            // The rectangle starts at (l, -b), with width r-l and height b-t.
            o.ExportArea = app.CreateRect(l, -b, r - l, b - t);
            dynamic cdr = doc; var filter = cdr.ExportEx(file, PNG, 1, o, app.CreateStructPaletteOptions()); filter.Finish();
            // This file check is the only sign of success that is tested.
            if (!File.Exists(file)) throw new Exception("CorelDRAW 未能导出画面");
        }
    }
}
