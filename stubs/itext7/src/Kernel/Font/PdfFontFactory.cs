// Stand-in for the itext7 package (not served here): creates fonts by standard PDF name.
namespace iText.Kernel.Font
{
    public static class PdfFontFactory
    {
        public static PdfFont CreateFont(string fontProgram)
        {
            return new PdfFont(fontProgram);
        }
    }
}
