/*
 * Helpers that act on drawing shapes through late-bound COM calls: they recolour shapes, read or
 * force visibility, re-read a document's shapes, and build output paths in the work directory.
 * Each COM call is wrapped on its own, so one failing shape or property does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElbeRa
{
    internal sealed partial class CdrDoc
    {
        /// <summary>
        /// A group shape is not painted itself; each of its children is painted instead,
        /// recursively.
        /// </summary>
        private static void Blacken(dynamic s, dynamic black)
        {
            if ((int)s.Type == GroupShape)
            {
                foreach (dynamic child in s.Shapes)
                {
                    Blacken(child, black);
                }
                return;
            }
            try { s.Fill.ApplyUniformFill(black); }
            catch (Exception) { }
            try { s.Outline.SetNoOutline(); }
            catch (Exception) { }
            try { s.Transparency.ApplyNoTransparency(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Earlier files of this kind are deleted first, and a file that fails to delete is left in
        /// place. The tick count keeps the new name unique.
        /// </summary>
        private string WorkFile(string kind)
        {
            foreach (string old in Directory.GetFiles(work, kind + "-*.png"))
            {
                try { File.Delete(old); }
                catch (Exception) { }
            }
            return Path.Combine(work, kind + "-" + DateTime.Now.Ticks + ".png");
        }

        /// <summary>
        /// A failed read counts as hidden.
        /// </summary>
        private static bool IsVisible(dynamic s)
        {
            try { return s.Visible; }
            catch (Exception e) { Program.Log("visible-read-failed " + e.Message); return false; }
        }

        /// <summary>
        /// On failure the caller keeps the previous list.
        /// </summary>
        private List<dynamic> Refetch(dynamic doc, Dictionary<string, dynamic> p, List<dynamic> old)
        {
            try { return Shapes(doc, p); }
            catch (Exception e) { Program.Log("refetch-failed " + e.Message); return old; }
        }

        private static void Show(List<dynamic> shapes)
        {
            foreach (dynamic s in shapes)
            {
                // Visible is written only when it is false.
                try { if (!s.Visible) s.Visible = true; }
                catch (Exception) { }
            }
        }
    }
}
