// Stand-in for the itext7 package (not served here): an element that lays itself out into a box of a given width.
namespace iText.Layout.Renderer
{
    internal interface ILayoutable
    {
        Box Layout(float width, Style parent);
    }
}
