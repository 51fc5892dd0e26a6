/*
 * Filter input pairing an optional id with free text; a null IdFilter passes the Range check.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Parameterization.Dto
{
    public class FilterInput
    {
        [Range(1, long.MaxValue)]
        public long? IdFilter { get; set; }
        public string Filter { get; set; }
    }
}
