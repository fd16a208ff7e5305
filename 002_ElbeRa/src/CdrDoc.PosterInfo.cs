/*
 * Turns a shape's size into poster pixel dimensions, using bitmap resolution for type 5 shapes,
 * then packs them with the document key, id, bounds and title.
 */
using System;
using System.Collections.Generic;

namespace ElbeRa {
  internal sealed partial class CdrDoc {
    static int[] PosterPixels(dynamic s) {
      double w = (double)s.SizeWidth, h = (double)s.SizeHeight;
      if (w < 1 || h < 1) throw new Exception("海报太小");
      double target = 2048.0;
      if ((int)s.Type == BitmapShape) {
        try {
          // If reading the resolution throws, the error is logged and the 2048 default stays.
          double dpi = (double)s.Bitmap.ResolutionX; if (dpi > 1) target = Math.Max(w, h) / 72 * dpi;
        } catch (Exception e) { Program.Log("bitmap-dpi-failed " + e.Message); }
      }
      // Any target under 1920 drops to 1536, then the clamp keeps it within 256 to 3000.
      if (target < 1920) target = 1536;
      target = Math.Max(SplitShort, Math.Min(SplitLong, target));
      // Scales the longer side to target: 100 by 50 at 2048 gives 2048 by 1024.
      double k = target / Math.Max(w, h);
      return new[] { Math.Max(16, (int)Math.Round(w * k)), Math.Max(16, (int)Math.Round(h * k)) };
    }
    Dictionary<string,object> PosterInfo(dynamic doc, dynamic s) {
      var px = PosterPixels(s);
      var o = new Dictionary<string,object>();
      o.Add("doc", KeyOf(doc)); o.Add("id", (int)s.StaticID); o.Add("bounds", BoxOf(s));
      o.Add("px", new object[]{px[0],px[1]}); o.Add("title", (string)doc.Title); o.Add("bitmap", (int)s.Type == BitmapShape);
      return o;
    }
  }
}
