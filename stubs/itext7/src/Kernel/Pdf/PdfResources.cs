// Stand-in for the itext7 package (not served here): the resources of a page (fonts and images are registered by PDFsharp as they are drawn).
namespace iText.Kernel.Pdf
{
    public class PdfResources
    {
        internal PdfResources()
        {
        }
    }
}
