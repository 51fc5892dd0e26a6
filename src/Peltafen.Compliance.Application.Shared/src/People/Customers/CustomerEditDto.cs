/*
 * Bundles one customer with the option lists its edit form offers: identification types, companies
 * and branches, two country lists, the descriptive value lists matching CustomerDto's lookup ids,
 * and users.
 */
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Parameterization.Dto.Geo;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A customer to edit (null for a new one) with the choices its form offers.
    /// </summary>
    public class CustomerEditDto
    {
        public CustomerDto Item { get; set; }

        public IdentificationTypeDto[] IdentificationTypes { get; set; }

        public EmpresaDto[] Empresas { get; set; }

        public SucursalDto[] Sucursales { get; set; }

        /// <summary>
        /// Countries and Paises are separate lists of different types, CountryDto and PaisDto.
        /// </summary>
        public CountryDto[] Countries { get; set; }

        public DescriptiveDto[] Sexos { get; set; }

        /// <summary>
        /// CustomerDto.Nacionalidad is a PaisDto, so this is the list of that type.
        /// </summary>
        public PaisDto[] Paises { get; set; }

        public DescriptiveDto[] EstadosCiviles { get; set; }

        public DescriptiveDto[] Ocupaciones { get; set; }

        public DescriptiveDto[] CondicionesLaborales { get; set; }

        public DescriptiveDto[] FormasJuridicas { get; set; }

        public DescriptiveDto[] TiposSujetoObligado { get; set; }

        public DescriptiveDto[] Actividades { get; set; }

        public DescriptiveDto[] CondicionesFiscales { get; set; }

        public DescriptiveDto[] CanalesOperacion { get; set; }

        public DescriptiveDto[] PerfilesInversor { get; set; }

        /// <summary>
        /// UserListDto, the type of CustomerDto.OficialCuentaUser.
        /// </summary>
        public UserListDto[] Users { get; set; }
    }
}
