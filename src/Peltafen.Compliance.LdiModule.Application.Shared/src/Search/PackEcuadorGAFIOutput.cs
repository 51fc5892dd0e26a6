namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// One entry per country.
    /// </summary>
    public class PackEcuadorGAFIOutput
    {
        //Message: Mensaje del status execution
        public string[] Message { get; set; }

        public PackEcuadorGAFIDto[] PackEcuadorGAFI { get; set; }
    }
}
