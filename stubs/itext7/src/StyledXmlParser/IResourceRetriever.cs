// Stand-in for the itext7 package (not served here): what fetches the resources (images, style sheets) that converted HTML names.
using System;
using System.IO;

namespace iText.StyledXmlParser.Resolver.Resource
{
    public interface IResourceRetriever
    {
        Stream GetInputStreamByUrl(Uri url);

        byte[] GetByteArrayByUrl(Uri url);
    }
}
