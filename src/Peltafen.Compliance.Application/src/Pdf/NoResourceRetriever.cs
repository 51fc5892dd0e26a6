using System;
using System.IO;
using iText.StyledXmlParser.Resolver.Resource;

namespace Peltafen.Compliance.Pdf;

/// <summary>
/// Lets HTML converted into a PDF fetch no local files or remote URLs: every resource is missing.
/// </summary>
public sealed class NoResourceRetriever : IResourceRetriever
{
    public Stream GetInputStreamByUrl(Uri url) => null;

    public byte[] GetByteArrayByUrl(Uri url) => null;
}
