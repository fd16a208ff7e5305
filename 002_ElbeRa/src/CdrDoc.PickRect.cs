/*
 * Checks that exactly one rectangle is selected on a poster, then looks up the bitmap under its
 * centre. It labels the rectangle and returns that poster's info with the rectangle's bounds added
 * under "rect".
 */
using System;

namespace ElbeRa
{
    // CorelDRAW automation through late binding. Nothing here references a
    // CorelDRAW assembly: the Document / Selection objects are invoked through
    // dynamic dispatch.
    internal sealed partial class CdrDoc
    {
        // The selection must be exactly ONE rect sitting on a bitmap. Names the
        // rect, reads its bounds, looks up the bitmap under its centre and
        // returns that poster's info with the rect's bounds added as "rect".
        dynamic PickRect(dynamic doc)
        {
            step = "pick";
            NotInFocusMode(doc);
            dynamic sel = doc.SelectionRange;
            // Both an empty selection and a multi-shape selection fail here.
            if ((int)sel.Count != 1)
                throw new Exception(
                  "在海报上画一个矩形框住要拆出来的元素，只选中这个矩形，再点添加");
            dynamic shape = sel.Item(1);
            if (HasBitmap(shape))
                throw new Exception("选中的是图片。请在海报上画一个矩形框住元素，" +
                  "选中这个矩形再点添加");
            double left = shape.LeftX, right = shape.RightX;
            // Negating the y values flips the axis so that top is smaller than bottom; for
            // example, TopY 100 and BottomY 20 become -100 and -20.
            double top = -(double)shape.TopY, bottom = -(double)shape.BottomY;

            // The centre is computed on the flipped axis, so the lookup uses the same coordinates
            // as the returned rect.
            dynamic bitmap = BitmapAt(doc, (left + right) / 2.0, (top + bottom) / 2.0,
                (int)shape.StaticID);
            if (bitmap == null)
                throw new Exception("矩形底下没有找到海报图片：请把矩形画在海报上面");
            if ((int)shape.Type == 1)
                try { shape.Name = MarkName; } catch (Exception) { }
            dynamic info = PosterInfo(doc, bitmap);
            info["rect"] = Rect(left, top, right, bottom);
            return info;
        }
    }
}
