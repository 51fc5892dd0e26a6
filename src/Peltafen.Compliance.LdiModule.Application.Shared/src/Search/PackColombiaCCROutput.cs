namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Holds a single result.
    /// </summary>
    public class PackColombiaCCROutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackColombiaCCRDto PackColombiaCCR { get; set; }
    }
}
