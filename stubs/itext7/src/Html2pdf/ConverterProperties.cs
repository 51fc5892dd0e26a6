// Stand-in for the itext7 package (not served here): the pdfHTML conversion settings. This converter
// reads no outside resources, so it never asks the retriever it is given.
using iText.StyledXmlParser.Resolver.Resource;

namespace iText.Html2pdf
{
    public class ConverterProperties
    {
        public ConverterProperties SetResourceRetriever(IResourceRetriever resourceRetriever)
        {
            return this;
        }
    }
}
