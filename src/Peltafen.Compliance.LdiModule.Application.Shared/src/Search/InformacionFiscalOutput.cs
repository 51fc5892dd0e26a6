/*
 * Pairs status messages from the lookup with the tax-information result.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class InformacionFiscalOutput
    {
        public string[] Message { get; set; }

        public InformacionFiscalDto InformacionFiscal { get; set; }
    }
}
