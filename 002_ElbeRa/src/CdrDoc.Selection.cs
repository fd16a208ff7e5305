/*
 * Checks the open document's current selection, gathers each shape's StaticID and one bounding box
 * covering all of them, and returns these with the document key, canvas data and title in a
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace ElbeRa
{
    sealed partial class CdrDoc
    {
        /// 获取选中对象、记 STATIC_ID、得到包围盒。
        /// 未选中（或未画形状）时抛异常，提示去图上画。
        object Selection(dynamic doc)
        {
            // Sets the shared step field to this stage before any call below can throw.
            step = "selection";
            NotInFocusMode(doc);
            dynamic sel = doc.SelectionRange;
            int count = sel.Count;
            if (count == 0)
            {
                throw new Exception("请先在要修改的地方画一个形状（矩形、椭圆或手绘），并选中它");
            }
            var ids = new List<object>();
            // Starting at the opposite extremes lets the first shape set every edge.
            double lx = double.MaxValue, ty = double.MaxValue, rx = double.MinValue, by = double.MinValue;
            // Selection items are 1-based.
            for (int i = 1; i <= count; ++i)
            {
                dynamic sh = sel.Item(i);
                // A single bitmap aborts the whole selection.
                if (HasBitmap(sh)) throw new Exception("选中的是图片。请在图片上要修改的地方画一个矩形、椭圆或手绘形状，选中这个形状再生成");
                ids.Add((int)sh.StaticID);
                lx = Math.Min(lx, (double)sh.LeftX);
                rx = Math.Max(rx, (double)sh.RightX);
                // Y is negated so it grows downward: TopY 10 and BottomY 2 give ty -10, by -2,
                // height 8.
                ty = Math.Min(ty, -(double)sh.TopY);
                by = Math.Max(by, -(double)sh.BottomY);
            }
            // Rejects a box under 0.5 units in either dimension.
            if (rx - lx < 0.5 || by - ty < 0.5) throw new Exception("区域太小，请画大一点");
            var result = new Dictionary<string, object>();
            result.Add("doc", KeyOf(doc));
            result.Add("ids", ids.ToArray());
            result.Add("bounds", Rect(lx, ty, rx, by));
            result.Add("canvas", Canvas(doc, ids, lx, ty, rx, by));
            result.Add("title", (string)doc.Title);
            return result;
        }
    }
}
