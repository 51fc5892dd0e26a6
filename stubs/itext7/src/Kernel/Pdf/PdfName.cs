// Stand-in for the itext7 package (not served here): the catalog keys the report builders write.
namespace iText.Kernel.Pdf
{
    public class PdfName
    {
        public static readonly PdfName Author = new PdfName("Author");

        public static readonly PdfName CreationDate = new PdfName("CreationDate");

        public static readonly PdfName Creator = new PdfName("Creator");

        public static readonly PdfName Subject = new PdfName("Subject");

        private PdfName(string value)
        {
            Value = value;
        }

        internal string Value { get; }
    }
}
