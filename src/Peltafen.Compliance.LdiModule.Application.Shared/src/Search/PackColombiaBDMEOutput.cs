namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Holds a single result.
    /// </summary>
    public class PackColombiaBDMEOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackColombiaBDMEDto PackColombiaBDME { get; set; }
    }
}
