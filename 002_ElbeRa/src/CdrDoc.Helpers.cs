/*
 * Keeps one string key per live document in the shared docs map, turns a shape's edges into a
 * left/top/right/bottom map with Y negated, and stops work when the active page looks like
 * group-editing mode. KeyOf prunes dead entries before matching or registering a document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace ElbeRa {
    // CorelDRAW automation over COM late binding (no assembly references needed).
    internal sealed partial class CdrDoc {
        // keep one registry entry per doc per process (Doc.Id flakiness)
        private string KeyOf(dynamic doc) {
            // Looping over a ToList copy lets dead entries be removed from docs during the loop.
            foreach (var e in docs.ToList()) {
                if (!Alive(e.Value)) {
                    docs.Remove(e.Key);
                } else {
                    // Title plus Index identifies a document; an entry that throws is skipped, not
                    // fatal.
                    try { if ((bool)(((dynamic)e.Value).Title == doc.Title) && (int)((dynamic)e.Value).Index == (int)doc.Index) return e.Key; } catch (Exception) { }
                }
            }
            // An unmatched document gets a new key: d plus 12 hex digits.
            string key = "d" + Guid.NewGuid().ToString("N").Substring(0, 12);
            docs[key] = doc;
            return key;
        }
        private static Dictionary<string, object> BoxOf(dynamic s) {
            double left = s.LeftX, right = s.RightX, top = s.TopY, bottom = s.BottomY;
            // Example: TopY 10 and BottomY 2 give top -10 and bottom -2, so top stays the smaller
            // value.
            return Rect(left, -top, right, -bottom); // doc advertises Y up; DOM Y is down
        }
        private static Dictionary<string, object> Rect(double left, double top, double right, double bottom) {
            return new Dictionary<string, object> { { "left", left }, { "top", top }, { "right", right }, { "bottom", bottom } };
        }
        private static void NotInFocusMode(dynamic doc) {
            var found = false;
            try {
                foreach (dynamic layer in (IEnumerable)doc.ActivePage.Layers) {
                    foreach (dynamic sh in (IEnumerable)layer.Shapes)
                        if (((int)sh.Type) == GroupShape) { // a group without children = focus mode
                            // One group with no child shapes is enough to mark focus
                            // mode.
                            if (((int)sh.Shapes.Count) == 0) { found = true; break; }
                        }
                    if (found) break;
                }
            } catch (Exception ex) { Program.Log("focus-check-failed " + ex.Message); }
            if (found) {
                Program.Log("focus-mode");
                throw new Exception("CorelDRAW 正处在焦点模式（双击对象会进入）。请先点画布左上角路径里的图层名退出焦点模式，再选中形状生成");
            }
        }
    }
}
