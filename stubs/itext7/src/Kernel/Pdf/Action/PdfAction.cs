// Stand-in for the itext7 package (not served here): a link action; CreateURI makes the web link a Link element carries.
namespace iText.Kernel.Pdf.Action
{
    public class PdfAction
    {
        private PdfAction(string uri)
        {
            Uri = uri;
        }

        internal string Uri { get; }

        public static PdfAction CreateURI(string uri)
        {
            return new PdfAction(uri);
        }
    }
}
