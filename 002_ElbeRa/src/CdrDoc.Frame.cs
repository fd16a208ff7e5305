/*
 * Builds a dictionary describing the working frame of an open drawing. If exactly one shape is
 * selected, it holds that shape's static id and bounds with frame "shape". Otherwise it holds the
 * active page's extents, an empty id list and frame "page". Both cases add the document key and
 * title.
 */
using System;
using System.Collections.Generic;

namespace ElbeRa
{
    internal sealed partial class CdrDoc
    {
        private object Frame(dynamic doc)
        {
            this.step = "frame";
            NotInFocusMode(doc);
            dynamic selection = doc.SelectionRange;
            // Zero or several selected shapes both fall through to the page frame.
            if ((int)selection.Count == 1)
            {
                dynamic shape = selection.Item(1);
                var info = new Dictionary<string, object>();
                info.Add("doc", this.KeyOf(doc));
                info.Add("ids", new object[] {
                    (int)shape.StaticID
                });
                info.Add("bounds", BoxOf(shape));
                info.Add("frame", "shape");
                info.Add("title", (string)doc.Title);
                return info;
            }

            double left;
            double top;
            double right;
            double bottom;
            dynamic page = doc.ActivePage;
            try
            {
                left = (double)page.LeftX;
                right = (double)page.RightX;
                // Y values are negated, so TopY 11 gives top -11.
                top = -(double)page.TopY;
                bottom = -(double)page.BottomY;
            }
            catch (Exception)
            {
                // If reading the page edges throws, the page is taken as anchored at the origin:
                // width 8.5 and height 11 give left 0, right 8.5, top -11, bottom 0.
                double width = (double)page.SizeWidth;
                double height = (double)page.SizeHeight;
                left = 0.0;
                right = width;
                top = -height;
                bottom = 0.0;
            }

            var result = new Dictionary<string, object>();
            result.Add("doc", this.KeyOf(doc));
            // An empty ids array marks that no single shape defines the frame.
            result.Add("ids", new object[0]);
            result.Add("bounds", Rect(left, top, right, bottom));
            result.Add("frame", "page");
            result.Add("title", (string)doc.Title);
            return result;
        }
    }
}
