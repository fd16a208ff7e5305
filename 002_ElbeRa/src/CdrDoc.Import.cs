/*
 * Decodes a Base64 picture from the parameters into a uniquely named temporary PNG, then imports
 * that file onto a layer and returns the application's active shape; SavePng supplies the path
 * Import needs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElbeRa {
    internal sealed partial class CdrDoc {
        private string SavePng(Dictionary<string, object> p) {
            string base64 = Json.String(p, "png");
            if (string.IsNullOrEmpty(base64)) throw new Exception("结果图片无效");
            // The GUID keeps repeated saves from overwriting earlier files.
            string file = Path.Combine(Path.GetTempPath(), "elbera-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(file, Convert.FromBase64String(base64));
            return file;
        }

        private dynamic Import(dynamic layer, string file) {
            dynamic app = App();
            step = "import";
            dynamic shape = layer.ImportEx(file, AutoSense, app.CreateStructImportOptions());
            shape.Finish();
            // The result is reread from ActiveShape after Finish, and null counts as a failed
            // import.
            shape = app.ActiveShape;
            if (shape == null) throw new Exception("CorelDRAW 未能导入结果图片");
            return shape;
        }
    }
}
