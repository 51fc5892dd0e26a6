/*
 * Input of a source search: the name, document and tax id searched, a configuration name, both
 * similarity factors and the sources (Fuentes) to search.
 */
namespace Peltafen.Compliance.LdiModule.Api
{
    public class SourcesSearchRequest
    {
        public string Nombre { get; set; }

        public string Documento { get; set; }

        public string IdTributaria { get; set; }

        public string ConfigurationName { get; set; }

        public int FactorSimilitud { get; set; }

        public int FactorSimilitudInverso { get; set; }

        public string[] Fuentes { get; set; }
    }
}
