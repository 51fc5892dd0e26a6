/*
 * Feeds the supplier editor: the supplier being edited, its current due diligence process and the
 * option lists for identification type, empresa, sucursal, legal form, activity, tax condition and
 * obligated-subject type.
 */
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People.DueDilligence;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierEditDto
    {
        public SupplierEditInput Item { get; set; }
        public DueDilligenceProcessDto CurrentDueDilligenceProcess { get; set; }

        public IdentificationTypeDto[] IdentificationTypes { get; set; }
        public EmpresaDto[] Empresas { get; set; }
        public SucursalDto[] Sucursales { get; set; }
        public DescriptiveDto[] FormasJuridicas { get; set; }
        public DescriptiveDto[] Actividades { get; set; }
        public DescriptiveDto[] CondicionesFiscales { get; set; }
        public DescriptiveDto[] TiposSujetoObligado { get; set; }
    }
}
