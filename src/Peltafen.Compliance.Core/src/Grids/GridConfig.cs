using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Grids
{
    /// <summary>
    /// A user's saved setting of one grid (GridID), which the user may share with the other users
    /// of the tenant.
    /// </summary>
    [Table("GridConfig", Schema = "Grids")]
    public class GridConfig : Entity<long>
    {
        [Required]
        [MaxLength(128)]
        public string GridID { get; set; }

        [Required]
        [MaxLength(256)]
        public string GridConfigName { get; set; }

        public bool Shared { get; set; }

        /// <summary>
        /// The columns' state as the grid saves it: a JSON array of GridConfigColumnDto.
        /// </summary>
        public string ColumnsState { get; set; }

        public long? CreatedById { get; set; }

        public User CreatedBy { get; set; }
    }
}
