namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Holds a single result.
    /// </summary>
    public class PackColombiaMuiscaOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackColombiaMuiscaDto PackColombiaMuisca { get; set; }
    }
}
