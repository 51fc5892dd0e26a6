// Stand-in for the itext7 package (not served here): the grid of a table: cells go left to right into the next free slots (row and column
// spans respected), a row is as tall as its tallest cell and every cell is stretched to its rows.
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

            // Place the cells on the grid.
            List<bool[]> taken = new List<bool[]>();
            List<(Cell Cell, int Row, int Col, int Rows, int Cols)> placed = new List<(Cell, int, int, int, int)>();
            int row = 0;
            int col = 0;
            foreach (Cell cell in cells)
            {
                int span = cell.Colspan > columns ? columns : cell.Colspan;
                while (true)
                {
                    if (col + span > columns)
                    {
                        row++;
                        col = 0;
                        continue;
                    }

                    if (IsTaken(taken, row, col, span))
                    {
                        col++;
                        continue;
                    }

                    break;
                }

                for (int r = row; r < row + cell.Rowspan; r++)
                {
                    while (taken.Count <= r)
                    {
                        taken.Add(new bool[columns]);
                    }

                    for (int c = col; c < col + span; c++)
                    {
                        taken[r][c] = true;
                    }
                }

                placed.Add((cell, row, col, cell.Rowspan, span));
                col += span;
            }

            // Lay out the cells and size the rows.
            float[] rowHeights = new float[taken.Count];
            List<Box> boxes = new List<Box>();
            foreach ((Cell cell, int r, int c, int rows, int cols) in placed)
            {
                Box box = LayoutEngine.Layout(cell, colX[c + cols] - colX[c], style);
                boxes.Add(box);
                if (rows == 1)
                {
                    rowHeights[r] = System.Math.Max(rowHeights[r], box.Height);
                }
            }

            for (int i = 0; i < placed.Count; i++)
            {
                (_, int r, _, int rows, _) = placed[i];
                if (rows > 1)
                {
                    float spanned = 0f;
                    for (int k = r; k < r + rows; k++)
                    {
                        spanned += rowHeights[k];
                    }

                    if (boxes[i].Height > spanned)
                    {
                        rowHeights[r + rows - 1] += boxes[i].Height - spanned;
                    }
                }
            }

            float[] rowY = new float[rowHeights.Length + 1];
            for (int i = 0; i < rowHeights.Length; i++)
            {
                rowY[i + 1] = rowY[i] + rowHeights[i];
            }

            TableBox table = new TableBox { Width = width, Height = rowY[rowHeights.Length] };
            for (int i = 0; i < placed.Count; i++)
            {
                (_, int r, int c, int rows, _) = placed[i];
                boxes[i].StretchTo(rowY[r + rows] - rowY[r]);
                table._cells.Add((boxes[i], colX[c], rowY[r]));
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

        private static bool IsTaken(List<bool[]> taken, int row, int col, int span)
        {
            if (row >= taken.Count)
            {
                return false;
            }

            for (int c = col; c < col + span; c++)
            {
                if (taken[row][c])
                {
                    return true;
                }
            }

            return false;
        }
    }
}
