// Stand-in for the itext7 package (not served here): the page layout of a PdfDocument: blocks are laid out top to bottom inside the page
// margins and continue on a new page when the page fills (split between text lines, table rows
// or inside cells, never through a line or an image); pages stay open until Close, so text can
// still be placed on any page with ShowTextAligned.
using System;
using System.Collections.Generic;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout.Renderer;
using PdfSharp.Drawing;

namespace iText.Layout
{
    public class Document
    {
        private const float Epsilon = 0.01f;

        private readonly PdfDocument _pdfDocument;

        private readonly PageSize _pageSize;

        private float _marginTop = 36f;

        private float _marginRight = 36f;

        private float _marginBottom = 36f;

        private float _marginLeft = 36f;

        private PdfPage _page;

        private float _y;

        private bool _pageEmpty;

        public Document(PdfDocument pdfDoc, PageSize pageSize, bool immediateFlush)
        {
            _pdfDocument = pdfDoc;
            _pageSize = pageSize;
        }

        public PdfDocument GetPdfDocument()
        {
            return _pdfDocument;
        }

        public void SetMargins(float topMargin, float rightMargin, float bottomMargin, float leftMargin)
        {
            _marginTop = topMargin;
            _marginRight = rightMargin;
            _marginBottom = bottomMargin;
            _marginLeft = leftMargin;
        }

        public Document Add(IBlockElement element)
        {
            Place(element);
            return this;
        }

        public Document Add(Image image)
        {
            Place(image);
            return this;
        }

        public Document Add(AreaBreak areaBreak)
        {
            if (_page == null)
            {
                NewPage();
            }

            NewPage();
            return this;
        }

        /// <summary>
        /// Places the paragraph on the given page (numbered from 1) with its anchor at (x, y) in
        /// PDF coordinates: the text starts at, is centred on or ends at x, and its middle or
        /// bottom is at y. The text is not rotated.
        /// </summary>
        public Document ShowTextAligned(Paragraph p, float x, float y, int pageNumber, TextAlignment textAlign,
            VerticalAlignment vertAlign, float radAngle)
        {
            PdfPage page = _pdfDocument.GetPage(pageNumber);
            Style style = Style.Root().Derive(p);
            LinesBox probe = TextLayout.Lay(p.Runs, page.GetPageSize().GetWidth(), style);
            float width = Math.Max(probe.MaxLineWidth, 1f);
            LinesBox box = TextLayout.Lay(p.Runs, width, style);
            float left = textAlign == TextAlignment.CENTER ? x - width / 2f : (textAlign == TextAlignment.RIGHT ? x - width : x);
            float anchor = page.GetPageSize().GetHeight() - y;
            float top = vertAlign == VerticalAlignment.MIDDLE ? anchor - box.Height / 2f : anchor - box.Height;
            box.Draw(page.GetPainter(false), left, top);
            return this;
        }

        public void Close()
        {
            _pdfDocument.Close();
        }

        private void Place(IElement element)
        {
            if (_page == null)
            {
                NewPage();
            }

            float width = _pageSize.GetWidth() - _marginLeft - _marginRight;
            Box box = LayoutEngine.Layout(element, width, Style.Root());
            List<Atom> atoms = null;
            float offset = 0f;
            while (true)
            {
                float bottom = _pageSize.GetHeight() - _marginBottom;
                float room = bottom - _y;
                float rest = box.Height - offset;
                if (rest - box.TrailingSpace <= room + Epsilon)
                {
                    Draw(box, offset, rest);
                    _y = Math.Min(_y + rest, bottom);
                    _pageEmpty = false;
                    return;
                }

                if (atoms == null)
                {
                    atoms = new List<Atom>();
                    box.CollectAtoms(0f, atoms);
                }

                float cut = FindCut(atoms, offset + room);
                if (cut <= offset + Epsilon)
                {
                    if (!_pageEmpty)
                    {
                        NewPage();
                        continue;
                    }

                    // Not even the first line or image fits on an empty page: cut it at the page end.
                    cut = offset + room;
                }

                Draw(box, offset, cut - offset);
                offset = cut;
                NewPage();
            }
        }

        /// <summary>
        /// The lowest position at or above limit that cuts through no text line or image.
        /// </summary>
        private static float FindCut(List<Atom> atoms, float limit)
        {
            float cut = limit;
            bool moved = true;
            while (moved)
            {
                moved = false;
                foreach (Atom atom in atoms)
                {
                    if (atom.Top < cut - Epsilon && atom.Bottom > cut + Epsilon)
                    {
                        cut = atom.Top;
                        moved = true;
                    }
                }
            }

            return cut;
        }

        private void Draw(Box box, float offset, float height)
        {
            Painter painter = _page.GetPainter(false);
            if (offset <= 0f && height >= box.Height)
            {
                box.Draw(painter, _marginLeft, _y);
                return;
            }

            XGraphicsState state = painter.Graphics.Save();
            painter.Graphics.IntersectClip(new XRect(0, _y, _pageSize.GetWidth(), height));
            painter.VisibleTop = _y;
            painter.VisibleBottom = _y + height;
            box.Draw(painter, _marginLeft, _y - offset);
            painter.Graphics.Restore(state);
        }

        private void NewPage()
        {
            _page = _pdfDocument.AddNewPage(_pageSize);
            _y = _marginTop;
            _pageEmpty = true;
        }
    }
}
