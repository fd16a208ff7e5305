/*
 * Marks a poster element's area in CorelDRAW with a red outline rectangle and selects it as one
 * undoable step, and saves base64 PNG results into the working folder under unique names. ShowRect
 * finds the poster by id, clears earlier marks, then draws on the poster's layer, or on the active
 * layer if that one is locked.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElbeRa
{
    // CorelDRAW automation.
    internal sealed partial class CdrDoc
    {
        private object ShowRect(object doc, Dictionary<string, object> p)
        {
            dynamic app = App();
            step = "show";
            dynamic d = doc;
            dynamic poster = Find(d, (int)Json.Number(p, "id"));
            // Thrown before the command group opens, so no empty undo step is left behind.
            if (poster == null) throw new Exception("海报已被删除，请清空列表后重新识别");
            Dictionary<string, object> r = Json.Dict(p, "rect");
            double left = Json.Number(r, "left"), top = Json.Number(r, "top");
            double right = Json.Number(r, "right"), bottom = Json.Number(r, "bottom");

            d.BeginCommandGroup("图醒 · 查看元素范围");
            try
            {
                // Clearing old marks inside the same group lets one undo restore them.
                DeleteMarks(d);                                    // 换海报直接换位置
                dynamic layer = poster.Layer;
                if (!(bool)layer.Editable) layer = d.ActiveLayer;

                // Corner is (left, -bottom); rect 10,20,110,70 gives corner (10,-70), size 100×50.
                dynamic mark = layer.CreateRectangle2(left, -bottom, right - left, bottom - top);
                mark.Name = MarkName;
                try { mark.Fill.ApplyNoFill(); } catch (Exception) { }
                // Width scales with size but never drops below 0.5: 100+50 gives 0.375, so 0.5 is
                // used. If this fails, only the colour is set.
                try { mark.Outline.SetProperties(Math.Max(0.5, (right - left + bottom - top) / 400.0),
                             app.OutlineStyles.Item(3), app.CreateRGBColor(255, 40, 40)); }
                catch (Exception) { try { mark.Outline.Color.RGBAssign(255, 40, 40); } catch (Exception) { } }
                d.CreateSelection(mark);
                return true;
            }
            finally { d.EndCommandGroup(); }
        }

        // Writes the result image into the working folder and returns its file name.
        private object Stage(Dictionary<string, object> p)
        {
            string b64 = Json.String(p, "png");
            if (string.IsNullOrEmpty(b64)) throw new Exception("结果图片无效");
            // Format "N" gives 32 hex digits without dashes.
            string name = "part-" + Guid.NewGuid().ToString("N") + ".png";
            File.WriteAllBytes(Path.Combine(work, name), Convert.FromBase64String(b64));
            return name;
        }
    }
}
