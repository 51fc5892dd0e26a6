// Stand-in for the itext7 package (not served here): a font by its standard PDF name. Helvetica and Courier are drawn with the
// system's metric-compatible TrueType faces (Liberation, else DejaVu) through PDFsharp.
using iText.Layout.Renderer;

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal PdfFont(string name)
        {
            Family = (name ?? string.Empty).ToLowerInvariant().StartsWith("courier") ? FontSupport.Mono : FontSupport.Sans;
        }

        internal string Family { get; }

        /// <summary>
        /// The width of the text in points at the given size.
        /// </summary>
        public float GetWidth(string text, float fontSize)
        {
            return TextMeasurer.Width(text, FontSupport.GetFont(this, fontSize, false, false));
        }
    }
}
