/*
 * Pairs each optional id (leader, level, company, branch) with its loaded object, so a reader gets
 * both the key and the data it points to.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.Organizations.Dto
{
    /// <summary>
    /// The details of an organization unit with its leader, level, company and branch.
    /// </summary>
    public class OrganizationUnitDetailsDto : EntityDto<long>
    {
        public long OrganizationUnitId { get; set; }

        public string Description { get; set; }

        public string Mail { get; set; }

        public long? Leader_UserId { get; set; }

        /// <summary>
        /// Typed as a unit member row, so it shares that type's fields.
        /// </summary>
        public OrganizationUnitUserListDto Leader { get; set; }

        public long? LevelId { get; set; }

        public LevelDto Level { get; set; }

        public int? EmpresaId { get; set; }

        public EmpresaDto Empresa { get; set; }

        public int? SucursalId { get; set; }

        public SucursalDto Sucursal { get; set; }
    }
}
