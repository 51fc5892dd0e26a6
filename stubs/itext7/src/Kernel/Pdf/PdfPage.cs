// Stand-in for the itext7 package (not served here): one page of a PdfDocument, drawn on through PDFsharp.
using iText.Kernel.Geom;
using iText.Layout.Renderer;
using PdfSharp.Drawing;
using PsPage = PdfSharp.Pdf.PdfPage;

namespace iText.Kernel.Pdf
{
    public class PdfPage
    {
        private XGraphics _graphics;

        private XGraphicsPdfPageOptions _graphicsOptions;

        internal PdfPage(PdfDocument document, PsPage page, Rectangle size)
        {
            Document = document;
            Inner = page;
            Size = new Rectangle(0f, 0f, size.GetWidth(), size.GetHeight());
        }

        internal PdfDocument Document { get; }

        internal PsPage Inner { get; }

        internal Rectangle Size { get; }

        public Rectangle GetPageSize()
        {
            return Size;
        }

        public PdfStream NewContentStreamBefore()
        {
            return new PdfStream(this, true);
        }

        public PdfResources GetResources()
        {
            return new PdfResources(this);
        }

        /// <summary>
        /// One PDFsharp graphics object is open on a page at a time: drawing under the content
        /// (before) and over it (after) each get their own content stream.
        /// </summary>
        internal Painter GetPainter(bool before)
        {
            XGraphicsPdfPageOptions options = before ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append;
            if (_graphics == null || _graphicsOptions != options)
            {
                ReleaseGraphics();
                _graphics = XGraphics.FromPdfPage(Inner, options);
                _graphicsOptions = options;
            }

            return new Painter(_graphics, Inner, Size.GetHeight());
        }

        internal void ReleaseGraphics()
        {
            if (_graphics != null)
            {
                _graphics.Dispose();
                _graphics = null;
            }
        }
    }
}
