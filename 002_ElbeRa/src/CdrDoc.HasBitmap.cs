/*
 * Checks a late-bound shape's type code, recursing through group members depth-first and stopping
 * at the first bitmap.
 */
namespace ElbeRa
{
    internal sealed partial class CdrDoc
    {
        // True if this shape (recursively) contains a bitmap/image.
        static bool HasBitmap(dynamic s)
        {
            int t = (int)s.Type;
            if (t == BitmapShape) return true;
            if (t == GroupShape)
                foreach (dynamic c in s.Shapes) if (HasBitmap(c)) return true;
            // Other shape types, and groups without bitmaps (including empty ones), yield false.
            return false;
        }
    }
}
