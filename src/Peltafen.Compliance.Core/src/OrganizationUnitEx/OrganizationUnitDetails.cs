using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.OrganizationUnitEx
{
    /// <summary>
    /// What the program adds to an organization unit: a description, a mail, its leader, its level
    /// and the company and branch it stands for.
    /// </summary>
    [Table("OrganizationUnitDetails")]
    public class OrganizationUnitDetails : Entity<long>, IMayHaveTenant
    {
        public OrganizationUnitDetails()
        {
        }

        public OrganizationUnitDetails(int? tenantId, long organizationUnitId)
        {
            TenantId = tenantId;
            OrganizationUnitId = organizationUnitId;
        }

        public int? TenantId { get; set; }

        public long OrganizationUnitId { get; set; }

        [MaxLength(512)]
        public string Description { get; set; }

        [MaxLength(256)]
        public string Mail { get; set; }

        public long? Leader_UserId { get; set; }

        public long? LevelId { get; set; }

        public int? EmpresaId { get; set; }

        public int? SucursalId { get; set; }

        /// <summary>
        /// The code of the unit that is this unit's department (the Sos alerts started for its
        /// users go to that department).
        /// </summary>
        [MaxLength(128)]
        public string DepartmentCode { get; set; }

        public Abp.Organizations.OrganizationUnit OrganizationUnit { get; set; }
    }
}
