/*
 * Search settings a batch run uses: segment and configuration names, both similarity factors,
 * whether both name and document are required, and the sources.
 */
namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchSearchConfiguration
    {
        public string SegmentName { get; set; }
        
        public string ConfigurationName { get; set; }
        
        public int FactorSimilitud { get; set; }
        
        public int FactorSimilitudInverso { get; set; }
        
        public bool RequireNameAndDocument { get; set; }
        
        public HostSourceDto[] Sources { get; set; }
    }
}
