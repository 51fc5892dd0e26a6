namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// The result array may hold several entries.
    /// </summary>
    public class PackColombiaRFOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackColombiaRFDto[] PackColombiaRF { get; set; }
    }
}
