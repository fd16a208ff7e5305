/*
 * Converts each selected picture to vector artwork inside one command group, counts converted,
 * skipped and failed shapes, then selects the new vector shapes and returns the three counts.
 */
using System;
using System.Collections.Generic;

namespace ElbeRa
{
    internal sealed partial class CdrDoc
    {
        // 图片 -> 矢量（位图转矢量）
        private object TraceSelection(dynamic doc)
        {
            dynamic app = App();
            step = "trace-select";
            NotInFocusMode(doc);
            dynamic sel = doc.SelectionRange;
            int n = sel.Count;
            if (n == 0)
                throw new Exception("先在页面上选中要转成矢量的图片（可以一次选多个）");

            // The list is filled before any trace runs, so the loop walks a fixed set of shapes.
            var shapes = new List<object>();           // 先记下原位图
            for (int i = 1; i <= n; i++)
                shapes.Add(sel.Item(i));

            int done = 0, skipped = 0, failed = 0;
            dynamic sr = app.CreateShapeRange();
            doc.BeginCommandGroup("图醒 · 转成矢量");   // 合进一步
            try
            {
                foreach (dynamic s in shapes)
                {
                    if ((int)s.Type != BitmapShape) { skipped++; continue; } // 不是位图
                    int origId = (int)s.StaticID;
                    dynamic vec = Trace(s, "graphic");
                    // A result with the original StaticID means Trace handed back the same shape,
                    // so it counts as failed.
                    if ((int)vec.StaticID == origId) { failed++; continue; }
                    done++;
                    sr.Add(vec);
                }
                // A failure to select is ignored so that the counts are still returned.
                try { if (done > 0) sr.CreateSelection(); } catch (Exception) { }
            }
            finally { doc.EndCommandGroup(); }                    // 必须成对

            // Example: three selected shapes, one non-picture, one unchanged trace, one converted,
            // giving done 1, skipped 1, failed 1.
            return new Dictionary<string, object>
            { { "done", done }, { "skipped", skipped }, { "failed", failed } };
        }
    }
}
