// Stand-in for the itext7 package (not served here): the inherited text style (font, size, colour, bold, italic, alignment): set on a
// cell or table it applies to the paragraphs inside unless they set their own.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Layout.Properties;

namespace iText.Layout.Renderer
{
    internal sealed class Style
    {
        internal PdfFont Font { get; private set; }

        internal float FontSize { get; private set; }

        internal Color FontColor { get; private set; }

        internal bool Bold { get; private set; }

        internal bool Italic { get; private set; }

        internal TextAlignment Alignment { get; private set; }

        internal static Style Root()
        {
            return new Style
            {
                Font = PdfFontFactory.CreateFont("Helvetica"),
                FontSize = 12f,
                FontColor = ColorConstants.BLACK,
                Alignment = TextAlignment.LEFT
            };
        }

        internal Style Derive(IPropertyBag bag)
        {
            Style style = (Style)MemberwiseClone();
            if (bag.Properties.TryGetValue(Property.FONT, out object font) && font is PdfFont pdfFont)
            {
                style.Font = pdfFont;
            }

            style.FontSize = BlockLayout.Length(bag.Properties, Property.FONT_SIZE, FontSize);

            if (bag.Properties.TryGetValue(Property.FONT_COLOR, out object color) && color is Color c)
            {
                style.FontColor = c;
            }

            if (bag.Properties.TryGetValue(Property.BOLD, out object bold) && bold is bool b)
            {
                style.Bold = b;
            }

            if (bag.Properties.TryGetValue(Property.ITALIC, out object italic) && italic is bool i)
            {
                style.Italic = i;
            }

            if (bag.Properties.TryGetValue(Property.TEXT_ALIGNMENT, out object alignment) && alignment is TextAlignment a)
            {
                style.Alignment = a;
            }

            return style;
        }
    }
}
