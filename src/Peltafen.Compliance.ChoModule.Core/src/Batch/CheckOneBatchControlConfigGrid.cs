using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Grids;

namespace Peltafen.Compliance.ChoModule.Batch
{
    /// <summary>
    /// Ties a grid configuration to a batch control and to the manual-search flags its list uses.
    /// </summary>
    [Table("CheckOneBatchControlConfigGrid", Schema = "Cho")]
    public class CheckOneBatchControlConfigGrid : Entity
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long GridConfigId { get; set; }

        public long? ControlId { get; set; }

        public bool? IncluirBusquedasManuales { get; set; }

        public bool? SoloBusquedasManuales { get; set; }

        public CheckOneBatchControlConfig Control { get; set; }

        public GridConfig GridConfig { get; set; }
    }
}
