// Stand-in for the itext7 package (not served here): the vertical anchor of Document.ShowTextAligned.
namespace iText.Layout.Properties
{
    public enum VerticalAlignment
    {
        MIDDLE,
        BOTTOM
    }
}
