// Stand-in for the itext7 package (not served here): the grid of a table: cells go left to right (column spans respected) and
// start a new row when the current one has no room left; a row is as tall as its tallest cell
// and every cell is stretched to its row.
using System.Collections.Generic;
using iText.Layout.Element;

namespace iText.Layout.Renderer
{
    internal sealed class TableBox : Box
    {
        private readonly List<(Box Box, float X, float Y)> _cells = new List<(Box, float, float)>();

        internal static TableBox Lay(IReadOnlyList<Cell> cells, float[] relativeWidths, float width, Style style)
        {
            int columns = relativeWidths.Length;
            float sum = 0f;
            foreach (float w in relativeWidths)
            {
                sum += w;
            }

            float[] colX = new float[columns + 1];
            for (int i = 0; i < columns; i++)
            {
                colX[i + 1] = colX[i] + width * relativeWidths[i] / sum;
            }

            // Lay the cells out row by row.
            List<List<(Box Box, float X)>> rows = new List<List<(Box, float)>>();
            int col = columns;
            foreach (Cell cell in cells)
            {
                int span = cell.Colspan > columns ? columns : cell.Colspan;
                if (col + span > columns)
                {
                    rows.Add(new List<(Box, float)>());
                    col = 0;
                }

                rows[rows.Count - 1].Add((LayoutEngine.Layout(cell, colX[col + span] - colX[col], style), colX[col]));
                col += span;
            }

            TableBox table = new TableBox { Width = width };
            foreach (List<(Box Box, float X)> row in rows)
            {
                float height = 0f;
                foreach ((Box box, _) in row)
                {
                    height = System.Math.Max(height, box.Height);
                }

                foreach ((Box box, float x) in row)
                {
                    box.Height = height;
                    table._cells.Add((box, x, table.Height));
                }

                table.Height += height;
            }

            return table;
        }

        internal override void Draw(Painter painter, float x, float y)
        {
            foreach ((Box box, float cx, float cy) in _cells)
            {
                box.Draw(painter, x + cx, y + cy);
            }
        }

        internal override void CollectAtoms(float y, List<Atom> atoms)
        {
            foreach ((Box box, _, float cy) in _cells)
            {
                box.CollectAtoms(y + cy, atoms);
            }
        }
    }
}
