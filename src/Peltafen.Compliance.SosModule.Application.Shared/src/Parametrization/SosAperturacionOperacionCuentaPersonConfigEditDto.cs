/*
 * Bundles the configuration being edited with the companies, relation types and signer types a
 * form can choose from.
 */
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAperturacionOperacionCuentaPersonConfigEditDto
    {
        public SosAperturacionOperacionCuentaPersonConfigEditInput Item { get; set; }

        public EmpresaDto[] Empresas { get; set; }

        public DescriptiveDto[] TiposRelaciones { get; set; }

        public DescriptiveDto[] TiposFirmantes { get; set; }
    }
}
