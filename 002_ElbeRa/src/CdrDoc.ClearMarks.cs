/*
 * Removes marker shapes from the active page and turns shapes into traced outlines through dynamic
 * calls into the drawing application. ClearMarks deletes only when a shape named MarkName exists.
 * Trace returns the original shape whenever tracing fails or yields nothing.
 */
using System;

namespace ElbeRa {
    internal sealed partial class CdrDoc {
        private object ClearMarks(dynamic doc) {
            bool hit = false;
            try {
                // Errors while enumerating leave hit false, so nothing is deleted. break exits
                // only the shape loop, so later layers are still scanned.
                foreach (dynamic layer in doc.ActivePage.Layers)
                    foreach (dynamic shape in layer.Shapes)
                        try {
                            if ((string)shape.Name == MarkName) {
                                hit = true;
                                break;
                            }
                        } catch (Exception) {
                        }
            } catch (Exception) {
            }
            if (hit) {
                doc.BeginCommandGroup("图醒 · 添加元素");
                try {
                    DeleteMarks(doc);
                } finally {
                    doc.EndCommandGroup();
                }
            }
            try {
                doc.ClearSelection();
            } catch (Exception) {
            }
            return true;
        }

        private object Trace(dynamic shape, string kind) {
            step = "trace";
            try {
                dynamic trace = shape.Bitmap.Trace(kind == "text" ? TraceLogo : TraceClipart);
                try {
                    trace.RemoveBackground = true;
                } catch (Exception) {
                }
                try {
                    trace.DeleteOriginalObject = false;
                } catch (Exception) {
                }
                dynamic paths = trace.Finish();
                int n = paths != null ? (int)paths.Count : 0;
                if (n == 0) {
                    Program.Log("trace-empty");
                    return shape;
                }
                // A single path is used as is, while three paths, for example, become one group.
                dynamic polygon = n <= 1 ? paths.Item(1) : paths.Group();
                try {
                    polygon.Name = (string)shape.Name;
                } catch (Exception) {
                }
                try {
                    polygon.OrderFrontOf(shape);
                } catch (Exception) {
                }
                // The original is deleted only after its name and stacking order have been copied
                // from it.
                shape.Delete();
                return polygon;
            } catch (Exception e) {
                Program.Log("trace-failed " + e.GetType().Name + " 0x" + e.HResult.ToString("X8") + " " + e.Message);
                return shape;
            }
        }
    }
}
