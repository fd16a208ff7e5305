/*
 * Swaps an image in place: it finds the old shape by id, saves the new PNG, imports it into the
 * old shape's layer inside one command group, copies bounds, name and stacking, then deletes the
 * old shape and returns the new id.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElbeRa
{
  // CorelDRAW 脚本执行：用新生成的 PNG 就地替换文档中的图片。
  internal sealed partial class CdrDoc
  {
    // p: 替换参数：id（原图 StaticID）, name（新图名，可空）, label（命令组标签，可空），
    // 其余字段由 SavePng 读取落盘
    private object Replace(dynamic doc, Dictionary<string, object> p)
    {
      dynamic original = Find(doc, (int)Json.Number(p, "id"));
      if (original == null) throw new Exception("生成的图片已被删除");

      // 记下原图边界（世界坐标）—— 新图按此摆放
      double left = original.LeftX, right = original.RightX, top = original.TopY, bottom = original.BottomY;
      string name = Json.String(p, "name");
      string img = SavePng(p);

      // 一条命令组：就地置入 → 放到原图同层 → 摆放 → 删原图
      doc.BeginCommandGroup("图醒 · " + (Json.String(p, "label") ?? "换方案"));
      try
      {
        // 置入 PNG 到原图所在图层
        dynamic newShape = Import(original.Layer, img);
        step = "position";
        // Width and height come from the saved edges, e.g. left 10 and right 40 give width 30.
        newShape.SetBoundingBox(left, bottom, right - left, top - bottom, false);
        // 新图名：用传入名，缺省沿用原图名
        try { newShape.Name = (name != null) ? name : (string)original.Name; } catch { }
        // 叠放次序：置于原图之前
        try { newShape.OrderFrontOf(original); } catch { }
        // The delete comes after OrderFrontOf, which needs the old shape as its reference.
        original.Delete();                       // 删原图
        try { newShape.CreateSelection(); } catch { }   // 新图置回选中
        return new Dictionary<string, object> { { "id", (int)newShape.StaticID } };
      }
      finally
      {
        // Runs even if the import fails, so the group is always closed and the temporary PNG
        // removed.
        doc.EndCommandGroup();
        try { File.Delete(img); } catch { }
      }
    }
  }
}
