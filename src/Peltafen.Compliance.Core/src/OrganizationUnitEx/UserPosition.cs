using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.OrganizationUnitEx
{
    /// <summary>
    /// A position a user can hold in an organization unit. The host's positions marked
    /// UseAsDefaultInNewTenants are copied to each new tenant.
    /// </summary>
    [Table("UserPosition")]
    public class UserPosition : Entity<long>, IMayHaveTenant
    {
        public UserPosition()
        {
        }

        public UserPosition(int? tenantId, string name, bool? useAsDefaultInNewTenants = null)
        {
            TenantId = tenantId;
            Name = name;
            UseAsDefaultInNewTenants = useAsDefaultInNewTenants;
        }

        public int? TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        public bool? UseAsDefaultInNewTenants { get; set; }
    }
}
