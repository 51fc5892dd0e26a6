namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// The result array may hold several entries.
    /// </summary>
    public class PackArgentinaDCOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackArgentinaDCDto[] PackArgentinaDC { get; set; }
    }
}
