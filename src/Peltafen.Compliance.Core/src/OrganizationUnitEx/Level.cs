using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.OrganizationUnitEx
{
    /// <summary>
    /// A level of the organization tree (e.g. "Empresa", "Sucursal"). The host's levels marked
    /// UseAsDefaultInNewTenants are copied to each new tenant; a level that is not Erasable cannot
    /// be deleted.
    /// </summary>
    [Table("OrganizationUnitLevel")]
    public class Level : Entity<long>, IMayHaveTenant
    {
        public Level()
        {
        }

        public Level(int? tenantId, string name, bool erasable, bool? useAsDefaultInNewTenants = null)
        {
            TenantId = tenantId;
            Name = name;
            Erasable = erasable;
            UseAsDefaultInNewTenants = useAsDefaultInNewTenants;
        }

        public int? TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string Name { get; set; }

        [MaxLength(512)]
        public string Description { get; set; }

        public bool Erasable { get; set; }

        public bool? UseAsDefaultInNewTenants { get; set; }
    }
}
