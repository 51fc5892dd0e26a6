// Stand-in for the itext7 package (not served here): the base of the PDF objects put into the catalog.
namespace iText.Kernel.Pdf
{
    public abstract class PdfObject
    {
        internal PdfObject()
        {
        }
    }
}
