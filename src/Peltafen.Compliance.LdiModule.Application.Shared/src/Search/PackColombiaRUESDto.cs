/*
 * Holds only Error and Codigo strings for the Colombia RUES pack.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaRUESDto
    {
        public string Error { get; set; }

        public string Codigo { get; set; }
    }
}
