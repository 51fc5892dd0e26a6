// Stand-in for the itext7 package (not served here): the names of the standard PDF fonts.
namespace iText.IO.Font.Constants
{
    public static class StandardFonts
    {
        public const string HELVETICA = "Helvetica";
    }
}
