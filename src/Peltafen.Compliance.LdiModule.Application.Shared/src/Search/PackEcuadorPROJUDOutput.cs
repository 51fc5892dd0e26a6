namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// One entry per case found.
    /// </summary>
    public class PackEcuadorPROJUDOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackEcuadorPROJUDDto[] PackEcuadorPROJUD { get; set; }
    }
}
