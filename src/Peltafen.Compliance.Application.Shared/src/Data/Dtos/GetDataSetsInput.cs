/*
 * Input naming segmented info services. Required rejects a null array but not an empty one.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Data.Dtos
{
    public class GetDataSetsInput
    {
        [Required]
        public string[] SegmentedInfoServiceNames { get; set; }
    }
}
