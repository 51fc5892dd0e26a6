/*
 * Bundles an account edit input with the companies and account types returned alongside it.
 */
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaEditDto
    {
        public SosCuentaEditInput Item { get; set; }
        public EmpresaDto[] Empresas { get; set; }
        public DescriptiveDto[] TiposCuenta { get; set; }
    }
}
