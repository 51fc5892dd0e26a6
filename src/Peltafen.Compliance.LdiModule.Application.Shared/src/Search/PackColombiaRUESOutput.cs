/*
 * Status messages plus the array of Colombia RUES result records.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaRUESOutput
    {
        public string[] Message { get; set; }

        public PackColombiaRUESResultadosDto[] PackColombiaRUES { get; set; }
    }
}
