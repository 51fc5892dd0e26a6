// Stand-in for the itext7 package (not served here): a PDF text string.
namespace iText.Kernel.Pdf
{
    public class PdfString
    {
        public PdfString(string value)
        {
            Value = value;
        }

        internal string Value { get; }
    }
}
