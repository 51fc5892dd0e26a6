// Stand-in for the itext7 package (not served here): a laid-out element: its size, how it draws itself, and the spans a page break must
// not cut through (text lines, images).
using System.Collections.Generic;

namespace iText.Layout.Renderer
{
    internal abstract class Box
    {
        internal float Width { get; set; }

        internal float Height { get; set; }

        /// <summary>
        /// Space at the bottom that may hang over the end of a page.
        /// </summary>
        internal virtual float TrailingSpace => 0f;

        internal abstract void Draw(Painter painter, float x, float y);

        internal virtual void CollectAtoms(float y, List<Atom> atoms)
        {
        }
    }

    internal readonly struct Atom
    {
        internal Atom(float top, float bottom)
        {
            Top = top;
            Bottom = bottom;
        }

        internal float Top { get; }

        internal float Bottom { get; }
    }
}
