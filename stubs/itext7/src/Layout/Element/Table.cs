// Stand-in for the itext7 package (not served here): a table of cells laid out row by row; tables here always take the full available
// width, columns share it by the given percentages (normalised to their sum) or equally.
using System.Collections.Generic;
using iText.Layout.Properties;
using iText.Layout.Renderer;

namespace iText.Layout.Element
{
    public class Table : BlockElement<Table>, ILayoutable
    {
        private readonly List<Cell> _cells = new List<Cell>();

        private readonly float[] _relativeWidths;

        public Table(int numColumns)
        {
            _relativeWidths = new float[numColumns < 1 ? 1 : numColumns];
            for (int i = 0; i < _relativeWidths.Length; i++)
            {
                _relativeWidths[i] = 1f;
            }
        }

        public Table(UnitValue[] columnWidths)
        {
            _relativeWidths = new float[columnWidths.Length];
            for (int i = 0; i < columnWidths.Length; i++)
            {
                _relativeWidths[i] = columnWidths[i].Value;
            }
        }

        public Table AddCell(Cell cell)
        {
            _cells.Add(cell);
            return this;
        }

        public Table UseAllAvailableWidth()
        {
            return this;
        }

        Box ILayoutable.Layout(float width, Style parent)
        {
            Style style = parent.Derive(this);
            return BlockLayout.Decorate(this, width, BlockDefaults.Table, w => TableBox.Lay(_cells, _relativeWidths, w, style));
        }
    }
}
