// Stand-in for the itext7 package (not served here): a page content stream; the one from NewContentStreamBefore is painted under the page's content.
namespace iText.Kernel.Pdf
{
    public class PdfStream : PdfObject
    {
        internal PdfStream(PdfPage page, bool before)
        {
            Page = page;
            Before = before;
        }

        internal PdfPage Page { get; }

        internal bool Before { get; }
    }
}
