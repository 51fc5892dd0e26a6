// Stand-in for the itext7 package (not served here): a run of paragraph text with its own bold, italic and link.
namespace iText.Layout.Renderer
{
    internal sealed class TextRun
    {
        internal TextRun(string text, bool bold, bool italic, string uri)
        {
            Text = text;
            Bold = bold;
            Italic = italic;
            Uri = uri;
        }

        internal string Text { get; }

        internal bool Bold { get; }

        internal bool Italic { get; }

        internal string Uri { get; }
    }
}
