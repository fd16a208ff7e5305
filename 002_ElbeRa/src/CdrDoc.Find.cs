/*
 * Resolves shapes in an open drawing by their stored StaticID, checking the current selection
 * before a recursive walk of every page and its groups. Shapes turns a request's "ids" list into
 * shape objects and fails the whole request on any missing id, while ExportArea turns a failed
 * export of an empty area into a blank image.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ElbeRa
{
    internal sealed partial class CdrDoc
    {
        // 先在当前选择中查找，再遍历所有页面 | Look in the current selection first, then through every page
        private static object Find(dynamic doc, int id)
        {
            // Any error while reading the selection is swallowed, so the page walk still runs.
            try
            {
                foreach (dynamic shape in doc.SelectionRange)
                    if ((int)shape.StaticID == id) return shape;
            }
            catch (Exception) { }
            foreach (dynamic page in doc.Pages)
            {
                dynamic found = FindIn(page.Shapes, id);
                if (found != null) return found;
            }
            return null;
        }

        // 递归查找，进入群组（类型 7） | Recursive search that descends into groups (type 7)
        private static object FindIn(dynamic shapes, int id)
        {
            foreach (dynamic shape in shapes)
            {
                if ((int)shape.StaticID == id) return shape;
                // Only groups are descended into, and the first match in page order wins.
                if ((int)shape.Type == GroupShape)
                {
                    dynamic found = FindIn(shape.Shapes, id);
                    if (found != null) return found;
                }
            }
            return null;
        }

        private List<object> Shapes(dynamic doc, Dictionary<string, object> p)
        {
            var list = new List<object>();
            foreach (int id in Json.Ints(p, "ids"))
            {
                dynamic shape = Find(doc, id);
                // One missing id aborts the whole list, so callers never receive a partial set.
                if (shape == null)
                {
                    Program.Log("shape-missing id=" + id);
                    throw new Exception("区域形状已被删除，请重新选择");
                }
                list.Add(shape);
            }
            return list;
        }

        // 导出失败且区域内无可见内容时写出空白图片 | Write a blank image when the export fails and the area has no visible content
        private void ExportArea(dynamic doc, string file, double l, double t, double r, double b, int w, int h)
        {
            try
            {
                Export(doc, file, l, t, r, b, w, h);
            }
            catch (COMException)
            {
                // A failure with visible content is rethrown with its original stack, and only an
                // empty area becomes a blank w by h image.
                if (HasVisibleContent(doc, l, t, r, b)) throw;
                Program.Log("export-empty: blank " + w + "x" + h);
                Blank(file, w, h);
            }
        }
    }
}
