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

        internal PdfPage(PsPage page, Rectangle size)
        {
            Inner = page;
            Size = size;
        }

        internal PsPage Inner { get; }

        internal Rectangle Size { get; }

        public Rectangle GetPageSize()
        {
            return Size;
        }

        public PdfStream NewContentStreamBefore()
        {
            return new PdfStream(this);
        }

        public PdfResources GetResources()
        {
            return new PdfResources();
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
