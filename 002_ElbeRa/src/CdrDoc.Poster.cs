/*
 * Picks the shape to treat as the poster, either by the requested id or from a single selected
 * shape, and passes it to PosterInfo; any other selection throws with a message for the user.
 */
using System;
using System.Collections.Generic;

namespace ElbeRa {
    sealed partial class CdrDoc {
        object Poster(dynamic doc, Dictionary<string, object> p) {
            step = "poster";
            NotInFocusMode(doc);
            // 一 海报参数直接点名而来
            if (Json.Value(p, "id") != null) {
                var shape = Find(doc, (int)Json.Number(p, "id"));
                if (shape == null) throw new Exception("要拆分的海报已被删除，请清空列表后重新选中海报");
                return PosterInfo(doc, shape);
            }
            // 二 交互方式：看当前选中的那张海报
            dynamic sel = doc.SelectionRange;
            int n = sel.Count;
            if (n == 0) throw new Exception("请先选中要拆分的海报图片");
            if (n == 1) {
                dynamic shape = sel.Item(1);
                if ((int)shape.Type == BitmapShape) return PosterInfo(doc, shape);                      // 位图
                // Centre of the selection's bounds, e.g. TopY 10 and BottomY 4 give cy -7, passed
                // with its StaticID to BitmapAt.
                double cx = ((double)shape.LeftX + (double)shape.RightX) / 2;
                double cy = -((double)shape.TopY + (double)shape.BottomY) / 2;                 // CDR 的 Y 朝上
                dynamic bmp = BitmapAt(doc, cx, cy, (int)shape.StaticID);
                if (bmp != null) return PosterInfo(doc, bmp);
                // A group is used itself only when no bitmap lies under it.
                if ((int)shape.Type == GroupShape) return PosterInfo(doc, shape);
            }
            // Reached for several shapes, or one matching none of the cases above.
            throw new Exception("请只选中一张海报图片（矢量海报可以先转换为位图）");
        }
    }
}
