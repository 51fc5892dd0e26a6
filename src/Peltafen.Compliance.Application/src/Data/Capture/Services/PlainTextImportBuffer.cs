using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Capture.Services
{
    /// <summary>
    /// One line of a plain-text input file, with its physical 1-based line number.
    /// </summary>
    public class PlainTextImportMemory
    {
        public PlainTextImportMemory(long lineNumber, string lineContent)
        {
            LineNumber = lineNumber;
            LineContent = lineContent;
        }

        public long LineNumber { get; }

        public string LineContent { get; }
    }

    /// <summary>
    /// The lines read for one pass of a plain-text import, imported in parallel.
    /// </summary>
    public class PlainTextImportBuffer : List<PlainTextImportMemory>
    {
        public PlainTextImportBuffer(int capacity)
            : base(capacity)
        {
        }
    }
}
