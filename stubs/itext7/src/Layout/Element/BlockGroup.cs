// Stand-in for the itext7 package (not served here): a group of blocks stacked top down, as the HTML conversion makes for a list.
using System.Collections.Generic;
using iText.Layout.Renderer;

namespace iText.Layout.Element
{
    internal sealed class BlockGroup : BlockElement<BlockGroup>, ILayoutable
    {
        private readonly List<IElement> _children = new List<IElement>();

        internal void Add(IBlockElement element)
        {
            _children.Add(element);
        }

        Box ILayoutable.Layout(float width, Style parent)
        {
            Style style = parent.Derive(this);
            return BlockLayout.Decorate(this, width, BlockDefaults.Group, w => StackBox.Of(_children, w, style));
        }
    }
}
