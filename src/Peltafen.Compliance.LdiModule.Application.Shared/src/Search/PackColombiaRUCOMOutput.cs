namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Holds a single result.
    /// </summary>
    public class PackColombiaRUCOMOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackColombiaRUCOMDto PackColombiaRUCOM { get; set; }
    }
}
