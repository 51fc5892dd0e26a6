// Stand-in for the itext7 package (not served here): a piece of paragraph text that carries a web link.
using iText.Kernel.Pdf.Action;

namespace iText.Layout.Element
{
    public class Link : ElementPropertyContainer<Link>, IElement
    {
        public Link(string text, PdfAction action)
        {
            Text = text;
            Action = action;
        }

        internal string Text { get; }

        internal PdfAction Action { get; }
    }
}
