/*
 * Imports the request's PNG into the document inside one command group, fits it to the given
 * rectangle and returns the new bitmap's StaticID; deleting the temporary file is always attempted
 * afterwards.
 */
using System.Collections.Generic;
using System.IO;

namespace ElbeRa
{
    /// <summary>
    /// CorelDRAW 操控：用 dynamic 后期绑定，避免互操作程序集。
    /// </summary>
    internal sealed partial class CdrDoc
    {
        private object Place(dynamic doc, Dictionary<string, object> p)
        {
            var rect = Json.Dict(p, "rect");
            double x1 = Json.Number(rect, "left"), y1 = Json.Number(rect, "top"), x2 = Json.Number(rect, "right"), y2 = Json.Number(rect, "bottom");
            List<object> shapeObjs = Shapes(doc, p);
            // Only a boolean true hides the source shapes; a string or a missing value does not.
            bool hide = object.Equals(Json.Value(p, "hide"), true);
            string name = Json.String(p, "name") ?? "图醒结果";
            string tmp = SavePng(p);
            doc.BeginCommandGroup("图醒 · 生成");
            try
            {
                dynamic first = shapeObjs.Count > 0 ? shapeObjs[0] : null;
                dynamic target = first != null ? first.Layer : doc.ActiveLayer;
                // The active layer used as the fallback is not itself checked for being editable
                // or visible.
                if (!((bool)target.Editable && (bool)target.Visible))
                {
                    target = doc.ActiveLayer;
                }
                dynamic bmp = Import(target, tmp);
                step = "position";
                // The y origin is the negated bottom: with top 10 and bottom 50, y is -50 and the
                // height is 40.
                bmp.SetBoundingBox(x1, -y2, x2 - x1, y2 - y1, false);
                bmp.Name = name;
                if (first != null)
                {
                    // Failures in ordering, hiding and selecting are swallowed, so the placed
                    // bitmap is still returned.
                    try { bmp.OrderFrontOf(first); } catch { }
                }
                if (hide)
                {
                    foreach (dynamic s in shapeObjs)
                    {
                        try { s.Visible = false; } catch { }
                    }
                }
                try { bmp.CreateSelection(); } catch { }
                return new Dictionary<string, object> { { "id", (int)bmp.StaticID } };
            }
            finally
            {
                // Ends the group even when a step throws, so the group is never left open.
                doc.EndCommandGroup();
                try { File.Delete(tmp); } catch { }
            }
        }
    }
}
