// Stand-in for the itext7 package (not served here): an image from a file or a drawn form, placed at its size in points (one point per
// pixel) and scaled down when it is wider than its area.
using iText.IO.Image;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Renderer;

namespace iText.Layout.Element
{
    public class Image : ElementPropertyContainer<Image>, IElement, ILayoutable
    {
        public Image(ImageData img)
        {
            Data = img;
        }

        public Image(PdfFormXObject xObject)
        {
            Form = xObject;
        }

        internal ImageData Data { get; }

        internal PdfFormXObject Form { get; }

        internal float NaturalWidth => Data != null ? Data.Width : Form.Width;

        internal float NaturalHeight => Data != null ? Data.Height : Form.Height;

        Box ILayoutable.Layout(float width, Style parent)
        {
            return ImageBox.Fit(this, width, float.MaxValue);
        }
    }
}
