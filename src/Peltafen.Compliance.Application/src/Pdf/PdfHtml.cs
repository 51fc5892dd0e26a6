using System;
using System.Collections.Generic;
using System.IO;
using iText.Html2pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.StyledXmlParser.Resolver.Resource;

namespace Peltafen.Compliance.Pdf;

/// <summary>
/// Converts HTML into PDF elements without fetching any local file or remote URL that the HTML
/// names, and adds the converted elements by their kind.
/// </summary>
public static class PdfHtml
{
    public static IList<IElement> ConvertToElements(string html)
    {
        return HtmlConverter.ConvertToElements(html, new ConverterProperties().SetResourceRetriever(new NoResourceRetriever()));
    }

    /// <summary>
    /// Document.Add takes block elements, images and area breaks; other element kinds are skipped.
    /// </summary>
    public static void AddTo(Document doc, IElement element)
    {
        if (element is IBlockElement blockElement)
        {
            doc.Add(blockElement);
        }
        else if (element is Image image)
        {
            doc.Add(image);
        }
        else if (element is AreaBreak areaBreak)
        {
            doc.Add(areaBreak);
        }
    }

    /// <summary>
    /// A cell takes block elements and images; other element kinds are skipped.
    /// </summary>
    public static void AddTo(Cell cell, IElement element)
    {
        if (element is IBlockElement blockElement)
        {
            cell.Add(blockElement);
        }
        else if (element is Image image)
        {
            cell.Add(image);
        }
    }

    /// <summary>
    /// Every resource the HTML names is missing.
    /// </summary>
    private sealed class NoResourceRetriever : IResourceRetriever
    {
        public Stream GetInputStreamByUrl(Uri url) => null;

        public byte[] GetByteArrayByUrl(Uri url) => null;
    }
}
