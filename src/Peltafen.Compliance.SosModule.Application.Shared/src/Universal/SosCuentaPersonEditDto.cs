/*
 * Bundles an account-person edit input with the relation types and signer types returned alongside
 * it.
 */
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaPersonEditDto
    {
        public SosCuentaPersonEditInput Item { get; set; }
        public DescriptiveDto[] TiposRelacion { get; set; }
        public DescriptiveDto[] TiposFirmante { get; set; }
    }
}
