namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Holds a single result.
    /// </summary>
    public class PackEcuadorANTPENOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackEcuadorANTPENDto PackEcuadorANTPEN { get; set; }
    }
}
