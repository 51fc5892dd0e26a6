// Stand-in for the itext7 package (not served here): a form XObject (a reusable drawing) with its bounding box, backed by a PDFsharp XForm
// once it belongs to a document.
using iText.Kernel.Geom;
using iText.Layout.Renderer;
using PdfSharp.Drawing;

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfFormXObject
    {
        private XForm _form;

        private XGraphics _graphics;

        public PdfFormXObject(Rectangle bBox)
        {
            Width = bBox.GetWidth();
            Height = bBox.GetHeight();
        }

        internal float Width { get; }

        internal float Height { get; }

        public PdfFormXObject MakeIndirect(PdfDocument document)
        {
            if (_form == null)
            {
                _form = new XForm(document.Inner, new XRect(0, 0, Width, Height));
            }

            return this;
        }

        internal Painter GetPainter(PdfDocument document)
        {
            MakeIndirect(document);
            _graphics ??= XGraphics.FromForm(_form);
            return new Painter(_graphics, null, Height);
        }

        /// <summary>
        /// Ends drawing on the form so it can be placed; null when it was never drawn on.
        /// </summary>
        internal XForm Finish()
        {
            if (_graphics != null)
            {
                _graphics.Dispose();
                _graphics = null;
            }

            return _form;
        }
    }
}
