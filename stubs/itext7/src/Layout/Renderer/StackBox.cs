// Stand-in for the itext7 package (not served here): boxes stacked top down.
using System.Collections.Generic;
using iText.Layout.Element;

namespace iText.Layout.Renderer
{
    internal sealed class StackBox : Box
    {
        private readonly List<(Box Box, float Y)> _children = new List<(Box, float)>();

        internal static StackBox Of(IEnumerable<IElement> elements, float width, Style style)
        {
            StackBox stack = new StackBox { Width = width };
            float y = 0f;
            foreach (IElement element in elements)
            {
                Box box = LayoutEngine.Layout(element, width, style);
                stack._children.Add((box, y));
                y += box.Height;
            }

            stack.Height = y;
            return stack;
        }

        internal override void Draw(Painter painter, float x, float y)
        {
            foreach ((Box box, float dy) in _children)
            {
                box.Draw(painter, x, y + dy);
            }
        }

        internal override void CollectAtoms(float y, List<Atom> atoms)
        {
            foreach ((Box box, float dy) in _children)
            {
                box.CollectAtoms(y + dy, atoms);
            }
        }
    }

    internal static class LayoutEngine
    {
        internal static Box Layout(IElement element, float width, Style style)
        {
            return ((ILayoutable)element).Layout(width, style);
        }
    }
}
