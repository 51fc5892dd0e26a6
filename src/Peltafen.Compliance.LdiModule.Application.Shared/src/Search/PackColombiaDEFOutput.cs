namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Holds a single result.
    /// </summary>
    public class PackColombiaDEFOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackColombiaDEFDto PackColombiaDEF { get; set; }
    }
}
