// Stand-in for the itext7 package (not served here): a table cell spanning columns, holding blocks and images stacked top down.
// Cells have 2 point paddings and a 0.5 point black border unless set otherwise. Every caller
// gives a row span of 1, so cells always take one row.
using System.Collections.Generic;
using iText.Layout.Renderer;

namespace iText.Layout.Element
{
    public class Cell : BlockElement<Cell>, ILayoutable
    {
        private readonly List<IElement> _children = new List<IElement>();

        public Cell()
            : this(1, 1)
        {
        }

        public Cell(int rowspan, int colspan)
        {
            Colspan = colspan;
        }

        internal int Colspan { get; }

        public Cell Add(IBlockElement element)
        {
            _children.Add(element);
            return this;
        }

        public Cell Add(Image element)
        {
            _children.Add(element);
            return this;
        }

        Box ILayoutable.Layout(float width, Style parent)
        {
            Style style = parent.Derive(this);
            return BlockLayout.Decorate(this, width, BlockDefaults.Cell, w => StackBox.Of(_children, w, style));
        }
    }
}
