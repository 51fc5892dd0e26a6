// Stand-in for the itext7 package (not served here): lays elements out top down inside a fixed rectangle of a page (PDF coordinates);
// images are scaled down to fit the rectangle, nothing continues on another page.
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Layout.Element;
using iText.Layout.Renderer;

namespace iText.Layout
{
    public class Canvas
    {
        private readonly PdfCanvas _pdfCanvas;

        private readonly Rectangle _rootArea;

        private float _used;

        public Canvas(PdfCanvas pdfCanvas, Rectangle rootArea)
        {
            _pdfCanvas = pdfCanvas;
            _rootArea = rootArea;
        }

        public Canvas Add(IBlockElement element)
        {
            Place(LayoutEngine.Layout(element, _rootArea.Width, Style.Root()));
            return this;
        }

        public Canvas Add(Image image)
        {
            Place(ImageBox.Fit(image, _rootArea.Width, System.Math.Max(0f, _rootArea.Height - _used)));
            return this;
        }

        /// <summary>
        /// Everything was drawn as it was added; the page's graphics are released by the page.
        /// </summary>
        public void Close()
        {
        }

        private void Place(Box box)
        {
            Painter painter = _pdfCanvas.GetPainter();
            float top = painter.Height - (_rootArea.Y + _rootArea.Height) + _used;
            box.Draw(painter, _rootArea.X, top);
            _used += box.Height;
        }
    }
}
