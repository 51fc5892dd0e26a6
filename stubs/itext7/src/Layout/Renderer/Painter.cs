// Stand-in for the itext7 package (not served here): a PDFsharp graphics object with the height of its page or form, for turning PDF
// coordinates (y up) into drawing coordinates (y down), and the page for link annotations.
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace iText.Layout.Renderer
{
    internal sealed class Painter
    {
        internal Painter(XGraphics graphics, PdfPage page, float height)
        {
            Graphics = graphics;
            Page = page;
            Height = height;
        }

        internal XGraphics Graphics { get; }

        internal PdfPage Page { get; }

        internal float Height { get; }

        /// <summary>
        /// The vertical range (drawing coordinates) that is shown; what lies wholly outside it is
        /// not drawn at all.
        /// </summary>
        internal float VisibleTop { get; set; } = float.MinValue;

        internal float VisibleBottom { get; set; } = float.MaxValue;

        internal bool Shows(float top, float bottom)
        {
            return bottom > VisibleTop + 0.01f && top < VisibleBottom - 0.01f;
        }

        internal void AddLink(float x, float top, float width, float height, string uri)
        {
            if (Page == null || string.IsNullOrEmpty(uri))
            {
                return;
            }

            Page.AddWebLink(new PdfRectangle(new XRect(x, Height - top - height, width, height)), uri);
        }
    }
}
