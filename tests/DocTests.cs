using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using CorelDRAW;
using Color = System.Drawing.Color;
using Xunit;

namespace ElbeRa.Tests
{
    // CdrDoc's actions, run as Panel runs them, against the CorelDRAW stand-in's Application in the
    // field where App() keeps a connected application (Mono has no COM to reach one).
    sealed class Drawing
    {
        public readonly CorelDRAW.Application App = new CorelDRAW.Application();
        public readonly Document Doc;
        /// <summary>
        /// Output folder handed to CdrDoc; the GUID keeps each Drawing's folder apart, and Picture
        /// and the part-* check read from it.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "elbera-work-" + Guid.NewGuid().ToString("N"));
        readonly CdrDoc cdr;

        public Drawing()
        {
            Doc = App.CreateDocument(200, 100);
            cdr = new CdrDoc(Path.Combine(PanelRun.Dir, "CorelDRW.exe"), Process.GetCurrentProcess().Id, Work);
            // The private field must be named "app": if it is renamed, GetField returns null and
            // SetValue throws NullReferenceException, so every test fails in this constructor.
            typeof(CdrDoc).GetField("app", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cdr, App);
        }

        public dynamic Run(string action, object payload = null)
        {
            // The payload goes through Json.Encode and back through Json.Object, so Execute
            // receives a parsed object; a missing payload becomes an empty object.
            // GetAwaiter().GetResult() blocks on the task and rethrows the action's own exception
            // rather than an AggregateException, which lets Error read its message.
            return cdr.Execute(action, Json.Object(Json.Encode(payload ?? new { }))).GetAwaiter().GetResult();
        }

        public string Error(string action, object payload = null)
        {
            // Any exception type counts; only the message is returned, for comparison with the
            // user-facing wording.
            return Assert.ThrowsAny<Exception>(() => Run(action, payload)).Message;
        }

        // A bitmap of the given colours side by side, imported as the stand-in does, then placed.
        public CorelDRAW.Shape Image(double left, double bottom, double width, double height, params Color[] colours)
        {
            var file = Png(colours);
            Doc.ActiveLayer.ImportEx(file, 0, null).Finish();
            // Relies on the imported bitmap becoming App.ActiveShape; SetBoundingBox then sizes
            // it, so Image(5, 10, 40, 20) spans x 5 to 45 and y 10 to 30, as
            // ReplaceSwapsTheImageInPlace checks.
            App.ActiveShape.SetBoundingBox(left, bottom, width, height, false);
            return App.ActiveShape;
        }

        public CorelDRAW.Shape Rect(double left, double bottom, double width, double height, bool select = true)
        {
            // CreateRectangle2 takes left, bottom, width and height, so Rect(10, 20, 30, 40)
            // covers x 10 to 40 and y 20 to 60.
            var s = Doc.ActiveLayer.CreateRectangle2(left, bottom, width, height);
            // Passing select as false adds the shape without calling CreateSelection;
            // TraceSelectionTurnsBitmapsIntoVectors uses this before building its own range.
            if (select) s.CreateSelection();
            return s;
        }

        public static string Png(params Color[] colours)
        {
            var file = Path.Combine(Path.GetTempPath(), "elbera-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new System.Drawing.Bitmap(20 * colours.Length, 20))
            {
                // Each colour gets a column 20 pixels wide, with x / 20 picking the index: for
                // Red, Blue, pixels 0 to 19 are red and 20 to 39 are blue. With no colours the
                // width is zero, which the Bitmap constructor rejects with ArgumentException.
                for (int x = 0; x < bmp.Width; x++) for (int y = 0; y < bmp.Height; y++) bmp.SetPixel(x, y, colours[x / 20]);
                bmp.Save(file);
            }
            return file;
        }

        /// <summary>
        /// PNG bytes as base64, the form the png field of the place, replace and stage payloads
        /// takes.
        /// </summary>
        public static string Base64(params Color[] colours) { return Convert.ToBase64String(File.ReadAllBytes(Png(colours))); }

        /// <summary>
        /// Only the file name of the returned url is used, so the file must exist in Work under
        /// that name.
        /// </summary>
        public System.Drawing.Bitmap Picture(object url) { return new System.Drawing.Bitmap(Path.Combine(Work, Path.GetFileName((string)url))); }

        public IEnumerable<CorelDRAW.Shape> Shapes { get { return Doc.ActivePage.Shapes.Cast<CorelDRAW.Shape>(); } }
    }

    public class DocTests
    {
        /// <summary>
        /// Answers are compared as Json.Encode strings, so the field order left, top, right, bottom
        /// must match the order the actions write.
        /// </summary>
        static object Box(double left, double top, double right, double bottom) { return new { left, top, right, bottom }; }
        static readonly Color Red = Color.FromArgb(255, 0, 0), Blue = Color.FromArgb(0, 0, 255);

        [Fact]
        public void InfoGivesTheHostVersion()
        {
            Assert.Equal("24.0", new Drawing().Run("info")["version"]);
        }

        [Fact]
        public void SelectionGivesIdsBoundsAndCanvas()
        {
            var d = new Drawing();
            d.Image(0, 0, 100, 80, Red);
            var r = d.Rect(10, 20, 30, 40);
            var sel = d.Run("selection");
            // Only the rectangle is selected, so ids holds its id alone even though the bitmap
            // lies beneath it.
            Assert.Equal(new object[] { r.StaticID }, sel["ids"]);
            // Rect(10, 20, 30, 40) spans y 20 to 60, which the answer gives as top -60 and bottom
            // -20.
            Assert.Equal(Json.Encode(Box(10, -60, 40, -20)), Json.Encode(sel["bounds"]));
            // The canvas matches the 100 by 80 bitmap's box, not the 200 by 100 page.
            Assert.Equal(Json.Encode(Box(0, -80, 100, 0)), Json.Encode(sel["canvas"]));
            Assert.StartsWith("d", (string)sel["doc"]);
        }

        [Fact]
        public void SelectionRefusesNothingABitmapAndATinyRegion()
        {
            var d = new Drawing();
            // With nothing selected, the action throws the prompt to draw and select a shape
            // first.
            Assert.Equal("请先在要修改的地方画一个形状（矩形、椭圆或手绘），并选中它", d.Error("selection"));
            d.Image(0, 0, 50, 50, Red).CreateSelection();
            // A selected bitmap is refused with a message that opens by saying an image is
            // selected.
            Assert.StartsWith("选中的是图片", d.Error("selection"));
            // A region 0.2 units wide is refused as too small, even though it is 30 high.
            d.Rect(0, 0, 0.2, 30);
            Assert.Equal("区域太小，请画大一点", d.Error("selection"));
        }

        [Fact]
        public void FrameIsTheOneSelectedShapeOrThePage()
        {
            var d = new Drawing();
            d.Rect(10, 20, 30, 40);
            Assert.Equal("shape", d.Run("frame")["frame"]);
            d.Doc.ClearSelection();
            // After ClearSelection the frame falls back to the whole page, whose 200 by 100 box
            // reads as top -100.
            var page = d.Run("frame");
            Assert.Equal("page", page["frame"]);
            Assert.Equal(Json.Encode(Box(0, -100, 200, 0)), Json.Encode(page["bounds"]));
        }

        [Fact]
        public void RenderHidesTheRegionAndMasksIt()
        {
            var d = new Drawing();
            d.Image(0, 0, 100, 100, Blue);
            var r = d.Rect(25, 25, 50, 50);
            // The red fill lets the area image show whether the rectangle was drawn over the blue
            // bitmap.
            r.Fill.ApplyUniformFill(d.App.CreateRGBColor(255, 0, 0));
            var key = d.Run("selection")["doc"];
            // The rect covers the 100 by 100 bitmap at one pixel per unit, so pixel (50, 50) lies
            // in the middle of the rectangle.
            var outp = d.Run("render", new { doc = key, ids = new[] { r.StaticID }, rect = Box(0, -100, 100, 0), w = 100, h = 100 });
            using (var area = d.Picture(outp["area"]))
            using (var mask = d.Picture(outp["mask"]))
            {
                // Blue here shows the selected shape was left out of the area image, while the
                // mask marks it black and a point outside it, (5, 5), white.
                Assert.Equal(Blue.ToArgb(), area.GetPixel(50, 50).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), mask.GetPixel(50, 50).ToArgb());
                Assert.Equal(Color.White.ToArgb(), mask.GetPixel(5, 5).ToArgb());
            }
            // Afterwards the rectangle is visible again and no extra document is left open.
            Assert.True(r.Visible);
            Assert.Equal(1, d.App.Documents.Count);
            // A shape hidden before stays hidden; an area left empty, with content elsewhere on
            // the page, gives a blank image.
            var hidden = d.Rect(150, 25, 50, 50);
            var lone = d.Rect(120, 25, 20, 50);
            hidden.Visible = false;
            // The rect from x 110 to 200 at w 90 gives one pixel per unit, so pixel x 20 is page x
            // 130, inside lone.
            outp = d.Run("render", new { doc = key, ids = new[] { hidden.StaticID, lone.StaticID }, rect = Box(110, -100, 200, 0), w = 90, h = 100 });
            using (var area = d.Picture(outp["area"]))
                Assert.Equal(Color.White.ToArgb(), area.GetPixel(20, 50).ToArgb());
            Assert.False(hidden.Visible);
            // Only the shape that was visible before the render is shown again.
            Assert.True(lone.Visible);
            // Width 8 and height 4097 are both refused with the invalid-frame message, while the
            // earlier calls accepted 90 and 100.
            Assert.Equal("取景范围无效", d.Error("render", new { doc = key, ids = new[] { r.StaticID }, rect = Box(0, -100, 100, 0), w = 8, h = 100 }));
            Assert.Equal("取景范围无效", d.Error("render", new { doc = key, ids = new[] { r.StaticID }, rect = Box(0, -100, 100, 0), w = 100, h = 4097 }));
        }

        [Fact]
        public void PlacePutsTheResultIntoTheRegionAndHidesSourcesOnlyWhenAsked()
        {
            var d = new Drawing();
            var r = d.Rect(10, 20, 30, 40);
            var key = d.Run("selection")["doc"];
            // hide given as the string "true" leaves the source visible; only the JSON boolean in
            // the next call hides it.
            var placed = d.Run("place", new { doc = key, ids = new[] { r.StaticID }, rect = Box(10, -60, 40, -20), png = Drawing.Base64(Red), hide = "true" });
            var bmp = d.Shapes.Single(s => s.StaticID == (int)placed["id"]);
            // Type 5 and bounds 10, 20 to 40, 60 put the placed shape exactly over the rectangle's
            // box.
            Assert.Equal(new[] { 5.0, 10, 20, 40, 60 }, new[] { bmp.Type, bmp.LeftX, bmp.BottomY, bmp.RightX, bmp.TopY });
            Assert.Equal("图醒结果", bmp.Name);
            Assert.True(r.Visible);
            d.Run("place", new { doc = key, ids = new[] { r.StaticID }, rect = Box(10, -60, 40, -20), png = Drawing.Base64(Red), hide = true });
            Assert.False(r.Visible);
        }

        [Fact]
        public void ReplaceSwapsTheImageInPlace()
        {
            var d = new Drawing();
            var old = d.Image(5, 10, 40, 20, Red);
            old.Name = "方案一";
            var key = d.Run("frame")["doc"];
            // replace answers the new shape's id; Single shows the old bitmap is gone, and the new
            // one keeps the box x 5 to 45, y 10 to 30 and the old name.
            var id = (int)d.Run("replace", new { doc = key, id = old.StaticID, png = Drawing.Base64(Blue) })["id"];
            var now = d.Shapes.Single();
            Assert.Equal(new[] { (double)id, 5, 10, 45, 30 }, new[] { now.StaticID, now.LeftX, now.BottomY, now.RightX, now.TopY });
            Assert.Equal("方案一", now.Name);
        }

        [Fact]
        public void PosterAndPosterRender()
        {
            var d = new Drawing();
            // Red fills the left half of the bitmap and blue the right half.
            var poster = d.Image(0, 0, 100, 50, Red, Blue);
            poster.CreateSelection();
            var info = d.Run("poster");
            Assert.Equal(poster.StaticID, info["id"]);
            Assert.Equal(true, info["bitmap"]);
            // 1536 by 768 keeps the 2:1 ratio of the 100 by 50 bitmap.
            Assert.Equal(new object[] { 1536, 768 }, info["px"]);
            // At 200 by 100 pixels, x 50 falls in the red half and x 150 in the blue half.
            var outp = d.Run("posterRender", new { doc = info["doc"], id = poster.StaticID, w = 200, h = 100 });
            using (var png = d.Picture(outp["url"]))
            {
                Assert.Equal(new[] { 200, 100 }, new[] { (int)png.Width, (int)png.Height });
                Assert.Equal(Red.ToArgb(), png.GetPixel(50, 50).ToArgb());
                Assert.Equal(Blue.ToArgb(), png.GetPixel(150, 50).ToArgb());
            }
        }

        [Fact]
        public void PickShowAndClearElementRectangles()
        {
            var d = new Drawing();
            var poster = d.Image(0, 0, 100, 50, Red);
            var r = d.Rect(10, 10, 20, 20);
            // With only the rectangle selected, pickRect answers the bitmap beneath it as the
            // poster, gives the rectangle's box (y 10 to 30, read as top -30 and bottom -10) and
            // renames the rectangle with a fixed label.
            var info = d.Run("pickRect");
            Assert.Equal(poster.StaticID, info["id"]);
            Assert.Equal(Json.Encode(Box(10, -30, 30, -10)), Json.Encode(info["rect"]));
            Assert.Equal("privevan · 元素范围", r.Name);
            // Top -40 and bottom -20 become a mark spanning y 20 to 40, which ends up as the
            // page's last shape.
            Assert.Equal(true, d.Run("showRect", new { doc = info["doc"], id = poster.StaticID, rect = Box(50, -40, 90, -20) }));
            var mark = d.Shapes.Last();
            Assert.Equal(new[] { 50.0, 20, 90, 40 }, new[] { mark.LeftX, mark.BottomY, mark.RightX, mark.TopY });
            Assert.Equal(true, d.Run("clearMarks"));
            // clearMarks removes both the renamed picked rectangle and the mark, leaving only the
            // bitmap.
            Assert.Equal(new[] { poster }, d.Shapes);
        }

        [Fact]
        public void StageThenPlaceSplitRebuildsThePartsAboveThePoster()
        {
            var d = new Drawing();
            var poster = d.Image(0, 0, 100, 50, Red);
            var key = d.Run("frame")["doc"];
            // stage answers a file value, which placeSplit takes back in the file field of each
            // part.
            var a = d.Run("stage", new { png = Drawing.Base64(Blue) });
            var b = d.Run("stage", new { png = Drawing.Base64(Red) });
            var first = d.Run("placeSplit", new { doc = key, id = poster.StaticID, parts = new[] {
                new { file = a, name = "标题", rect = Box(0, -50, 50, 0) }, new { file = b, name = "人物", rect = Box(50, -50, 100, -25) } } })["id"];
            // The parts follow the poster in the order given and are named from their name fields;
            // the poster itself keeps an empty name.
            Assert.Equal(new[] { "", "标题", "人物" }, d.Shapes.Select(s => s.Name));
            Assert.Equal(first, d.Shapes.ElementAt(1).StaticID);
            Assert.False(poster.Visible);
            // No part-* file remains in Work once placeSplit has run.
            Assert.Empty(Directory.GetFiles(d.Work, "part-*"));
            // A file value of "../x.png" is answered with the message that the result image is
            // missing.
            Assert.Equal("结果图片丢失，请重试", d.Error("placeSplit", new { doc = key, id = poster.StaticID, parts = new[] { new { file = "../x.png", rect = Box(0, -1, 1, 0) } } }));
        }

        [Fact]
        public void TraceSelectionTurnsBitmapsIntoVectors()
        {
            var d = new Drawing();
            var bmp = d.Image(0, 0, 100, 50, Red, Blue);
            bmp.Name = "logo";
            var rect = d.Rect(0, 0, 10, 10, false);
            var both = d.App.CreateShapeRange();
            both.Add(bmp);
            both.Add(rect);
            both.CreateSelection();
            // The bitmap is traced and the plain rectangle is skipped, and the counts report
            // exactly that.
            var counts = d.Run("traceSelection");
            Assert.Equal(Json.Encode(new { done = 1, skipped = 1, failed = 0 }), Json.Encode(counts));
            // The trace leaves a group of type 7 that takes the bitmap's name and holds two
            // shapes, and the bitmap itself is removed.
            var group = d.Shapes.Single(s => s.Type == 7);
            Assert.Equal("logo", group.Name);
            Assert.Equal(2, group.Shapes.Count);
            Assert.DoesNotContain(bmp, d.Shapes);
        }

        [Fact]
        public void ClosedDocumentFocusModeAndUnknownActionsStop()
        {
            var d = new Drawing();
            var r = d.Rect(10, 20, 30, 40);
            var key = d.Run("selection")["doc"];
            d.Doc.Close();
            // The key saved before Close no longer finds its document, so place answers that the
            // original document is closed.
            Assert.Equal("原文档已关闭，请从任务记录保存结果图片", d.Error("place", new { doc = key, ids = new[] { r.StaticID }, rect = Box(10, -60, 40, -20), png = Drawing.Base64(Red) }));
            // With no document open, selection asks the user to open or create one.
            Assert.Equal("请先打开或新建一个 CorelDRAW 文档", d.Error("selection"));
            d.App.CreateDocument();
            var doc = d.App.ActiveDocument;
            doc.ActiveLayer.CreateRectangle2(0, 0, 10, 10).CreateSelection();
            var group = doc.SelectionRange.Group();
            group.Shapes.Item(1).Delete();
            // After a member of the new group is deleted, selection is expected to answer with the
            // focus-mode message.
            Assert.StartsWith("CorelDRAW 正处在焦点模式", d.Error("selection"));
            // An action name CdrDoc does not know is echoed back in the unknown-action message.
            Assert.Equal("未知操作：explode", d.Error("explode"));
        }

        [Fact]
        public void ComErrorsAreWordedForTheUser()
        {
            // Friendly is private and static and is reached by reflection; if it is renamed,
            // GetMethod returns null and the Invoke below throws.
            var friendly = typeof(CdrDoc).GetMethod("Friendly", BindingFlags.NonPublic | BindingFlags.Static);
            // COMException(message, code) sets HResult to code; the unchecked casts give each code
            // in its negative int form.
            Func<int, string> word = code => ((Exception)friendly.Invoke(null, new object[] { new System.Runtime.InteropServices.COMException("raw", code) })).Message;
            Assert.StartsWith("CorelDRAW 正忙", word(unchecked((int)0x80010001)));
            Assert.StartsWith("CorelDRAW 正忙", word(unchecked((int)0x8001010A)));
            Assert.StartsWith("与 CorelDRAW 的连接已断开", word(unchecked((int)0x800706BA)));
            Assert.StartsWith("与 CorelDRAW 的连接已断开", word(unchecked((int)0x80010108)));
            // The first two codes give the busy wording and the next two the lost-connection
            // wording; any other code gives the failure prefix followed by the raw message.
            Assert.Equal("CorelDRAW 未能完成操作：raw", word(unchecked((int)0x80004005)));
        }
    }
}
