// Stand-in for the itext7 package (not served here): horizontal alignment of lines inside a block.
namespace iText.Layout.Properties
{
    public enum TextAlignment
    {
        LEFT,
        CENTER,
        RIGHT
    }
}
