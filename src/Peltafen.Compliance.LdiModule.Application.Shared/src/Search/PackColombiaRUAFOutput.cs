namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// One entry per affiliation.
    /// </summary>
    public class PackColombiaRUAFOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackColombiaRUAFDto[] PackColombiaRUAF { get; set; }
    }
}
