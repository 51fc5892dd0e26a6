using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// A person to edit (null for a new one) with the choices its form offers.
    /// </summary>
    public class PersonEditDto
    {
        public PersonEditInput Item { get; set; }

        public IdentificationTypeDto[] IdentificationTypes { get; set; }

        public EmpresaDto[] Empresas { get; set; }

        public SucursalDto[] Sucursales { get; set; }
    }
}
