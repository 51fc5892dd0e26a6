/*
 * Ecuador GAFI pack entry: a country with observations, plus Error and Codigo strings.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackEcuadorGAFIDto
    {
        public string Pais { get; set; }

        public string Observaciones { get; set; }

        public string Error { get; set; }

        public string Codigo { get; set; }
    }
}
