// Stand-in for the itext7 package (not served here): a page content stream; the one from NewContentStreamBefore is painted under the page's content.
namespace iText.Kernel.Pdf
{
    public class PdfStream
    {
        internal PdfStream(PdfPage page)
        {
            Page = page;
        }

        internal PdfPage Page { get; }
    }
}
