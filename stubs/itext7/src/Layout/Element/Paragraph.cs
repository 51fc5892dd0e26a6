// Stand-in for the itext7 package (not served here): a paragraph of text runs, wrapped into lines at word boundaries ("\n" breaks a line).
// A null text adds nothing.
using System.Collections.Generic;
using iText.Layout.Renderer;

namespace iText.Layout.Element
{
    public class Paragraph : BlockElement<Paragraph>, ILayoutable
    {
        private readonly List<TextRun> _runs = new List<TextRun>();

        public Paragraph()
        {
        }

        public Paragraph(string text)
        {
            Add(text);
        }

        public Paragraph(Link link)
        {
            Add(link);
        }

        internal IReadOnlyList<TextRun> Runs => _runs;

        public Paragraph Add(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                _runs.Add(new TextRun(text, false, false, null));
            }

            return this;
        }

        public Paragraph Add(Link link)
        {
            if (link != null && !string.IsNullOrEmpty(link.Text))
            {
                _runs.Add(new TextRun(link.Text, false, false, link.Action?.Uri));
            }

            return this;
        }

        internal void AddRun(TextRun run)
        {
            _runs.Add(run);
        }

        Box ILayoutable.Layout(float width, Style parent)
        {
            Style style = parent.Derive(this);
            return BlockLayout.Decorate(this, width, BlockDefaults.Paragraph, w => TextLayout.Lay(_runs, w, style));
        }
    }
}
