/*
 * Source-search settings: two similarity factors, whether both name and document are required, and
 * the sources to search.
 */
namespace Peltafen.Compliance.LdiModule
{
    public class HostSourceSearchConfigurationDto
    {
        public int FactorSimilitud { get; set; }

        public int FactorSimilitudInverso { get; set; }

        public bool RequireNameAndDocument { get; set; }

        public HostSourceDto[] Sources { get; set; }
    }
}
