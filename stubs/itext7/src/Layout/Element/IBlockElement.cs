// Stand-in for the itext7 package (not served here): an element that takes the full width of its area and stacks vertically.
namespace iText.Layout.Element
{
    public interface IBlockElement : IElement
    {
    }
}
