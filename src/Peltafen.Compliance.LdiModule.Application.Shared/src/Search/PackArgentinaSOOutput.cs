namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// One entry per SO subject found.
    /// </summary>
    public class PackArgentinaSOOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackArgentinaSODto[] PackArgentinaSO { get; set; }
    }
}
