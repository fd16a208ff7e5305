/*
 * Computes a bounding rectangle for the active page. It scans every visible layer's shapes and
 * skips those in the id list or failing IsVisible or HasBitmap. Each remaining shape that overlaps
 * the rectangle l, t, r, b adds its edges, with y negated. If no shape counts, the page bounds are
 * used, and the result is always unioned with the given rectangle before Rect builds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeRa
{
    internal sealed partial class CdrDoc
    {
        private static Dictionary<string, object> Canvas(dynamic doc, List<object> ids, double l, double t, double r, double b)
        {
            // Extremes start at opposite limits so the first counted shape replaces them.
            double minLeft = double.MaxValue, minTop = double.MaxValue;
            double maxRight = double.MinValue, maxBottom = double.MinValue;
            bool found = false;

            HashSet<int> idset = new HashSet<int>(ids.Select(x => (int)x));

            try
            {
                foreach (dynamic layer in doc.ActivePage.Layers)
                {
                    if ((bool)layer.Visible)
                    {
                        foreach (dynamic s in layer.Shapes)
                        {
                            if (idset.Contains((int)s.StaticID) || !IsVisible(s) || !HasBitmap(s))
                                continue;
                            double sl = (double)s.LeftX;
                            double sr = (double)s.RightX;
                            double stp = -(double)s.TopY;    // CDR y 方向向上为正，转为向下
                            double sb = -(double)s.BottomY;
                            // The overlap test is strict: a shape spanning x 10 to 20 against l =
                            // 20 gives sr <= l and is skipped, so shapes that only touch the
                            // rectangle are ignored.
                            if (sr <= l || sl >= r || sb <= t || stp >= b)
                                continue;
                            minLeft = Math.Min(minLeft, sl);
                            maxRight = Math.Max(maxRight, sr);
                            minTop = Math.Min(minTop, stp);
                            maxBottom = Math.Max(maxBottom, sb);
                            found = true;
                        }
                    }
                }
            }
            catch (Exception ex) { Program.Log("canvas-failed " + ex.Message); }

            // An exception midway keeps the bounds gathered so far, and found stays true if any
            // shape was already counted.
            if (!found)
            {
                dynamic page = doc.ActivePage;
                try {
                    minLeft = page.LeftX;
                    maxRight = page.RightX;
                    minTop = -(double)page.TopY;
                    maxBottom = -(double)page.BottomY;
                } catch (Exception) {
                    // If reading the page edges throws, the page size is used with the origin at
                    // the bottom-left, so a 200 by 100 page gives left 0, top -100, right 200,
                    // bottom 0.
                    double pw = page.SizeWidth;
                    double ph = page.SizeHeight;
                    // CDR 页面坐标：左下角 (0,0)，y 朝上，转成 ElbeRa 的 y 朝下
                    minLeft = 0; maxRight = pw;
                    minTop = -ph; maxBottom = 0;
                }
            }

            // Because of the union, the result always contains l, t, r, b.
            return Rect(Math.Min(minLeft, l), Math.Min(minTop, t), Math.Max(maxRight, r), Math.Max(maxBottom, b));
        }
    }
}
