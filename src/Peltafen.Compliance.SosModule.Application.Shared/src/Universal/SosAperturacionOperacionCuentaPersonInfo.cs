/*
 * Identifies a person with an optional company, a relation-type id filter and a signer-type id
 * filter; the filter arrays have no default and may be null.
 */
namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosAperturacionOperacionCuentaPersonInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public int? EmpresaId { get; set; }

        public long[] TipoRelacionFilter { get; set; }

        public long[] TipoFirmanteFilter { get; set; }
    }
}
