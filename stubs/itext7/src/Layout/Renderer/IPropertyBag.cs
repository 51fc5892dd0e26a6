// Stand-in for the itext7 package (not served here): internal access to an element's layout properties.
using System.Collections.Generic;

namespace iText.Layout.Renderer
{
    internal interface IPropertyBag
    {
        Dictionary<int, object> Properties { get; }
    }
}
