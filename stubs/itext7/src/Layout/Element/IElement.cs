// Stand-in for the itext7 package (not served here): a layout element.
namespace iText.Layout.Element
{
    public interface IElement : IPropertyContainer
    {
    }
}
