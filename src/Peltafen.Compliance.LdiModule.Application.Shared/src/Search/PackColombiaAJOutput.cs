namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Holds a single result, not an array.
    /// </summary>
    public class PackColombiaAJOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackColombiaAJDto PackColombiaAJ { get; set; }
    }
}
