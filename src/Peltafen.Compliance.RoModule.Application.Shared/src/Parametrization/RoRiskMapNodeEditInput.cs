/*
 * Identifies a node to edit by a required parent id and an optional node id.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoRiskMapNodeEditInput
    {
        [Required]
        public string ParentId { get; set; }

        public string Id { get; set; }
    }
}
