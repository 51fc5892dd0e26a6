// Stand-in for the itext7 package (not served here): the pdfHTML add-on. ConvertToElements turns an HTML fragment into layout blocks:
// paragraphs for p, div, headings and loose text, line breaks for br, bold and italic runs for
// b/strong and i/em, links for a href, and a list block of bulleted or numbered paragraphs for
// ul/ol. Other tags keep only their text; script and style are dropped.
using System.Collections.Generic;
using iText.Layout.Element;

namespace iText.Html2pdf
{
    public static class HtmlConverter
    {
        public static IList<IElement> ConvertToElements(string html)
        {
            return new HtmlToElements().Convert(html ?? string.Empty);
        }

        public static IList<IElement> ConvertToElements(string html, ConverterProperties converterProperties)
        {
            return ConvertToElements(html);
        }
    }
}
