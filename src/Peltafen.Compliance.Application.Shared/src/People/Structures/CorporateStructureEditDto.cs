/*
 * Feeds the corporate structure editor. It gives the link being edited, whether the related
 * person's data may be changed, whether people are shared between empresas, and the option lists
 * for each lookup field.
 */
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People.Structures
{
    public class CorporateStructureEditDto
    {
        public CorporateStructureEditInput Item { get; set; }

        public bool IsPersonDataEditable { get; set; }
        public bool SharedPeopleBetweenEmpresas { get; set; } = false;
        public IdentificationTypeDto[] IdentificationTypes { get; set; }
        public EmpresaDto[] Empresas { get; set; }
        public DescriptiveDto[] TiposNomina { get; set; }
        public DescriptiveDto[] TiposPersonaControlante { get; set; }
        public DescriptiveDto[] TiposSociedad { get; set; }
        public DescriptiveDto[] TiposSocio { get; set; }
        public DescriptiveDto[] TiposRelacion { get; set; }
    }
}
