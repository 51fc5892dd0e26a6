// Stand-in for the itext7 package (not served here): anything that carries layout properties by key.
namespace iText.Layout
{
    public interface IPropertyContainer
    {
        void SetProperty(int property, object value);
    }
}
