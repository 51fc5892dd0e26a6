// Stand-in for the itext7 package (not served here): a font by its standard PDF name. Helvetica, Courier and Times are drawn with the
// system's metric-compatible TrueType faces (Liberation, else DejaVu) through PDFsharp.
using iText.Layout.Renderer;

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal PdfFont(string name)
        {
            string lower = (name ?? string.Empty).ToLowerInvariant();
            if (lower.StartsWith("courier"))
            {
                Family = FontSupport.Mono;
            }
            else if (lower.StartsWith("times"))
            {
                Family = FontSupport.Serif;
            }
            else
            {
                Family = FontSupport.Sans;
            }

            Bold = lower.Contains("bold");
            Italic = lower.Contains("oblique") || lower.Contains("italic");
        }

        internal string Family { get; }

        internal bool Bold { get; }

        internal bool Italic { get; }

        /// <summary>
        /// The width of the text in points at the given size.
        /// </summary>
        public float GetWidth(string text, float fontSize)
        {
            return TextMeasurer.Width(text, FontSupport.GetFont(this, fontSize, false, false));
        }
    }
}
